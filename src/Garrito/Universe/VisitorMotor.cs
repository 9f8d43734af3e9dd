using UnityEngine;
using UnityEngine.EventSystems;

namespace Garrito.Universe {
// The visitor on foot, as far as the touch stick reads it (NativeTouchStickHud): on a phone the left half of
// the screen is a stick (pull further to run). The walking itself comes with Nova City.
public sealed class VisitorMotor : MonoBehaviour {
    public bool InputBlocked { get; set; }
    public int MoveFinger { get; private set; } = -1;
    public Vector2 StickOrigin { get; private set; }
    public Vector2 Stick { get; private set; }
    public bool TouchSprinting { get; private set; }

    void Update() {
        if(InputBlocked) { MoveFinger = -1; Stick = Vector2.zero; TouchSprinting = false; }
        else if(NativeDevice.Mobile) Touches();
    }

    void Touches() {
        float radius = Screen.height * .13f;
        foreach(var touch in Input.touches) {
            bool ended = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
            if(touch.phase == TouchPhase.Began) {
                if(EventSystem.current && EventSystem.current.IsPointerOverGameObject(touch.fingerId)) continue;
                if(touch.position.x < Screen.width * .5f) { if(MoveFinger < 0) { MoveFinger = touch.fingerId; StickOrigin = touch.position; Stick = Vector2.zero; } }
            }
            else if(touch.fingerId == MoveFinger) {
                if(ended) { MoveFinger = -1; Stick = Vector2.zero; TouchSprinting = false; continue; }
                var pull = (touch.position - StickOrigin) / radius;
                TouchSprinting = pull.magnitude > 1.4f; Stick = pull.magnitude > 1 ? pull / pull.magnitude : pull;
            }
        }
    }
}
}
