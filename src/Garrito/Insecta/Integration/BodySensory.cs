using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    // The body's senses: the world's emitters reach the sensor at the body as strength that falls with
    // distance, dimmed behind layer-8 masses, with a noisy bearing. A percept says only what is felt:
    // channel, strength, confidence and bearing, never what or where the source is.
    public sealed class BodySensory
    {
        public enum Channel { Water, Mechanical, BiologicalBuzz }
        public struct Percept { public Channel Channel; public float Confidence; public Vector3 Direction; public float Strength; }
        public sealed class Emitter { public Channel Channel; public Vector3 Position; }

        readonly BodyLocomotion body; readonly DistrictWorld world;
        float wait; uint noise = 2463534242u;
        public List<Percept> Percepts = new List<Percept>();
        public float UpdateInterval = .1f, AttentionRange = 2f;
        public IEnumerable<Emitter> Sources => world.Emitters;

        public BodySensory(BodyLocomotion body, DistrictWorld world) { this.body = body; this.world = world; }
        public void Reset() { Percepts = new List<Percept>(); wait = 0; noise = 2463534242u; }

        float Noise() { noise ^= noise << 13; noise ^= noise >> 17; noise ^= noise << 5; return noise / (float)uint.MaxValue * 2f - 1f; }

        // Faster flight samples less often and attends less far; the buzz channel needs the resonance.
        public void Tick(float dt, Vector3 velocity, FlightMode mode, bool resonance)
        {
            float speed = velocity.magnitude;
            UpdateInterval = (mode == FlightMode.FocusDash ? .25f : mode == FlightMode.Cruise ? .15f : .1f) * (1 + speed);
            AttentionRange = (mode == FlightMode.FocusDash ? 1.2f : mode == FlightMode.Cruise ? 1.7f : 2f) / (1 + speed);
            wait -= dt;
            if (wait > 0) return;
            wait = UpdateInterval;
            var felt = new List<Percept>(); Vector3 at = body.Body.position;
            foreach (var e in world.Emitters)
            {
                float power = world.Power(e.Channel);
                if (power <= 0 || (e.Channel == Channel.BiologicalBuzz && !resonance)) continue;
                Vector3 to = e.Position - at; float d = to.magnitude;
                if (d > AttentionRange) continue;
                bool hidden = d > 1e-4f && Physics.Raycast(at, to, out _, d, 1 << DistrictZone.OccluderLayer);
                float strength = power / (1 + d * d / .09f) * (hidden ? .15f : 1f);
                var bearing = (to.normalized + new Vector3(Noise(), Noise(), Noise()) * (.06f + .2f * (1 - Mathf.Clamp01(strength * 3)))).normalized;
                felt.Add(new Percept { Channel = e.Channel, Strength = strength, Confidence = Mathf.Min(.95f, strength * 2.5f) * (hidden ? .3f : 1f), Direction = bearing });
            }
            Percepts = felt;
        }
    }
}
