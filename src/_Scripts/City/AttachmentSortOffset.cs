/*
 * Holds an integer sort offset set in the inspector, with no behavior of its own.
 */
using UnityEngine;

public class AttachmentSortOffset : MonoBehaviour {

    public int sortOffset;
}
