/*
 * Runs an orbit camera over bounds supplied by a callback. Build stores the camera and the
 * callbacks and puts a toggle button in the lower-right corner. Enter frames the bounds and calls
 * setActive(true), and Exit calls setActive(false). While active, Update turns and zooms from
 * mouse input and LateUpdate places the camera. Build must run before the first V press, because
 * Enter calls the stored callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Garrito.Universe {
// The god's-eye view ("Весь город" or V): an orbit over the bounds the scene hands in. Drag turns it, the wheel
// zooms, Esc or V returns to the walk.
public sealed class NativeOverviewCamera : MonoBehaviour {
    Camera view;
    Func<Bounds> bounds;
    Func<bool> canEnter, blocked;
    Action<bool> setActive;
    Vector2 last;
    int escapeFrame = -1;
    public float FramePitch { get; set; } = 35f;
    public float FrameYaw { get; set; }
    public bool Active { get; private set; }
    public Vector3 Focus { get; private set; }
    public float Yaw { get; private set; }
    public float Pitch { get; private set; }
    public float Distance { get; private set; }
    // Esc was spent this frame on leaving the overview.
    public bool ConsumedEscape => escapeFrame == Time.frameCount;

    public void Build(Camera view, Func<Bounds> bounds, Func<bool> canEnter, Func<bool> blocked, Action<bool> setActive, string label) {
        this.view = view; this.bounds = bounds; this.canEnter = canEnter; this.blocked = blocked; this.setActive = setActive;
        var panel = NativeUI.Panel(NativeUI.Canvas(transform).transform, new Vector2(-24f, 24f), new Vector2(250f, 58f), new Vector2(1f, 0f));
        NativeUI.Button(panel, NativeDevice.Mobile ? label : label + " · V", new Vector2(7, -7), new Vector2(236, 44), () => { if(Active) Exit(); else Enter(); });
    }

    void Enter() {
        if(Active || !canEnter()) return;
        Active = true; FrameAll(); setActive(true);
    }

    public void Exit() {
        if(!Active) return;
        Active = false; setActive(false);
    }

    // Frames the whole of the bounds from the framing heading and pitch.
    public void FrameAll() {
        var box = bounds();
        Focus = box.center; Yaw = FrameYaw; Pitch = FramePitch;
        // The camera backs off until a sphere of radius |extents| fits the vertical field of view.
        // For example, extents of length 500 with a 60° FOV give 500 / sin 30° = 1000.
        Distance = box.extents.magnitude / Mathf.Sin(view.fieldOfView * .5f * Mathf.Deg2Rad);
    }

    void Update() {
        if(!Active) { if(Input.GetKeyDown(KeyCode.V)) Enter(); return; }
        if(blocked() || Input.GetKeyDown(KeyCode.V)) { Exit(); return; }
        // The frame number is recorded so that other code can see through ConsumedEscape that Esc
        // was used for this exit.
        if(Input.GetKeyDown(KeyCode.Escape)) { escapeFrame = Time.frameCount; Exit(); return; }
        Vector2 pointer = Input.mousePosition;
        if(Input.GetMouseButtonDown(0)) last = pointer;
        // Drags over UI do not turn the view. Each pixel turns 0.25°, and pitch stays between 8°
        // and 88°, so the camera stays above the focus.
        if(Input.GetMouseButton(0) && !(EventSystem.current && EventSystem.current.IsPointerOverGameObject())) {
            Yaw += (pointer.x - last.x) * .25f; Pitch = Mathf.Clamp(Pitch - (pointer.y - last.y) * .25f, 8f, 88f);
        }
        // last is updated every frame, so a drag applies only the mouse movement since the
        // previous frame.
        last = pointer;
        // Each unit of wheel delta changes the distance by 10%: +1 turns 1000 into 900, and the
        // result is held within 40 to 9000.
        if(Mathf.Abs(Input.mouseScrollDelta.y) > .001f) Distance = Mathf.Clamp(Distance * (1f - Input.mouseScrollDelta.y * .1f), 40f, 9000f);
    }

    void LateUpdate() {
        if(!Active || !view) return;
        var turn = Quaternion.Euler(Pitch, Yaw, 0f);
        // The camera sits Distance back from Focus along the rotated forward axis and looks along
        // it, so Focus stays at screen centre.
        view.transform.SetPositionAndRotation(Focus - turn * Vector3.forward * Distance, turn);
    }
}
}
