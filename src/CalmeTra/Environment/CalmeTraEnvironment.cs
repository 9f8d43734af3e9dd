/*
 * A serializable snapshot of sky lighting: time-of-day phase, sun and moon directions, night
 * blend, direct light, three-band ambient colours and fog.
 */
using UnityEngine;
namespace CalmeTra.Environment
{
    public enum AtmospherePhase
    {
        Night,
        Dawn,
        Day,
        Sunset
    }
    /// <summary>
    /// Plain fields with no checks, so the filler must keep phase, isNight and nightBlend
    /// consistent.
    /// </summary>
    [System.Serializable]
    public struct AtmosphereState
    {
        public float hour;
        public AtmospherePhase phase;
        public Vector3 sunDirection;
        public Vector3 moonDirection;
        public float sunAltitudeDegrees;
        public float nightBlend;
        public bool isNight;
        public float directIntensity;
        public Color directColor;
        public Color ambientSky;
        public Color ambientEquator;
        public Color ambientGround;
        public Color fogColor;
    }
}
