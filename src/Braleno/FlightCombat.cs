/*
 * Pirates add themselves to a shared static list while they are enabled. PlayerCombat picks its
 * target from that list every frame. Each Space press lands one hit on the current target. A
 * pirate whose hull reaches zero deactivates, and its OnDisable then drops it from the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Braleno
{
    /// <summary>Every pirate in the scene, kept by the pirates themselves.</summary>
    public static class CombatWorld
    {
        /// <summary>
        /// OnEnable and OnDisable come in pairs, so each enabled pirate appears here once.
        /// </summary>
        public static readonly List<PirateShip> Pirates = new List<PirateShip>();
    }

    public sealed class PirateShip : MonoBehaviour
    {
        public enum State { Patrol, Gone }

        public State state;
        public float hull = 100f;
        public bool Alive => state != State.Gone;
        public Vector3 Center => transform.position;

        void OnEnable() => CombatWorld.Pirates.Add(this);
        void OnDisable() => CombatWorld.Pirates.Remove(this);

        /// <summary>
        /// With hull 100 and damage 25, the fourth hit leaves 0 and the pirate goes Gone. The Alive
        /// check stops a second deactivation when a gone pirate is hit again.
        /// </summary>
        public void Hit(float damage)
        {
            hull -= damage;
            if (hull > 0f || !Alive) return;
            state = State.Gone;
            gameObject.SetActive(false);
        }
    }

    /// <summary>The ship's forward guns: Space fires a bolt from each side in turn at the
    /// assist target, the nearest live pirate ahead within range.</summary>
    public sealed class PlayerCombat : MonoBehaviour
    {
        public float range = 2600f;
        public float damage = 25f;
        public PirateShip assistTarget;

        BralenoShipAnimator anim;
        bool right;

        void Awake() => anim = GetComponent<BralenoShipAnimator>();

        void Update()
        {
            // Runs every frame, even without firing. It re-picks the target once the current one
            // is destroyed, gone, out of range or behind the ship. Nearest can return null.
            if (!assistTarget || !assistTarget.Alive || !InReach(assistTarget)) assistTarget = Nearest();
            if (!Input.GetKeyDown(KeyCode.Space)) return;
            // The side flips before each shot, so the first shot uses right = true and later shots
            // alternate.
            right = !right;
            if (anim) anim.OnFired(right);
            if (assistTarget) assistTarget.Hit(damage);
        }

        bool InReach(PirateShip p)
        {
            var to = p.Center - transform.position;
            // "Ahead" means a positive dot product with forward, which covers the whole front
            // half-space. The range limit is inclusive.
            return to.magnitude <= range && Vector3.Dot(to, transform.forward) > 0f;
        }

        PirateShip Nearest()
        {
            PirateShip best = null;
            float bd = float.MaxValue;
            foreach (var p in CombatWorld.Pirates)
            {
                // The Unity null check skips destroyed pirates that may still be listed.
                if (!p || !p.Alive || !InReach(p)) continue;
                float d = Vector3.Distance(p.Center, transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }
    }
}
