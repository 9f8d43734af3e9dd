/*
 * Shared types for insect bodies: body families, locomotion stages from airborne through landing
 * to takeoff, flight modes, and a serializable record of how one candidate perch was assessed.
 */
using System;
using UnityEngine;
namespace Garrito.Insecta.Integration
{
    public enum BodyFamily
    {
        Fly,
        Wasp,
        Bumblebee,
        Mosquito
    }
    /// <summary>
    /// Members are declared in landing-then-takeoff order: approach, landing, contact, grounded,
    /// takeoff prep, takeoff.
    /// </summary>
    public enum BodyLocomotionState
    {
        Airborne,
        Approach,
        Landing,
        Contact,
        Grounded,
        TakeoffPrep,
        Takeoff
    }
    public enum FlightMode
    {
        DriftObserve,
        Cruise,
        FocusDash
    }
    [Serializable]
    public struct PerchAssessment
    {
        public int Index;
        public bool Accepted;
        public bool Reachable;
        public string Reason;
        public float Distance;
        public float ObstructionRisk;
        public float WindExposure;
        public float UsableArea;
        public float SupportRadius;
        public float WindRisk;
        public float SlopeDegrees;
        public float RelativeSpeed;
        public Vector3 Normal;
        public int ReachableFeet;
        public float MinimumReachMargin;
    }
}
