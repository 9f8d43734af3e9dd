/*
 * Holds the episode catalog's data shapes and the Director's per-actor state. It also holds the
 * action request, result and event records, and Reservations. Reservations hands out numbered
 * slots per key to owners, all claims or none, and frees all of an owner's slots on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalmeTra.Episodes
{
    // The episode catalog as the Director reads it (a JSON data file; Director.Validate checks it).
    [Serializable] public sealed class EpisodeCatalog { public string worldRevision; public ActorSpec[] actors; public StationSpec[] stations; public EpisodeTemplate[] templates; }
    [Serializable] public sealed class ActorSpec { public string id; public float initialEnergy = 1; }
    [Serializable] public sealed class StationSpec { public string id; public int capacity = 1; public bool verified; public string receipt; public string[] capabilities = new string[0]; }
    /// <summary>
    /// weight multiplies the candidate score in Director.Binding. Its default of 1 leaves the score
    /// unchanged.
    /// </summary>
    [Serializable] public sealed class EpisodeTemplate { public string id; public RoleSlot[] roles; public LocationSlot[] locations; public Beat[] beats; public float maxDuration, cooldown, weight = 1; }
    [Serializable] public sealed class RoleSlot { public string id; }
    /// <summary>
    /// slots is added into the station claim, so a location with slots 2 takes two of the station's
    /// capacity.
    /// </summary>
    [Serializable] public sealed class LocationSlot { public string id; public int slots = 1; public string capability; }
    [Serializable] public sealed class Beat
    {
        public string id, role, location, action; public float timeout;
        /// <summary>
        /// These start as empty arrays rather than null.
        /// </summary>
        public string[] after = new string[0], requires = new string[0], effects = new string[0];
        public bool restoreEnergy; public float energyCost;
    }

    // What the Director keeps of an actor between episodes.
    public sealed class ActorState
    {
        public ActorSpec profile; public float energy; public string episodeId;
        public readonly Dictionary<string, float> cooldowns = new Dictionary<string, float>();
        public int successes, failures; public float nextEligible;
        /// <summary>
        /// Director.Binding checks this for template ids; each actor holding the template lowers
        /// novelty.
        /// </summary>
        public readonly Queue<string> recent = new Queue<string>();
    }
    public sealed class ActionRequest { public string token, episodeId, actorId, actionId, stationId, worldRevision; public float deadline; public int slotIndex; }
    public sealed class ActionResult
    {
        public readonly ActionStatus status; public readonly string reason;
        public ActionResult(ActionStatus status, string reason) { this.status = status; this.reason = reason; }
    }
    public sealed class EventRecord
    {
        public float time; public string kind, episode, actor, action, target, reason;
        /// <summary>
        /// The time is printed to one decimal in the invariant culture, then the non-empty fields
        /// joined by spaces: time 12, kind "start", actor "a" gives "12.0s start a".
        /// </summary>
        public override string ToString() => time.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "s " + string.Join(" ", new[] { kind, episode, actor, action, target, reason }.Where(s => !string.IsNullOrEmpty(s)));
    }

    // Named counting slots ("actor:<id>", "station:<id>") held by owners (episodes, commands); an owner
    // takes all its claims at once or none, and keeps the slot numbers it was given until released.
    public sealed class Reservations
    {
        /// <summary>
        /// Slot count per key. A key never defined is never available.
        /// </summary>
        readonly Dictionary<string, int> capacity = new Dictionary<string, int>();
        /// <summary>
        /// Owner → key → the slot indices that owner holds.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, int[]>> held = new Dictionary<string, Dictionary<string, int[]>>();
        /// <summary>
        /// Counts owners, not slots.
        /// </summary>
        public int Count => held.Count;
        /// <summary>
        /// Redefining a key replaces its count.
        /// </summary>
        public void Define(string key, int slots) { capacity[key] = slots; }
        /// <summary>
        /// Collects the slot indices held under this key across all owners.
        /// </summary>
        int[] Taken(string key) => held.Values.Where(h => h.ContainsKey(key)).SelectMany(h => h[key]).ToArray();
        /// <summary>
        /// With capacity 3 and taken [0, 2], one slot is free: amount 1 passes and amount 2 fails.
        /// </summary>
        public bool Available(string key, int amount) => capacity.TryGetValue(key, out int slots) && slots - Taken(key).Length >= amount;
        public bool TryAcquire(string ownerId, Dictionary<string, int> claims, float deadline)
        {
            // All or none: an owner that already holds slots is refused, and one short claim
            // leaves everything untaken.
            if (held.ContainsKey(ownerId) || claims.Any(c => !Available(c.Key, c.Value))) return false;
            // Gives the lowest free indices. With capacity 3 and taken [0, 2], a claim of 1 gets
            // [1].
            held[ownerId] = claims.ToDictionary(c => c.Key, c => { var taken = Taken(c.Key); return Enumerable.Range(0, capacity[c.Key]).Where(i => !taken.Contains(i)).Take(c.Value).ToArray(); });
            return true;
        }
        /// <summary>
        /// Returns an empty array when the owner or key holds nothing.
        /// </summary>
        public int[] Slots(string ownerId, string key) => held.TryGetValue(ownerId, out var h) && h.TryGetValue(key, out var s) ? s : new int[0];
        /// <summary>
        /// Frees every slot of the owner at once. An unknown owner changes nothing.
        /// </summary>
        public void Release(string ownerId) { held.Remove(ownerId); }
    }
}
