/*
 * Applies a glow material to whatever the object displays: a UI Image, a SpriteRenderer, or a
 * Spine skeleton through a SpineUIGlowMaterialChanger component it adds. UpdateShader picks the
 * renderer and builds a new material from the shader that samplingType and isMaskable select, and
 * UpdateShaderParams pushes the public settings into that material. Update, which also runs in
 * edit mode, rebuilds the material only when the texture or sampling type has changed, but pushes
 * parameters every frame. Enabling or disabling resets the material to default and clears the
 * cached texture, so the next Update rebuilds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
[ExecuteInEditMode]
public class UIGlow : MonoBehaviour
{
    public enum SamplingType
    {
        None,
        Cross,
        _3x3,
        _5x5
    }

    public Color color = Color.white;
    [Range(1f, 10f)]
    public float samplingOffset = 2f;
    [Range(0f, 10f)]
    public float intensity = 1f;
    [Range(-1f, 1f)]
    public float brightness = 0f;
    [Range(-1f, 3f)]
    public float saturation = 0f;
    [Range(-1f, 3f)]
    public float contrast = 0f;
    [Range(0f, 1f)]
    public float alpha = 1f;
    public SamplingType samplingType = SamplingType.Cross;
    public bool innerGlow = true;
    public bool outerGlow = true;
    public bool overlay = false;
    public bool cached = false;

    Image _image;
    SpriteRenderer _spriteRenderer;
    Texture2D _mainTexture;
    SamplingType _oldSamplingType;
    bool _isSpine;
    SpineUIGlowMaterialChanger _spineMatChanger;
    public bool isMaskable = false;

    /// <summary>
    /// Multiplies the texture width and height sent to the shader; it starts at -1, and setting it
    /// pushes parameters immediately.
    /// </summary>
    float _scale = -1f;

    static Dictionary<string, Shader> _shaders = null;

    /// <summary>
    /// Shaders are found once, lazily, and shared by all instances; the keys are the names that
    /// shaderName returns.
    /// </summary>
    public static Dictionary<string, Shader> shaders
    {
        get
        {
            if (_shaders == null)
            {
                _shaders = new Dictionary<string, Shader>();
                _shaders.Add("Sprites/Default", Shader.Find("Sprites/Default"));
                _shaders.Add("Bellanor/Glow_cross", Shader.Find("Bellanor/Glow_cross"));
                _shaders.Add("Bellanor/Glow_3x3", Shader.Find("Bellanor/Glow_3x3"));
                _shaders.Add("Bellanor/Glow_3x3_Maskable", Shader.Find("Bellanor/Glow_3x3_Maskable"));
                _shaders.Add("Bellanor/Glow_5x5", Shader.Find("Bellanor/Glow_5x5"));
            }
            return _shaders;
        }
    }

    Material material
    {
        get
        {
            // The getter checks in order: the Image's material, then the SpriteRenderer's shared
            // material, then the Spine changer's material.
            return _image != null ? _image.material : _spriteRenderer != null ? _spriteRenderer.sharedMaterial : _spineMatChanger != null ? _spineMatChanger.material : null;
        }
        set
        {
            if (_image) _image.material = value;
            if (_spriteRenderer)
            {
                // Assigning null to a SpriteRenderer installs a new default sprite material
                // instead; the setter never touches the Spine changer.
                if (value == null)
                {
                    _spriteRenderer.material = new Material(shaders["Sprites/Default"]);
                }
                else
                {
                    _spriteRenderer.material = value;
                }
                
            
            }
        }
    }
    Texture2D mainTexture
    {
        get
        {

            // Here Spine is checked first, unlike in the material getter, which checks the Image
            // first.
            if (_spineMatChanger != null)
            {
                return _spineMatChanger.material.mainTexture as Texture2D;
            }

            if (_image && _image.sprite != null)
            {
                return _image.sprite.texture;
            }


            if (_spriteRenderer != null && _spriteRenderer.sprite != null)
            {
                
                return _spriteRenderer.sprite.texture;
            }
            return null;
        }
    }

    public float scale { get { return _scale; } set { _scale = value; UpdateShaderParams(); } }

    void Start()
    {
        UpdateShader();
        UpdateShaderParams();
    }
    void OnEnable()
    {
        // Enabling runs the same reset as disabling, which sets the material to null and clears
        // the cached texture.
        OnDisable();
    }

    public void Reset()
    {
        color = Color.white;
        samplingOffset = 2f;
        intensity = 1f;
        brightness = 0f;
        saturation = 0f;
        contrast = 0f;
        alpha = 1f;
        // Reset uses None where the field default is Cross, and it leaves the glow flags, overlay,
        // cached and isMaskable unchanged.
        samplingType = SamplingType.None;
        _isSpine = false;
    }


    void Update()
    {
        // A sprite swap changes mainTexture, so it also triggers a rebuild, not just a change of
        // samplingType.
        if (_mainTexture != mainTexture || _oldSamplingType != samplingType)
        {
            UpdateShader();
        }
        UpdateShaderParams();
    }

    void OnDisable()
    {
        _image = GetComponent<Image>();
        _spriteRenderer = GetComponent<SpriteRenderer>();
        _mainTexture = null;
        material = null;
        if (_spineMatChanger != null)
            _spineMatChanger.enabled = false;
    }

   

    string shaderName
    {
        get
        {
            // isMaskable overrides samplingType entirely.
            if (isMaskable) return "Bellanor/Glow_3x3_Maskable";

            switch (samplingType)
            {
                default:
                case SamplingType.None:
                    return "Sprites/Default";
                case SamplingType.Cross:
                    return "Bellanor/Glow_cross";
                case SamplingType._3x3:
                    return "Bellanor/Glow_3x3";
                case SamplingType._5x5:
                    // On macOS platforms, 5x5 sampling uses the 3x3 shader instead.
                    if (Application.platform == RuntimePlatform.OSXWebPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
                        return "Bellanor/Glow_3x3";
                    else return "Bellanor/Glow_5x5";
            }
        }
    }

    

    public void UpdateShader()
    {
        _isSpine = GetComponent<Spine.Unity.SkeletonAnimation>() != null;

        if (_isSpine)
        {
            if (_spineMatChanger == null)
            {
                // On first use this adds the changer and passes its material through the material
                // setter, which only affects an Image or SpriteRenderer if one is present.
                _spineMatChanger = this.gameObject.AddComponent<SpineUIGlowMaterialChanger>();
                this.material = _spineMatChanger.material;
            }
            else
            {
                _spineMatChanger.enabled = true;
            }
        }
        else
        {
            _image = GetComponent<Image>();
            _spriteRenderer = GetComponent<SpriteRenderer>();
            // Each rebuild allocates a new Material, which is why Update rebuilds only on a
            // texture or sampling change.
            this.material = new Material(shaders[shaderName]);
        }

        

        // These cached values are what Update compares against to detect changes.
        _mainTexture = mainTexture;
       
        _oldSamplingType = samplingType;
       
    }

    public void UpdateShaderParams()
    {
        if (material != null && mainTexture != null)
        {
            if (samplingType == SamplingType.None)
            {
                // With None the tint stays white, so the default sprite shader draws the sprite
                // untinted.
                material.SetColor("_Color", Color.white);
            }
            else
            {
                material.SetColor("_Color", color);
            }
            material.SetFloat("_Intensity", intensity);
            material.SetFloat("_Brightness", brightness);
            // Contrast and saturation are offsets from neutral, so the inspector's 0 sends 1;
            // brightness is sent unchanged.
            material.SetFloat("_Contrast", contrast + 1f);
            material.SetFloat("_Saturation", saturation + 1f);
            material.SetFloat("_Alpha", alpha);
            material.SetFloat("_SamplingOffset", samplingOffset);
            material.SetFloat("_Inner", innerGlow ? 1f : 0f);
            material.SetFloat("_Outer", outerGlow ? 1f : 0f);
            material.SetFloat("_Overlay", overlay ? 1f : 0f);
            material.SetFloat("_TextureWidth", mainTexture.width * scale);
            material.SetFloat("_TextureHeight", mainTexture.height * scale);
        }
    }

    public void SetDirty()
    {
        UpdateShader();
        UpdateShaderParams();
    }

    /// <summary>
    /// Copies the settings without rebuilding; isMaskable and scale are not copied, and the next
    /// Update applies the new values.
    /// </summary>
    public void CopyGlow(UIGlow glow)
    {
        color = glow.color;
        samplingOffset = glow.samplingOffset;
        intensity = glow.intensity;
        brightness = glow.brightness;
        saturation = glow.saturation;
        contrast = glow.contrast;
        alpha = glow.alpha;
        samplingType = glow.samplingType;
        innerGlow = glow.innerGlow;
        outerGlow = glow.outerGlow;
        overlay = glow.overlay;
        cached = glow.cached;
    }
}
}
