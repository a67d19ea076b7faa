/*
 * Gives the attached Image a new material built from the Bellanor/Stroke shader and feeds it the
 * stroke color, sampling offset and sprite texture size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
[RequireComponent(typeof(Image))]
public class UIStroke : MonoBehaviour
{
    public Color color = Color.white;
    public int samplingOffset = 2;


    Image _image;

    Shader _shader;

    public UIStroke () {
    }
	
	void Start ()
    {
        _shader = Shader.Find("Bellanor/Stroke");
        _image = GetComponent<Image>();
        _image.material = new Material(this._shader);
        UpdateShaderParams();
    }
	
	void Update ()
    {
        // Only when a different Image component appears are a new material and parameters set up;
        // otherwise parameters are sent only at Start or when UpdateShaderParams is called
        // directly.
        if (_image != GetComponent<Image>())
        {
            _image = GetComponent<Image>();
            _image.material = new Material(this._shader);

            UpdateShaderParams();
        }
    }

    public void UpdateShaderParams()
    {
        // Parameters are skipped while the component is disabled or before Start has found the
        // Image.
        if(this.enabled && _image != null)
        {            
            _image.material.SetColor("_Color", color);
            _image.material.SetFloat("_SamplingOffset", samplingOffset);
            _image.material.SetFloat("_TextureWidth", _image.sprite.texture.width);
            _image.material.SetFloat("_TextureHeight", _image.sprite.texture.height);
        }
    }
}
}
