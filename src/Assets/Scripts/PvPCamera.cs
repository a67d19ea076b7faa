/*
 * Positions an isometric camera for the current PvP mode, scaling its position and zoom between
 * per-mode minimum and maximum values by the screen's aspect ratio. Setting mode raises a change
 * flag and picks that mode's Position. A small state machine, ticked by the game scheduler, reacts
 * to the flag. Idle sets the camera directly to the wanted values and locks it, while Transition
 * passes targets to SetWantedZoomAndPosition and returns to Idle once the camera is close enough.
 * A further mode change in either state starts a fresh Transition.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public class PvPCamera : MonoBehaviour
  {
    public enum Mode
    {
      Invalid,
      Setup,
      Searching,
      Battle
    }

    [Serializable]
    public struct Position
    {
      public float minZoom;
      public float maxZoom;

      public Vector3 minPos;
      public Vector3 maxPos;
    }

    private class PvPCameraMachine : Machine
    {
      public PvPCamera cam;

      public PvPCameraMachine(string name, PvPCamera cam) : base(name)
      {
        this.cam = cam;
      }
    }

    private class PvPCameraState : State
    {
      public PvPCameraState() { }
      public PvPCamera cam { get { return (this.Machine as PvPCameraMachine).cam; } }
    }

    private class Idle : PvPCameraState
    {
      public Idle() : base() { }

      protected override void TransitionIn(State previous)
      {
        base.TransitionIn(previous);
        Vector3 targetV3 = cam.GetWantedPos();
        cam.isoCamera.SetPosition(targetV3.x,targetV3.y);
        float targetZoom = cam.GetWantedZoom();
        cam.isoCamera.SetZoom(targetZoom);
      }

      protected override Result Update()
      {
        if (cam._hasModeChanged)
        {
          return Result.TransitionTo(new Transition());
        }

        // Re-applied every frame while idle.
        cam.isoCamera.ForceCameraLock = true;

        return Result.Continue; 
      }
    }

    private class Transition : PvPCameraState
    {
      private Vector3 _targetV3;
      private float _targetZoom;

      public Transition() : base() { }

      protected override void TransitionIn(State previous)
      {
        base.TransitionIn(previous);

        // Cleared on entry so the Update below does not restart at once. Only a change made after
        // this point starts a new Transition.
        cam._hasModeChanged = false;
        
        _targetV3 = cam.GetWantedPos();
        _targetZoom = cam.GetWantedZoom();
        cam.isoCamera.SetWantedZoomAndPosition(_targetZoom, _targetV3.x, _targetV3.y, -1f);
      }

      protected override Result Update()
      {
        if (cam._hasModeChanged)
        {
          return Result.TransitionTo(new Transition());
        }

        // Arrival needs zoom within 0.02 and x, y within 0.05; z is not compared.
        if (Utils.InaccurateEquals(cam.isoCamera.zoom, _targetZoom, 0.02f)
          && Utils.InaccurateEquals((Vector2) cam.isoCamera.localPosition, (Vector2) _targetV3, 0.05f))
        {
          return Result.TransitionTo(new Idle());
        }

        return Result.Continue;
      }
    }
    public IsoCamera isoCamera;

    public Position setup;
    public Position searching;
    public Position battle;

    private float minAspectRatio = 4/3.0f;
    private float maxAspectRatio = 16/9.0f;
    private bool _hasModeChanged = false;
    private Mode _mode = Mode.Invalid;
    public Mode mode {
      get {return _mode;}
      set
      {
        if (_mode != value)
        {
          _hasModeChanged = true;
          _mode = value;
          // Invalid has no case, so switching to it keeps the previous _pos.
          switch (mode)
          {
            case Mode.Setup: _pos = setup; break;
            case Mode.Searching: _pos = searching; break;
            case Mode.Battle: _pos = battle; break;
          }
        }
      }
    }

    private float aspectRatio
    {
      // Clamps width/height into [4/3, 16/9], so wider or narrower screens use the nearest bound.
      get { return Math.Max(minAspectRatio, Math.Min(maxAspectRatio, (float) Screen.width / (float) Screen.height)); }
    }

    private float aspectRatioPercent
    {
      // Maps the clamped ratio to 1 at 4:3 and 0 at 16:9, so narrow screens get the max values.
      // For 16:10, (1.6 − 1.333) / 0.444 ≈ 0.6, and |0.6 − 1| = 0.4.
      get { return Math.Abs((aspectRatio - minAspectRatio)/(maxAspectRatio-minAspectRatio) - 1); }
    }

    private Position _pos;
    private PvPCameraMachine _machine;

    void Awake()
    {
      // Mode starts as Invalid, so until it is first set, the opening Idle state uses the setup
      // values.
      _pos = setup;
      _machine = new PvPCameraMachine("PvPCamera", this);
      _machine.TransitionTo(new Idle());
      Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
    }

    void OnDestroy()
    {
      // Stop is called only on a started machine.
      if (_machine.started)
      {
        _machine.Stop();
      }
      // The game instance may already be gone during teardown, so unregistering is skipped then.
      if (Game.instance != null)
      {
        Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
      }
    }

    private void UpdateFsm()
    {
      if (_machine.started)
      {
        _machine.Update();
      }
    }

    private Vector3 GetWantedPos()
    {
      float ratioPercent = aspectRatioPercent;
      // Linear interpolation per axis: factor 0 gives minPos and 1 gives maxPos.
      float x = ratioPercent*(_pos.maxPos.x - _pos.minPos.x) + _pos.minPos.x;
      float y = ratioPercent*(_pos.maxPos.y - _pos.minPos.y) + _pos.minPos.y;
      float z = ratioPercent*(_pos.maxPos.z - _pos.minPos.z) + _pos.minPos.z;
      return new Vector3(x, y, z);
    }

    private float GetWantedZoom()
    {
      return aspectRatioPercent*(_pos.maxZoom - _pos.minZoom) + _pos.minZoom;
    }
  }
}
