/*
 * Contracts for the ocean mode. An action bar registry is keyed by string id, with press and
 * release callbacks, ordering, hints, cooldown, active state and a flash. A progress service
 * reports levels, grants experience with a reason and checks ability unlocks, optionally for a
 * given fish. The file also holds enums for button styles, fonts, HUD layers, modal docks and text
 * effects, plus a camera boom value struct.
 */
using System;
using UnityEngine;
namespace Garrito.Ocean
{
    public interface IOceanActions
    {
        /// <summary>
        /// Only id, icon, label, key and the press callback are required; release, order and hint
        /// are optional.
        /// </summary>
        void Add(string id, string icon, string label, string key, Action onPress, Action onRelease = null, int order = 0, string hint = null);
        void Remove(string id);
        bool Has(string id);
        void SetCooldown(string id, float frac);
        void SetActive(string id, bool on);
        void Flash(string id);
    }
    public interface IOceanProgress
    {
        int Level(string fish = null);
        void AddXP(int n, string reason);
        bool Unlocked(string abilityId, string fish = null);
    }
    public enum OceanButtonStyle
    {
        Primary,
        Gold,
        Green,
        Ghost,
        Glass,
        Danger,
        Link,
        Tile,
        Secondary
    }
    public struct OceanCameraBoom
    {
        public Vector3 Pivot;
        public Vector3 Dir;
        public float Len;
        public float Dist;
    }
    public enum OceanFont
    {
        Sans,
        SansMedium,
        SansSemibold,
        SansBold,
        Serif,
        SerifItalic,
        SerifBold
    }
    public enum OceanHudLayer
    {
        World,
        Hud,
        Toasts,
        Panels,
        Controls,
        Overlay
    }
    public enum OceanModalDock
    {
        Center,
        Right,
        Sheet
    }
    public enum OceanTextFx
    {
        None,
        Shadow,
        Outline,
        Glow
    }
}
