using System.Collections.Generic;
using UnityEngine;

namespace Braleno
{
    /// <summary>A body of the Eridan system (star, station, gate), found by its id.</summary>
    public sealed class FlightBody : MonoBehaviour
    {
        static readonly List<FlightBody> all = new List<FlightBody>();

        public string id;

        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);

        public static FlightBody Find(string id) => all.Find(b => b && b.id == id);
    }
}
