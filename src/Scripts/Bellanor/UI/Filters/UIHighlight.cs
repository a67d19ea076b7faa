/*
 * Drives the Animator's UiTutorialHighlight bool through the write-only enableHighlight; the
 * enable flag, cleared by Stop, is never passed to the Animator.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIHighlight : MonoBehaviour {
    public bool enable;
    public bool enableHighlight
    {
        set
        {
            this._animator.SetBool("UiTutorialHighlight", value);
        }
    }
    private Animator _animator;
    void Start ()
    {
        _animator = GetComponent<Animator>();
    }

    public void Stop()
    {
        enable = false;
    }
}
