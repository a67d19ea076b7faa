/*
 * Makes a renderer act as a button: its material turns yellow on hover, gray on press, and white
 * on release or exit, and releasing the mouse invokes onButtonClick.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

public class SpriteButton : MonoBehaviour
{
    public GameModule module;

    public delegate void onClick();
    public onClick onButtonClick;

	void Start ()
    {

    }

    void Update ()
    {

    }

    void OnMouseDown()
    {
        GetComponent<Renderer>().material.color = Color.gray;
    }

    void OnMouseUp()
    {
        GetComponent<Renderer>().material.color = Color.white;

        onButtonClick();
    }

    void OnMouseEnter()
    {
        GetComponent<Renderer>().material.color = Color.yellow;
    }

    void OnMouseExit()
    {
        GetComponent<Renderer>().material.color = Color.white;
    }
}
