/*
 * Update turns keyboard, stick or mouse input into a move vector, a run flag and changes to yaw
 * and pitch. It then turns the body to the yaw and moves the CharacterController with gravity.
 * LateUpdate runs after that move and places View from the same yaw and pitch. Touch and mouse
 * look both go through Look, and ResetVisitor restores the angles from the spawn properties.
 * NativeAvatar is a coroutine that loads a model and parents it under the visitor.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Garrito.Universe {
// The visitor on foot: a CharacterController that walks (↑/↓ or W/S, A/D to the side), turns with ←/→, runs with Shift,
// looks with the mouse and carries the view camera behind it or, after C, at its eyes. On a phone the left half of
// the screen is a stick (pull further to run) and the right half looks around.
[RequireComponent(typeof(CharacterController))]
public sealed class VisitorMotor : MonoBehaviour {
    /// <summary>
    /// Walk and Run are speeds per second, Turn is degrees per second for the arrow keys, Eye is
    /// the view height above the feet, and Behind is the third-person camera distance.
    /// </summary>
    const float Walk = 2.4f, Run = 6f, Turn = 110f, Gravity = 18f, Eye = 1.62f, Behind = 4.2f;
    CharacterController body;
    float yaw, pitch, fall;
    int lookFinger = -1;
    Vector2 lookLast;
    public Vector3 SpawnPoint { get; set; }
    public float SpawnYaw { get; set; }
    public float SpawnPitch { get; set; }
    public bool InputBlocked { get; set; }
    public Camera View { get; set; }
    public bool AllowGuidedWalk { get; set; }
    public bool CameraOverride { get; set; }
    public bool FirstPerson { get; set; }
    public bool LeftMouseLook { get; set; }
    public int MoveFinger { get; private set; } = -1;
    public Vector2 StickOrigin { get; private set; }
    public Vector2 Stick { get; private set; }
    public bool TouchSprinting { get; private set; }

    void Awake() {
        body = GetComponent<CharacterController>();
        if(NativeDevice.Mobile) gameObject.AddComponent<NativeTouchStickHud>().Motor = this;
    }

    // Puts the visitor at the spawn point with the spawn heading.
    public void ResetVisitor() {
        transform.SetPositionAndRotation(SpawnPoint, Quaternion.Euler(0, SpawnYaw, 0));
        yaw = SpawnYaw; pitch = SpawnPitch; fall = 0;
    }

    static float Held(KeyCode a, KeyCode b = KeyCode.None) => Input.GetKey(a) || Input.GetKey(b) ? 1 : 0;

    void Update() {
        Vector2 move = Vector2.zero; bool run = false;
        // Both fingers are dropped here, so a touch held through the block stays ignored
        // afterwards: only a Began touch can claim a finger again.
        if(InputBlocked) { MoveFinger = lookFinger = -1; Stick = Vector2.zero; TouchSprinting = false; }
        else {
            if(NativeDevice.Mobile) Touches();
            move = new Vector2(Held(KeyCode.D) - Held(KeyCode.A), Held(KeyCode.UpArrow, KeyCode.W) - Held(KeyCode.DownArrow, KeyCode.S));
            yaw += (Held(KeyCode.RightArrow) - Held(KeyCode.LeftArrow)) * Turn * Time.deltaTime;
            run = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // While a finger holds the stick, it replaces both the keyboard move and the Shift
            // run.
            if(MoveFinger >= 0) { move = Stick; run = TouchSprinting; }
            if(Input.GetKeyDown(KeyCode.C)) FirstPerson = !FirstPerson;
            bool overUI = EventSystem.current && EventSystem.current.IsPointerOverGameObject();
            // The mouse axes are scaled by 30 here and by 0.1 in Look, which gives 3 degrees per
            // axis unit.
            if(!NativeDevice.Mobile && !overUI && Input.GetMouseButton(LeftMouseLook ? 0 : 1)) Look(new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 30f);
        }
        transform.rotation = Quaternion.Euler(0, yaw, 0);
        // With the controller off, the visitor still turns but neither moves nor falls.
        if(!body.enabled) return;
        var velocity = transform.rotation * new Vector3(move.x, 0, move.y);
        // A diagonal is no faster than a straight walk: W with D gives length 1.41, which is cut
        // to 1.
        if(velocity.sqrMagnitude > 1) velocity = velocity.normalized;
        // In the air, fall drops by 18 per second from -1, so half a second off the ground gives
        // about -10.
        fall = body.isGrounded ? -1f : fall - Gravity * Time.deltaTime;
        body.Move((velocity * (run ? Run : Walk) + Vector3.up * fall) * Time.deltaTime);
    }

    /// <summary>
    /// Pitch is clamped to -35..60 degrees but yaw is not. Upward input lowers pitch, which tilts
    /// the view up.
    /// </summary>
    void Look(Vector2 degrees) { yaw += degrees.x * .1f; pitch = Mathf.Clamp(pitch - degrees.y * .1f, -35f, 60f); }

    void Touches() {
        // The stick radius is 13% of the screen height, for example 140.4 px on a screen 1080 px
        // tall.
        float radius = Screen.height * .13f;
        foreach(var touch in Input.touches) {
            bool ended = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
            if(touch.phase == TouchPhase.Began) {
                if(EventSystem.current && EventSystem.current.IsPointerOverGameObject(touch.fingerId)) continue;
                // Only the first finger down on the left half becomes the stick, centred where it
                // landed. Other fingers there are ignored until it lifts.
                if(touch.position.x < Screen.width * .5f) { if(MoveFinger < 0) { MoveFinger = touch.fingerId; StickOrigin = touch.position; Stick = Vector2.zero; } }
                else if(lookFinger < 0) { lookFinger = touch.fingerId; lookLast = touch.position; }
            }
            else if(touch.fingerId == MoveFinger) {
                if(ended) { MoveFinger = -1; Stick = Vector2.zero; TouchSprinting = false; continue; }
                var pull = (touch.position - StickOrigin) / radius;
                // Pull is measured in radii. At 210 px from the origin with a 140 px radius it is
                // 1.5, so the visitor sprints and the stick is clamped to length 1.
                TouchSprinting = pull.magnitude > 1.4f; Stick = pull.magnitude > 1 ? pull / pull.magnitude : pull;
            }
            else if(touch.fingerId == lookFinger) {
                if(ended) { lookFinger = -1; continue; }
                // The 2.5 here and the 0.1 in Look give 0.25 degrees per pixel, so a 40 px drag
                // turns 10 degrees.
                Look((touch.position - lookLast) * 2.5f); lookLast = touch.position;
            }
        }
    }

    // The camera follows unless another view (the city overview) holds it.
    void LateUpdate() {
        if(!View || CameraOverride) return;
        var look = Quaternion.Euler(pitch, yaw, 0); var eye = transform.position + Vector3.up * Eye;
        // Third person puts the camera half a unit above the eye and 4.2 back along the view; at
        // pitch 0 it sits 2.12 above the feet.
        View.transform.SetPositionAndRotation(FirstPerson ? eye : eye + Vector3.up * .5f - look * Vector3.forward * Behind, look);
    }
}

// The hero's model (Resources World/mark), worn by the visitor.
public static class NativeAvatar {
    public static IEnumerator Load(VisitorMotor visitor) {
        var request = Resources.LoadAsync<GameObject>("World/mark");
        yield return request;
        // A visitor destroyed during the load logs the same warning as a missing model.
        if(!request.asset || !visitor) { Debug.LogWarning("Hero model World/mark is missing"); yield break; }
        // With worldPositionStays false, the model sits at the visitor's local origin.
        Object.Instantiate((GameObject)request.asset, visitor.transform, false).name = "Avatar";
    }
}
}
