/*
 * Scene singleton that routes UI windows onto the fullscreen, popup and system stacks held by the
 * stacks manager and ties UI state to the rest of the game. Init has to run before use: it finds
 * the instance and hides the input blocker, and until then Update does nothing. Each frame, Update
 * switches input to UI-exclusive mode and disables the base camera whenever a UI layer is active.
 * It then refits the canvas when the screen size changes. TryGoBack resolves a back action against
 * open views, stacks and the current layout in a fixed order of precedence.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor
{
  public class WindowManager : MonoBehaviour
  {
    /// <summary>
    /// Camera of the topmost UI layer, falling back to baseCamera when the stacks report none.
    /// </summary>
    public Camera currentCamera
    {
      get
      {
        Camera c = stacksManager.currentCamera;
        if (c != null)
        {
          return c;
        }
        return baseCamera;
      }
    }

    public Camera baseCamera;
    public Canvas baseCanvas;
    public CanvasScaler baseCanvasScaler;

    public WindowStacksManager stacksManager;

    public Control systemContent;
    public Control worldHudContent;
    public Control UIHudContent;
    public Control UIViewContent;

    public InputBlocker inputBlocker;

    /// <summary>
    /// Write-only; it just forwards the value to the stacks manager.
    /// </summary>
    public bool disableClose
    {
      set
      {
        stacksManager.disableClose = value;
      }
    }

    private bool _disableBackground;
    /// <summary>
    /// Keeps its own copy so the value can be read back, and forwards every assignment.
    /// </summary>
    public bool disableBackground
    {
      get
      {
        return _disableBackground;
      }
      set
      {
        _disableBackground = value;
        stacksManager.disableBackground = value;
      }
    }

    public RectTransform tutorialObjectsRoot;
    public InputBlocker systemInputBlocker;
    public TouchImpactControl touchImpactControl;
    public PopupsControls PopupsControls;

    public GameObject debugConsoleInputBlocker;
    public RoundTimer roundTimer;

    public ParticleSystem snow;
    private static WindowManager _instance = null;
    public static WindowManager instance
    {
      get
      {
        return _instance;
      }
    }

    public Control lastSetControl { get; set; }

    /// <summary>
    /// Aspect ratio forced on the active cameras: 1280/960 for narrow screens, 1.7778 for very wide
    /// ones, 0 in between.
    /// </summary>
    public float forceApsctRatio;

    public WindowStacksManager.UILayer currentLayer
    {
      get
      {
        return stacksManager.currentLayer;
      }
    }

    /// <summary>
    /// These start at 0, so the first refit with a nonzero screen size always applies a ratio.
    /// </summary>
    private int _lastScreenWidth;
    private int _lastScreenHeight;
    private bool _lastFullScreen;
    private Resolution _screenResolution;

    void Start ()
    {
      _screenResolution = Screen.currentResolution;
      _lastFullScreen = Screen.fullScreen;
      snow.Play ();
    }

    void ChangeFullScreen ()
    {
    }

    private void UpdateAspectRatio ()
    {
      ChangeFullScreen ();

      float screenRatio = (float)Screen.width / (float)Screen.height;
      // The refit runs only when the pixel size changes, not on every frame.
      if (_lastScreenWidth != Screen.width || _lastScreenHeight != Screen.height)
      {
        // Up to about 1.233 the 1280/960 = 1.333 ratio is forced and the scaler matches width
        // fully.
        if (screenRatio <= 1.2333333f)
        {
          forceApsctRatio = (float)1280 / (float)960;
          baseCanvasScaler.matchWidthOrHeight = 0.0f;
          stacksManager.currentCanvasMatch = 0.0f;
        }
        else if (screenRatio > 1.8777778f)
        {
          // Above about 1.878 the ratio is capped at 1.7778, and matching shifts toward height as
          // the screen widens: a ratio of 2.1667 gives sqrt(0.3889) = 0.624, and from 2.7778 on
          // the value stays at 1.
          forceApsctRatio = 1.7777778f;
          baseCanvasScaler.matchWidthOrHeight = Mathf.Min (1.0f, Mathf.Pow ((screenRatio - 1.7777778f), 0.5f));
          stacksManager.currentCanvasMatch = baseCanvasScaler.matchWidthOrHeight;
        }
        else
        {
          forceApsctRatio = 0.0f;
          baseCanvasScaler.matchWidthOrHeight = 0.0f;
          stacksManager.currentCanvasMatch = 0.0f;
        }

        // Every active CameraAspectRatio receives the same forced ratio, 0 included.
        foreach (CameraAspectRatio c in Bootstrap.instance.GetObjects (Bootstrap.ObjectCacheType.ActiveCameraApsectRatio))
        {
          c.UpdateRatio (forceApsctRatio);
        }


        _lastScreenWidth = Screen.width;
        _lastScreenHeight = Screen.height;
      }
    }

    public static void Init ()
    {
      // Takes the first WindowManager found in the scene; Shutdowm clears it again after
      // DestroyAll.
      _instance = GameObject.FindObjectOfType<WindowManager> ();
      _instance.inputBlocker.gameObject.SetActive (false);
    }

    public static void Shutdowm ()
    {
      _instance.DestroyAll ();
      _instance = null;
    }

    void Update ()
    {
      if (_instance == null)
      {
        return;
      }

      // Any open UI layer gives the UI exclusive input and turns the base camera off; with no
      // layer, the game gets input and the camera back.
      Game.instance.inputManager.mode = (stacksManager.currentLayer == WindowStacksManager.UILayer.None) ? 
        InputManager.Mode.Game : InputManager.Mode.UIExclusive; 
      baseCamera.enabled = (Game.instance.inputManager.mode == InputManager.Mode.Game);
      
      UpdateAspectRatio ();
    }

    /// <summary>
    /// Walks up from child, itself included, to the first transform with a Canvas and returns that
    /// canvas's world camera; with no Canvas up to the root it returns null.
    /// </summary>
    public static Camera FindCamera (Transform child)
    {
      if (child.GetComponent<Canvas> () != null)
      {
        return child.GetComponent<Canvas> ().worldCamera;
      }

      if (child.parent == null)
      {
        return null;
      }

      return FindCamera (child.parent);
    }
      
    public WindowStacksManager.UILayer GetUILayer (Transform uiElement)
    {
      Camera c = FindCamera (uiElement);
      return GetUILayer (c);
    }

    public WindowStacksManager.UILayer GetUILayer (Camera cam)
    {
      return stacksManager.GetCameraLayer (cam);
    }

    /// <summary>
    /// Adds control to the fullscreen stack and, unless ignoreUnselect is set, calls
    /// GameModule.UnselectCurrent; lastSetControl records the control. The popup variant does the
    /// same, while the system variant leaves lastSetControl untouched.
    /// </summary>
    public void SetFullScreenWindow (Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
    {
      stacksManager.fullscreenStack.AddWindow (control, ignoreBlur);
      if (!ignoreUnselect)
      {
        GameModule.UnselectCurrent (true);
      }
      lastSetControl = control;
    }

    public void SetPopupWindow (Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
    {
      stacksManager.popupStack.AddWindow (control, ignoreBlur);
      if (!ignoreUnselect)
      {
        GameModule.UnselectCurrent (true);
      }
      lastSetControl = control;
    }

    public void SetSystemPopupWindow (Control control, bool ignoreBlur = false, bool ignoreUnselect = false)
    {
      stacksManager.systemStack.AddWindow (control, ignoreBlur);
      if (!ignoreUnselect)
      {
        GameModule.UnselectCurrent (true);
      }
    }

    public void RemoveCurrentFullScreenWindow ()
    {
      stacksManager.fullscreenStack.RemoveWindow (false);
    }

    /// <summary>
    /// A control on top of the system stack is removed from there; any other argument, or none,
    /// removes the top popup, whichever control that is.
    /// </summary>
    public void RemovePopupWindow (Control control = null)
    {
      if (control != null && stacksManager.systemStack.current == control)
      {
        stacksManager.systemStack.RemoveWindow (false);
      }
      else
      {
        stacksManager.popupStack.RemoveWindow (false);
      }
    }

    /// <summary>
    /// Clears the popup and fullscreen stacks but not the system stack, destroys the world HUD and
    /// tutorial children, and unlocks the input blocker through instance, so Init must have run.
    /// </summary>
    public void DestroyAll ()
    {
      stacksManager.popupStack.RemoveAllWindow ();
      stacksManager.fullscreenStack.RemoveAllWindow ();

      Utils.DestroyChildren (worldHudContent.rectTransform, true);
      Utils.DestroyChildren (tutorialObjectsRoot, true);

      instance.inputBlocker.UnLock ();
    }

    /// <summary>
    /// Empties one layer down to toKeep windows; a layer with no case, such as None, is ignored.
    /// </summary>
    public void RemoveAllFromLayer (WindowStacksManager.UILayer layer, int toKeep = 0)
    {
      switch (layer)
      {
      case WindowStacksManager.UILayer.Fullscreen:
        stacksManager.fullscreenStack.RemoveAllWindow (toKeep);
        break;
      case WindowStacksManager.UILayer.Popup:
        stacksManager.popupStack.RemoveAllWindow (toKeep);
        break;
      case WindowStacksManager.UILayer.System:
        stacksManager.systemStack.RemoveAllWindow (toKeep);
        break;
      }
    }

    GameObject _ais;
    GameObject _envRoot;
    GameObject _modules;

    public void AddWorldHudControl (Control control)
    {
      worldHudContent.AddChild (control);
    }

    public void AddUIHudControl (Control control)
    {
      UIHudContent.AddChild (control);
    }

    /// <summary>
    /// Flips the scene's NPCsRoot between active and inactive; once found, the object is cached and
    /// not looked up by name again.
    /// </summary>
    public void DisableAIs ()
    {
      if (_ais == null)
      {
        _ais = GameObject.Find ("NPCsRoot");
      }
      _ais.SetActive (!_ais.activeInHierarchy);

    }

    /// <summary>
    /// Same toggle for EnvironmentRoot.
    /// </summary>
    public void DisableEnv ()
    {
      if (_envRoot == null)
      {
        _envRoot = GameObject.Find ("EnvironmentRoot");
      }
      _envRoot.SetActive (!_envRoot.activeInHierarchy);
    }

    /// <summary>
    /// The popup stack's current state decides the new state for both stacks and the base canvas,
    /// so all three end up matching.
    /// </summary>
    public void DisableUi ()
    {
      bool a = stacksManager.popupStack.gameObject.activeInHierarchy;
      stacksManager.fullscreenStack.gameObject.SetActive (!a);
      stacksManager.popupStack.gameObject.SetActive (!a);
      baseCanvas.gameObject.SetActive (!a);
    }

    /// <summary>
    /// Same toggle for ModulesRoot.
    /// </summary>
    public void DisableModules ()
    {
      if (_modules == null)
      {
        _modules = GameObject.Find ("ModulesRoot");
      }
      _modules.SetActive (!_modules.activeInHierarchy);
    }

    /// <summary>
    /// Handles a back action and returns whether it was consumed; false leaves it to the caller.
    /// Checks run in order and the first that applies wins, so reordering them changes what a back
    /// press closes.
    /// </summary>
    public bool TryGoBack() 
    {
      // While views are busy, the press is consumed without any effect.
      if (!Game.instance.views.IsIdle())
        return true;

      ViewChat chatViewCheck = Game.instance.views.GetView<ViewChat>();
      if (chatViewCheck != null)
      {
        chatViewCheck.chatControl.OnExit();
        return true;
      }
      
      ViewTutorial view = Game.instance.views.GetLayoutView<ViewTutorial>();

      // A playing tutorial sequence also consumes the press.
      if (view != null && view.currentTutorial != null)
      {
        if (view.currentTutorial.SequencePlaying())
        {
          return true;
        }
      }
      
      ViewLayout currentLayout = Game.instance.views.layout;

      if (Game.instance.playerHud != null)
      {
        // With the HUD hidden, outside a visit, back either closes the shop editor in edit mode or
        // shows the HUD again.
        if (!Game.instance.playerHud.isUIShown && !(currentLayout is LayoutVisit))
        {
          ViewShop shopView = Game.instance.views.GetLayoutView<ViewShop> ();
          if (shopView != null && shopView.mode == ViewShop.ShopMode.eEditMode)
          {
            if (shopView.shopEditor != null)
              shopView.shopEditor.Close ();     
          }
          else
          {
            Game.instance.playerHud.ShowUI(true);
          }
          
          return true;
        }
      }
      
      ViewPveProgress pveProgressView = Game.instance.views.GetView<ViewPveProgress> ();
      if (pveProgressView != null)
      {
        pveProgressView.ViewClose ();
        return true;
      }
      
      // Stacks are tried from system to popup to fullscreen; a stack in transition returns false
      // instead of closing its window.
      if (stacksManager.systemStack.current != null)
      {
        if (stacksManager.systemStack.isInTransition)
        {
          return false;
        }
        stacksManager.systemStack.RemoveWindow (true);
        return true;
      }
      
      if (stacksManager.popupStack.current != null)
      {
        if (stacksManager.popupStack.isInTransition)
        {
          return false;
        }
        stacksManager.popupStack.RemoveWindow (true);
        return true;
      }
      
      if (stacksManager.fullscreenStack.current != null)
      {
        if (stacksManager.fullscreenStack.isInTransition)
        {
          return false;
        }
        stacksManager.fullscreenStack.RemoveWindow (true);
        return true;
      }
      
      // Once the tutorial intro has played, no layout-level back step is taken.
      if (view != null && view.currentTutorial != null && view.currentTutorial.HasPlayedIntro ()) 		
      {	
        return false;		
      }

      // Last, each known layout type gets its own back step; the tavern returns to the workshop
      // state.
      if (currentLayout is LayoutTavern)
      {
        Game.instance.gameMachine.TransitionTo<StateWorkshop>();
        return true;
      }
      
      if (currentLayout is LayoutCity)
      {
        (currentLayout as LayoutCity).City.GetCityHud().GoBack(); 
        return true;
      }
      
      if (currentLayout is LayoutChest)
      {
        (currentLayout as LayoutChest).ViewChest.GetChestControl().GoBack ();
        return true;
      }
      
      if (currentLayout is LayoutRoulette)
      {
        (currentLayout as LayoutRoulette).ViewRoulette.GetRouletteControl().GoBack ();
        return true;
      }
      
      if (currentLayout is LayoutVisit)
      {
        (currentLayout as LayoutVisit).ViewVisit.GoBack();
        return true;
      }
      
      if (currentLayout is LayoutVisitCity)
      {
        (currentLayout as LayoutVisitCity).ViewVisit.GoBack();
        return true;
      }
      
      return false;
    }
  }
}
