/*
 * Runs a staged scenario on top of the living district by watching the district's event ledger and
 * setting world pressure at fixed moments. Tick reads the ledger events it has not yet seen,
 * starting from the cursor State.seen. Certain actions advance the stage, but only when the
 * scenario is already at the stage that action expects; the first and last stage changes follow
 * district time instead. SaveJson seals State, Context and the district's own JSON into one
 * checksummed snapshot. LoadJson cross-checks that snapshot against its ledger before anything is
 * replaced. Hash and Checksum are also used by the third-route runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    /// <summary>
    /// A stage change logged by the runtime; LoadJson requires every id in causes to exist in the
    /// living ledger.
    /// </summary>
    [Serializable] public sealed class ScenarioEvent { public string kind, stageId; public float time; public List<string> causes = new List<string>(); }
    /// <summary>
    /// carryJson is the serialised carry and carryHash is its hash; LoadJson re-hashes both the
    /// carry and livingJson to confirm they still match.
    /// </summary>
    [Serializable] public sealed class ScenarioConvergenceRecord { public string id, livingJson, carryJson, carryHash; }
    /// <summary>
    /// One row per consumed AuthorityAcknowledged event; attention is the actor's authority belief
    /// value at that moment.
    /// </summary>
    [Serializable] public sealed class SpineAccess { public string agent, mode, eventId; public float attention; }
    [Serializable] public sealed class SpineContext
    {
        /// <summary>
        /// Restart sets legitimacy to .1 for variant C; leakedWater is copied from the world on
        /// every tick and must equal the saved world's leaked value on load.
        /// </summary>
        public float authorityLegitimacy = .85f, leakedWater;
        /// <summary>
        /// Stays empty until a failed maintenance attempt moves stage 1 to stage 2.
        /// </summary>
        public string failureEvent = "";
        public List<SpineAccess> access = new List<SpineAccess>();
    }
    [Serializable] public sealed class ScenarioState
    {
        public string stageId = ScenarioRuntime.Stages[0], status = "running";
        public float stageTime;
        /// <summary>
        /// Number of ledger events Tick has already handled; it must stay between 0 and the ledger
        /// length.
        /// </summary>
        public int seen;
        public List<ScenarioEvent> events = new List<ScenarioEvent>();
        public List<ScenarioConvergenceRecord> convergences = new List<ScenarioConvergenceRecord>();
    }
    [Serializable] public sealed class ScenarioSnapshot
    {
        public int version = ScenarioRuntime.Version;
        public string livingJson, checksum = "";
        public SpineContext context;
        public ScenarioState runtime;
    }
    // What the district carries out of a convergence: the scenario context and a fingerprint of the living state.
    [Serializable] public sealed class BehaviouralCarryState { public string convergenceId, stageId, livingHash; public float time; public SpineContext context; }

    // The v15 staged scenario over the living district: the pump's spindle stalls and the checkpoint
    // restricts access, a first repair fails and leaks, a second stabilises, water reaches the refuge again,
    // the lane reopens. The runtime only sets the world's pressure and reads what the residents do; it never
    // touches a resident.
    public sealed class ScenarioRuntime
    {
        public const int Version = 15;
        /// <summary>
        /// Stages are compared by their position in this array, so the order is the story's order.
        /// </summary>
        public static readonly string[] Stages = { "S0-calm", "S1-stall-restricted", "S2-failure-advanced", "S3-stabilized", "S4-resupplied", "S5-reopened" };
        public const string Convergence = "C1-refuge-resupplied";
        readonly DistrictWorld world; readonly LivingDistrict living;
        public ScenarioState State = new ScenarioState();
        public SpineContext Context = new SpineContext();
        public readonly string FrozenT0;
        public string InitialSnapshotJson { get; private set; }

        public ScenarioRuntime(DistrictWorld world, DistrictZone zone, LivingDistrict living)
        {
            // No resident policy is installed here, and FrozenT0 records the snapshot as it stands
            // at construction.
            this.world = world; this.living = living; living.Policy = null;
            FrozenT0 = SaveJson();
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as lowercase hex; null is hashed as if it were empty.
        /// </summary>
        public static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant(); }
        // A snapshot's seal, for every story's snapshot: the hash of its JSON with the seal itself left blank.
        public static string Checksum(object snapshot, ref string checksum) { string own = checksum; checksum = ""; string h = Hash(JsonUtility.ToJson(snapshot)); checksum = own; return h; }
        /// <summary>
        /// Passing the snapshot's own field by ref lets Checksum blank it for hashing and then
        /// restore it, so verifying a loaded snapshot leaves its seal intact.
        /// </summary>
        public static string SnapshotChecksum(ScenarioSnapshot s) => Checksum(s, ref s.checksum);

        // The district from its T0 with the variant's one input: B doubts Miro's rumour, C doubts the checkpoint.
        public void Restart(string variant)
        {
            // The world and district return to their start before the variant input is applied, so
            // each variant differs from T0 by that one input only.
            world.Reset(); living.Begin();
            if (variant == "B") living.Agent("miro").Belief("sabotage").confidence = .15f;
            State = new ScenarioState(); Context = new SpineContext { authorityLegitimacy = variant == "C" ? .1f : .85f };
            InitialSnapshotJson = SaveJson();
        }

        /// <summary>
        /// stageTime comes from the district clock; the final stage waits 25 time units measured
        /// from it.
        /// </summary>
        void Enter(int stage, string kind, params string[] causes)
        {
            State.stageId = Stages[stage]; State.stageTime = living.State.time;
            State.events.Add(new ScenarioEvent { kind = kind, stageId = State.stageId, time = living.State.time, causes = causes.ToList() });
        }
        /// <summary>
        /// Returns -1 if stageId is not one of Stages.
        /// </summary>
        int Stage => Array.IndexOf(Stages, State.stageId);

        /// <summary>
        /// Context goes through a JSON round trip, so later ticks cannot change the carry;
        /// convergenceId is the latest record's id, or empty.
        /// </summary>
        public BehaviouralCarryState CaptureCarry() => new BehaviouralCarryState { convergenceId = State.convergences.Count > 0 ? State.convergences[State.convergences.Count - 1].id : "", stageId = State.stageId, time = living.State.time, livingHash = Hash(living.SaveJson()), context = JsonUtility.FromJson<SpineContext>(JsonUtility.ToJson(Context)) };

        public void Tick(float dt)
        {
            var l = living.State;
            // The cursor also advances past events that trigger nothing, so no event is handled
            // twice.
            for (; State.seen < l.events.Count; State.seen++)
            {
                var e = l.events[State.seen];
                // Access rows are recorded at any stage; each other branch fires only at its
                // expected stage, so, for example, a stabilisation at stage 1 is ignored.
                if (e.action == "AuthorityAcknowledged") Context.access.Add(new SpineAccess { agent = e.actor, mode = "request-access", attention = living.Agent(e.actor).Belief("authority").value, eventId = e.id });
                else if (e.action == "MaintenanceAttemptFailed" && Stage == 1) { Context.failureEvent = e.id; State.status = "failed-but-advanced"; Enter(2, "StageFailureAdvanced", e.id); }
                else if (e.action == "MaintenanceStabilized" && Stage == 2) { State.status = "running"; Enter(3, "StageEntered", e.id); }
                else if (e.action == "ResourceTransfer" && e.actor != "player" && e.detail.Contains(" -> refuge ") && Stage == 3)
                {
                    // The record is added before CaptureCarry runs, so the carry's convergenceId
                    // names this record.
                    var record = new ScenarioConvergenceRecord { id = Convergence, livingJson = living.SaveJson() };
                    State.convergences.Add(record);
                    record.carryJson = JsonUtility.ToJson(CaptureCarry()); record.carryHash = Hash(record.carryJson);
                    Enter(4, "ConvergenceReached", e.id);
                }
            }
            Context.leakedWater = world.S.leaked;
            // At district time 12 the stall and restriction begin; the notice takes the context's
            // legitimacy, .85 by default or .1 in variant C.
            if (Stage == 0 && l.time >= 12f)
            {
                world.S.spindleStalled = true; world.PumpActive = false;
                l.routeRestricted = true; l.noticeLegitimacy = Context.authorityLegitimacy;
                Enter(1, "StageEntered");
            }
            else if (Stage == 4 && l.time >= State.stageTime + 25f) { l.routeRestricted = false; Enter(5, "StageEntered"); State.status = "complete"; }
        }

        public string SaveJson()
        {
            var snap = new ScenarioSnapshot { livingJson = living.SaveJson(), context = Context, runtime = State };
            // The seal is computed while the field is blank and then stored, so the written JSON
            // carries the hash of everything else.
            snap.checksum = SnapshotChecksum(snap);
            return JsonUtility.ToJson(snap);
        }

        // A snapshot is taken whole or not at all: checksum, living state, stage, causes, the failure and
        // every access row against the ledger, every convergence against its own carry.
        public bool LoadJson(string json)
        {
            var snap = LivingDistrict.Read<ScenarioSnapshot>(json);
            // Every check returns before anything is assigned, so a refused snapshot leaves the
            // running runtime and district untouched.
            if (snap == null || snap.version != Version || snap.context == null || snap.runtime == null || snap.checksum != SnapshotChecksum(snap)) return false;
            var l = LivingDistrict.Read<LivingState>(snap.livingJson); var r = snap.runtime; var c = snap.context;
            if (!LivingDistrict.Valid(l) || r.events == null || r.convergences == null || c.access == null) return false;
            var byId = l.events.ToDictionary(e => e.id);
            int stage = Array.IndexOf(Stages, r.stageId);
            // status must be one of the three values Tick writes; seen may equal the event count.
            if (stage < 0 || (r.status != "running" && r.status != "failed-but-advanced" && r.status != "complete") || r.seen < 0 || r.seen > l.events.Count) return false;
            if (r.events.Any(e => e.causes == null || e.causes.Any(x => !byId.ContainsKey(x)))) return false;
            // The negated range test also refuses NaN.
            if (!(c.authorityLegitimacy >= 0 && c.authorityLegitimacy <= 1) || c.leakedWater != l.world.leaked) return false;
            if (c.failureEvent != "" && !(byId.TryGetValue(c.failureEvent, out var failed) && failed.action == "MaintenanceAttemptFailed")) return false;
            // A failure id must be present exactly from stage 2 on: an S1 snapshot with one, or an
            // S3 snapshot without one, is refused.
            if ((c.failureEvent != "") != (stage >= 2)) return false;
            // Rebuilds the expected access rows from the seen ledger prefix, in order, as agent@id
            // pairs.
            var acknowledged = l.events.Take(r.seen).Where(e => e.action == "AuthorityAcknowledged").Select(e => e.actor + "@" + e.id).ToList();
            if (!acknowledged.SequenceEqual(c.access.Select(a => a.agent + "@" + a.eventId)) || c.access.Any(a => a.mode != "request-access")) return false;
            // Exactly one convergence from S4 on, none before it.
            if (r.convergences.Count != (stage >= 4 ? 1 : 0)) return false;
            foreach (var record in r.convergences)
            {
                var carry = LivingDistrict.Read<BehaviouralCarryState>(record.carryJson);
                if (record.id != Convergence || Hash(record.carryJson) != record.carryHash || carry == null || carry.convergenceId != record.id || carry.livingHash != Hash(record.livingJson) || !LivingDistrict.Valid(LivingDistrict.Read<LivingState>(record.livingJson))) return false;
            }
            // The district loads last, and State and Context are replaced only if it accepts.
            if (!living.LoadJson(snap.livingJson)) return false;
            State = r; Context = c;
            return true;
        }
    }
}
