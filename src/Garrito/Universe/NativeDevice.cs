/*
 * NativeDevice reports mobile mode for a mobile platform, for the ForceMobile flag or for a
 * command-line switch. NativeSafeArea fits its RectTransform's anchors to Screen.safeArea and
 * reapplies them when the safe area or the resolution changes.
 */
using UnityEngine;

namespace Garrito.Universe
{
    public static class NativeDevice
    {
        public static bool ForceMobile;
        /// <summary>
        /// The command-line arguments are searched again on every read of this property.
        /// </summary>
        public static bool Mobile => Application.isMobilePlatform || ForceMobile ||
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--garrito-mobile-preview") >= 0;
    }

    // Keeps the visible interface clear of hardware cutouts.
    public sealed class NativeSafeArea : MonoBehaviour
    {
        Rect previous;
        int width, height;
        void OnEnable() { Apply(); }
        void Update()
        {
            if (previous != Screen.safeArea || width != Screen.width || height != Screen.height) Apply();
        }
        void Apply()
        {
            previous = Screen.safeArea;
            width = Screen.width;
            height = Screen.height;
            // The cast requires the component to sit on a RectTransform.
            var rect = (RectTransform)transform;
            // Safe-area pixels become anchor fractions: xMin 88 on a 2436 px width gives an
            // anchorMin.x of about 0.036.
            rect.anchorMin = new Vector2(previous.xMin / width, previous.yMin / height);
            rect.anchorMax = new Vector2(previous.xMax / width, previous.yMax / height);
            // Zero offsets make the rectangle match the anchors exactly.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
