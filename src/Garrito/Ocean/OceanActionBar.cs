/*
 * Builds the HUD's row of action buttons and drives them each frame. Create makes the row under
 * the Controls layer, registers the bar as ctx.Actions and ties its visibility to the "stage" bus
 * event. Add then builds one panel per id and records a Slot holding its button, cooldown bar,
 * parsed key, callbacks and order. The setters look a slot up by id and do nothing for an unknown
 * id. Update polls every slot's key and fades flash borders, and runs only while the row is
 * active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Ocean
{
    // The HUD's action bar (ctx.Actions): a row of buttons at the bottom right, one per added id with its
    // icon, label and key chip, in `order`. The button or its key calls onPress (the key's release calls
    // onRelease); an active action shows lit, a cooldown as a bar along its foot, a flash as a gold ring.
    // It lives in the Controls layer and shows in play only, so its keys rest while it is hidden.
    public sealed class OceanActionBar : MonoBehaviour, IOceanActions
    {
        /// <summary>
        /// Per-action state; FlashT counts seconds since Flash was called, and -1 means no flash is
        /// running.
        /// </summary>
        sealed class Slot { public OceanButton Button; public OceanProgress Cooldown; public KeyCode Key; public Action Press, Release; public int Order; public float FlashT = -1f; }
        readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        OceanContext ctx;

        public static OceanActionBar Create(OceanContext ctx)
        {
            var row = OceanWidgets.Rect(ctx.Hud.Layer(OceanHudLayer.Controls), "Action bar");
            OceanWidgets.HStack(row.gameObject, 8, null, TextAnchor.LowerRight);
            OceanWidgets.Fit(row.gameObject);
            OceanWidgets.Place(row, OceanWidgets.BottomRight, new Vector2(-16, 84));
            var bar = row.gameObject.AddComponent<OceanActionBar>();
            bar.ctx = ctx;
            ctx.Actions = bar;
            // The row shows only when the event payload is the string "play"; any other value,
            // including a non-string, hides it, and a hidden row's Update no longer polls keys.
            OceanBus.On("stage", s => row.gameObject.SetActive(s as string == "play"));
            // The subscription only reacts to later events, so the current stage sets the starting
            // visibility.
            row.gameObject.SetActive(ctx.Stage == "play");
            return bar;
        }

        public void Add(string id, string icon, string label, string key, Action onPress, Action onRelease = null, int order = 0, string hint = null)
        {
            // Re-adding an id replaces its old button instead of leaving a duplicate.
            Remove(id);
            var shape = OceanWidgets.Panel(transform, "Action " + id, 14);
            OceanWidgets.HStack(shape.gameObject, 7, OceanWidgets.Pad(9, 12, 7, 7), TextAnchor.MiddleLeft);
            if (!string.IsNullOrEmpty(icon)) OceanWidgets.Icon(shape.transform, icon, 20);
            if (!string.IsNullOrEmpty(label)) OceanWidgets.Label(shape.transform, label, 13, OceanFont.SansSemibold);
            if (!string.IsNullOrEmpty(key)) OceanWidgets.Kbd(shape.transform, key).gameObject.SetActive(!ctx.Hud.Scaler.Coarse);
            var cd = OceanWidgets.Progress(shape.transform, 3, OceanTheme.Accent);
            // The cooldown bar sits outside the row's layout, anchored along the panel's bottom
            // edge, inset 8 at each side and 3 units tall.
            OceanWidgets.Ensure<LayoutElement>(cd.gameObject).ignoreLayout = true;
            var rt = (RectTransform)cd.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = new Vector2(1, 0); rt.offsetMin = new Vector2(8, 2); rt.offsetMax = new Vector2(-8, 5);
            cd.gameObject.SetActive(false);
            var b = shape.gameObject.AddComponent<OceanButton>();
            b.Bind(shape, null, OceanButtonStyle.Glass, onPress);
            OceanWidgets.Fit(shape.gameObject);
            int at = 0;
            // The insert position is the count of existing slots whose Order is at most the new
            // order, so equal orders keep add order: with orders 0, 0 and 5 present, a new order-0
            // slot goes to index 2, before the 5.
            foreach (var s in slots.Values) if (s.Order <= order) at++;
            shape.transform.SetSiblingIndex(at);
            // A single digit becomes an Alpha name, so "1" maps to KeyCode.Alpha1; other strings
            // parse case-insensitively. A null or unknown key leaves k at KeyCode.None, which
            // Update skips.
            Enum.TryParse(key != null && key.Length == 1 && char.IsDigit(key[0]) ? "Alpha" + key : key, true, out KeyCode k);
            slots[id] = new Slot { Button = b, Cooldown = cd, Key = k, Press = onPress, Release = onRelease, Order = order };
        }

        public void Remove(string id)
        {
            if (!slots.TryGetValue(id, out var s)) return;
            slots.Remove(id);
            Destroy(s.Button.gameObject);
        }

        public bool Has(string id) => slots.ContainsKey(id);

        public void SetCooldown(string id, float frac)
        {
            if (!slots.TryGetValue(id, out var s)) return;
            // A fraction of zero or less hides the bar.
            s.Cooldown.gameObject.SetActive(frac > 0f);
            s.Cooldown.Value = frac;
        }

        public void SetActive(string id, bool on)
        {
            if (slots.TryGetValue(id, out var s)) s.Button.SetStyle(on ? OceanButtonStyle.Primary : OceanButtonStyle.Glass);
        }

        public void Flash(string id)
        {
            if (slots.TryGetValue(id, out var s)) s.FlashT = 0f;
        }

        void Update()
        {
            // Iterates a copy because a press callback may Add or Remove slots while the loop
            // runs.
            foreach (var s in new List<Slot>(slots.Values))
            {
                // A key that goes down and up in the same frame fires only Press.
                if (s.Key != KeyCode.None && Input.GetKeyDown(s.Key)) s.Press?.Invoke();
                else if (s.Key != KeyCode.None && Input.GetKeyUp(s.Key)) s.Release?.Invoke();
                // The !s.Button check skips slots whose button object has been destroyed.
                if (s.FlashT < 0f || !s.Button) continue;
                s.FlashT += Time.unscaledDeltaTime;
                // The fade runs 0.8 s of unscaled time, so pauses don't freeze it: at 0.4 s, p is
                // 0.5 and the gold border's alpha is 0.5.
                float p = Mathf.Clamp01(s.FlashT / 0.8f);
                s.Button.Shape.SetBorder(OceanTheme.Rgba(255, 194, 74, 1f - p), 2f);
                // Reapplying the current style when the fade ends restores the button's normal
                // border.
                if (p >= 1f) { s.FlashT = -1f; s.Button.SetStyle(s.Button.Style); }
            }
        }
    }
}
