/*
 * Shows an animated experience bar with particles above an NPC, which it finds by the attached
 * AI's name among the user's workers and then among its customers. Start takes the NPC's level and
 * xp ratio and, when autoUpdate is on, subscribes to the NPC's Level and Xp change events;
 * OnDestroy removes those subscriptions. Each change refreshes the target values in
 * UpdateCurrentXpAndLevel and moves the state machine toward FadeIn or Progress. Update then goes
 * from Deactivated to FadeIn, Progress, ProgressEndTime and FadeOut, and back to Deactivated.
 * baseAi must be assigned, in the inspector or by InitWorkerAi, before Start runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
public class WorkerXpControl : Control {
    #region STATE
    /// <summary>
    /// Update has no case for StandBy, so in that state it falls to default and does nothing.
    /// </summary>
    public enum ControlState {
        Deactivated,
        FadeIn,
        Progress,
        ProgressEndTime,
        FadeOut,
        StandBy,
    }

    /// <summary>
    /// Fired through Utils.Fire on every assignment to state, even when the value does not change.
    /// </summary>
    public Action OnStateChange { get; set; }
    public ControlState state{
        get{
            return _state;
        }
        set{
            _state = value;
            if(OnStateChange != null) Utils.Fire(OnStateChange);
        }
    }
    #endregion

    public BaseAI baseAi;
    public Image backgroundImage;
    public Image fillImage;
    public float fadeTime = 0.5f;
    public float progressEndTime = 3f;
    public float progressSpeed = 2f;
    public Slider slider;
    public GameObject rootLayout;
    public bool autoUpdate = true;
    
    ParentSorting _parentSorting;
    ControlState _state;
    BaseNpc _npc;
    /// <summary>
    /// The current values are the NPC's real level and xp ratio; the display values trail behind
    /// them and are what the slider shows.
    /// </summary>
    long _currentLevel;
    float _currentXpRatio;
    long _displayLevel;
    float _displayXpRatio;
    /// <summary>
    /// Climbs from 0 to fadeTime in FadeIn and falls back to 0 in FadeOut, so a fade-out reverses
    /// from wherever the fade-in had reached.
    /// </summary>
    float _currentFade;
    float _currentProgressEndTime;

    #region PARTICLES
    ParticleSystem[] particles;
    #endregion

    protected override void Awake () {
        base.Awake();
        
        particles = gameObject.GetComponentsInChildren<ParticleSystem>();

        _parentSorting = GetComponent<ParentSorting>();
    }

	protected override void Start ()
    {
        base.Start();

        // If neither list matches, Start returns early without subscribing; Update still hides the
        // layout, because state starts out as Deactivated.
        _npc = Game.instance.user.FindWorkerByUid(baseAi.aiName);
        if (_npc == null)
        {
            _npc = Game.instance.user.FindCustomerByUid(baseAi.aiName);
        }
        if (_npc == null)
        {
            return;
        }

        _currentLevel = _npc.Level.value;
        // At or above maximumWorkerLevel the bar is pinned full. Example: 30 xp toward a
        // nextLevelXp of 120 gives a ratio of 0.25.
        if(_currentLevel < Game.instance.data.Constants.maximumWorkerLevel) _currentXpRatio = (float)_npc.Xp.value/(float)_npc.nextLevelXp;
        else _currentXpRatio = 1f;   
        _displayXpRatio = _currentXpRatio;
        _displayLevel = _currentLevel;

        if(autoUpdate){
            _npc.Level.onChange += OnLevelChange;
            _npc.Xp.onChange += OnXpChange;
        }

        slider.value = _displayXpRatio;

        // The bar starts hidden with its particles stopped; the first level or xp change triggers
        // FadeIn.
        SetControlActive(false);
        StopParticles();
    }

    protected override void OnDestroy() {            
        // Unsubscribes only under the same conditions Start used to subscribe.
        if(_npc != null && autoUpdate){
            _npc.Level.onChange -= OnLevelChange;
            _npc.Xp.onChange -= OnXpChange;
        }

        base.OnDestroy();
    }

    public void InitWorkerAi(BaseAI workerAi){
        baseAi = workerAi;
        transform.SetParent(baseAi.transform);
        // The canvas takes the floor's camera as its world camera, and zero local position with
        // unit scale puts it at the AI's origin.
        GetComponent<Canvas>().worldCamera = baseAi.floor._camera;
        GetComponent<RectTransform>().localPosition = new Vector3(0f,0f,0f);
        GetComponent<RectTransform>().localScale = Vector3.one;

        // Setup sorting
        _parentSorting.sortingParent = baseAi.gameObject;

       
        // Update all parents to baseAi
        foreach(ParticleSystem ps in particles){
            // Each child particle system that has a ParentSorting also takes the AI object as its
            // sorting parent.
            ParentSorting sorting = ps.GetComponent<ParentSorting>();
            if(sorting != null) sorting.sortingParent = baseAi.gameObject;
        }
    }

    #region PROGRESS
    // returns true if progress == current progress
    bool AdvanceProgress()
    {
        // The ratio rises by progressSpeed per second; at a speed of 2, an empty bar fills in half
        // a second.
        _displayXpRatio += Time.deltaTime * progressSpeed;

        // On the target level the ratio is clamped to the target, and true is returned once it
        // lands there; the exact equality holds because the clamp assigns the target value itself.
        if(_displayLevel == _currentLevel){
            if(_displayXpRatio > _currentXpRatio){
                _displayXpRatio = _currentXpRatio;
            }
            slider.value = _displayXpRatio;
            return _displayXpRatio == _currentXpRatio;
        }

        // Below the target level the bar fills past 1, wraps to 0 and counts one level, playing
        // the level-up animation each time. Example: display level 3 and target level 5 at 0.4
        // means two wraps, then a climb to 0.4.
        if(_displayXpRatio > 1f){
            _displayXpRatio = 0f;
            _displayLevel++;     
            // LEVEL UP ANIMATION!
            baseAi.PlayLevelupAnim();  
            // In the workshop layout, a worker whose free value is positive makes the iso camera
            // move to it while keeping the current zoom.
            if(IsoCamera.currentIsoCam != null && Game.instance.views.layout is LayoutWorkshop && _npc is Worker){
                if((long)((Worker)_npc).free > 0L){
                    IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, this.baseAi.transform.position.x, this.baseAi.transform.position.y, 5f);
                }
            }
        }
        slider.value = _displayXpRatio;
        return false;
    }
    #endregion

    #region UPDATE_MODEL
    void OnLevelChange(object sender, CallbackArg e){
        UpdateCurrentXpAndLevel();
    }
    void OnXpChange(object sender, CallbackArg e){
        UpdateCurrentXpAndLevel();
    }
    public void UpdateCurrentXpAndLevel(){
        _currentLevel = _npc.Level.value;
        if(_currentLevel < Game.instance.data.Constants.maximumWorkerLevel) _currentXpRatio = (float)_npc.Xp.value/(float)_npc.nextLevelXp;
        else _currentXpRatio = 1f; 

        // Deactivated restarts the fade from 0, and FadeOut turns back into FadeIn from its
        // current fade; FadeIn and Progress simply continue toward the new target.
        if(state == ControlState.Deactivated){
            state = ControlState.FadeIn;
            _currentFade = 0;
        }
        else if(state == ControlState.ProgressEndTime){
            state = ControlState.Progress;
        }
        else if(state == ControlState.FadeOut){
            state = ControlState.FadeIn;
        }
    }
    #endregion
    
    #region VIEW
    void SetControlActive(bool active){
        // Toggles only when the active flag actually differs, and ParentSorting is enabled only
        // while the bar is shown.
        if(rootLayout.activeInHierarchy != active){
            rootLayout.SetActive(active);
            _parentSorting.enabled = active;
        }
    }
    #endregion
	
	void Update () {
		switch(state){
            case ControlState.Deactivated:
                SetControlActive(false);
                break;
            case ControlState.FadeIn:
                StartParticles();
                SetControlActive(true);
                _currentFade += Time.deltaTime;
                // Clamping makes the alpha reach exactly 1 before the bar starts progressing.
                if(_currentFade > fadeTime){
                    _currentFade = fadeTime;
                    state = ControlState.Progress;
                }
                SetFadeAlpha(_currentFade/fadeTime);
                break;
            case ControlState.Progress:
                StartParticles();
                if(AdvanceProgress()){
                    _currentProgressEndTime = 0f;
                    state = ControlState.ProgressEndTime;
                }
                break;
            case ControlState.ProgressEndTime:
                StopParticles();
                _currentProgressEndTime += Time.deltaTime;
                // The bar stays fully visible for progressEndTime seconds after reaching its
                // target, then fades out.
                if(_currentProgressEndTime > progressEndTime)state = ControlState.FadeOut;
                break;
            case ControlState.FadeOut:
                StopParticles();
                _currentFade -= Time.deltaTime;
                if(_currentFade < 0f){
                    _currentFade = 0f;
                    state = ControlState.Deactivated;
                }
                SetFadeAlpha(_currentFade/fadeTime);
                break;
            default:
                break;
        }
	}

    /// <summary>
    /// Only the alpha of the background and fill changes; their RGB values are kept.
    /// </summary>
    void SetFadeAlpha(float alpha){
        var color = backgroundImage.color;
        color.a = alpha;
        backgroundImage.color = color;

        color = fillImage.color;
        color.a = alpha;
        fillImage.color = color;
    }

    #region PARTICLES
    void StartParticles(){
        foreach(ParticleSystem ps in particles){
            // The isPlaying guard lets this run every frame without restarting systems that are
            // already playing.
            if(!ps.isPlaying)ps.Play();
        }
    }

    void StopParticles(){
        foreach(ParticleSystem ps in particles){
            if(ps.isPlaying)ps.Stop();
        }
    }
    #endregion
}
}
