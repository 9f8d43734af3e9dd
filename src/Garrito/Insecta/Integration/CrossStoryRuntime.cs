/*
 * Carries residents' biographies from a third-route snapshot into the broken-promise story, then
 * runs that story as the living district's resident policy. CrossStoryBiography imports a shipped
 * snapshot into a package of beliefs, ties and strategies, each tagged with the source event ids
 * it came from, and trims it per run. CrossStoryRuntime resets the district to T1 and advances
 * stages in Tick, which break and mend the pump. The district calls Choose to score the nine
 * actions for a resident and record a decision trace, and Reach when the resident arrives; Reach
 * acts and ends in Outcome, which stores the result and schedules the next choice. SaveJson and
 * LoadJson write and read a checksummed snapshot, and LoadJson rechecks every rule before anything
 * is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    /// <summary>
    /// enabled lets run D switch one belief off while keeping it in the package, so the package's
    /// shape stays the same across runs; provenance holds the source event ids.
    /// </summary>
    [Serializable] public sealed class BiographyBelief { public LivingBelief belief; public bool enabled; public List<string> provenance = new List<string>(); }
    /// <summary>
    /// Trust and debt are copied from the source relationship; provenance lists the
    /// RelationshipChange events that shaped it.
    /// </summary>
    [Serializable] public sealed class BiographyRelationship { public string other; public float trust, debt; public List<string> provenance = new List<string>(); }
    /// <summary>
    /// The memory is imported with its stageId cleared.
    /// </summary>
    [Serializable] public sealed class BiographyStrategy { public CharacterStrategyMemory memory; public List<string> provenance = new List<string>(); }
    /// <summary>
    /// Found by agentId through CrossStoryBiographyPackage.Agent; profileId and profileVersion come
    /// from the source snapshot's character.
    /// </summary>
    [Serializable] public sealed class BiographyAgent
    {
        public string agentId, profileId;
        public int profileVersion;
        public List<BiographyBelief> beliefs = new List<BiographyBelief>();
        public List<BiographyRelationship> relationships = new List<BiographyRelationship>();
        public List<BiographyStrategy> history = new List<BiographyStrategy>();
    }
    // What a resident brings from the v16 story: beliefs, ties and strategies, each with the source events it came from.
    [Serializable] public sealed class CrossStoryBiographyPackage
    {
        /// <summary>
        /// Both versions default from the runtime constants, so a saved package whose versions
        /// differ no longer matches a fresh import in TryLoadBoundary.
        /// </summary>
        public int version = CrossStoryRuntime.Version, sourceVersion = ThirdRouteRuntime.Version;
        /// <summary>
        /// sourceSnapshotHash is taken over the exact source text, so any change to the shipped
        /// asset changes the package.
        /// </summary>
        public string sourceStory = "insecta.third-route", sourceRun, sourceSnapshotHash;
        public List<BiographyAgent> agents = new List<BiographyAgent>();
        /// <summary>
        /// Returns null when no agent has this id.
        /// </summary>
        public BiographyAgent Agent(string agentId) => agents.Find(a => a.agentId == agentId);
    }
    /// <summary>
    /// One term of a candidate's biography score: the package field it read, the raw value, the
    /// amount added to the score, and the provenance ids; LoadJson requires at least one id and
    /// every id drawn from the biography's provenance.
    /// </summary>
    [Serializable] public sealed class BiographyScoreInput { public string fieldPath; public float value, contribution; public List<string> sourceEvents = new List<string>(); }
    /// <summary>
    /// score is the rounded sum of the eight terms from basis to biography; LoadJson recomputes
    /// that sum and rejects a difference above 1e-4.
    /// </summary>
    [Serializable] public sealed class BrokenPromiseCandidateTrace
    {
        public string action, family;
        public float score, basis, prior, friction, physical, currentHistory, appraisal, noise, biography;
        public List<BiographyScoreInput> biographyInputs = new List<BiographyScoreInput>();
        public List<string> currentSources = new List<string>();
    }
    /// <summary>
    /// Copies of the resident's beliefs on the Observed topics at the moment of choosing.
    /// </summary>
    [Serializable] public sealed class BrokenPromiseObservedState { public List<LivingBelief> beliefs = new List<LivingBelief>(); }
    /// <summary>
    /// The before values are filled in Choose and the after values in Outcome; outcomeEvent stays
    /// empty until Outcome runs.
    /// </summary>
    [Serializable] public sealed class BrokenPromiseDecisionTrace
    {
        public string eventId, agentId, stageId, framing, chosenFamily, chosenAction, profileId, outcomeEvent = "", currentObservationsJson;
        /// <summary>
        /// The district's random state before this choice's nine noise rolls.
        /// </summary>
        public uint rngBefore;
        public float time, waterBefore, waterAfter, refugeBefore, refugeAfter, injuryBefore, injuryAfter, deliveredBefore, deliveredAfter, limitBefore, limitAfter;
        public List<BrokenPromiseCandidateTrace> candidates = new List<BrokenPromiseCandidateTrace>();
    }
    /// <summary>
    /// One directed tie as a fresh district starts it, used as the T1 baseline.
    /// </summary>
    [Serializable] public sealed class BaselineEdge { public string agent, other; public float trust, debt; }
    /// <summary>
    /// stageId mirrors CrossStoryState.stageId, and pressure is true for stages 2 to 7; LoadJson
    /// checks both.
    /// </summary>
    [Serializable] public sealed class CrossStoryContext
    {
        public string stageId = "BP0";
        public bool pressure;
        public CrossStoryBiographyPackage biography;
        public List<CharacterAgentState> characters = new List<CharacterAgentState>();
        public List<BaselineEdge> relationshipBaseline = new List<BaselineEdge>();
        public List<BrokenPromiseDecisionTrace> decisions = new List<BrokenPromiseDecisionTrace>();
    }
    /// <summary>
    /// variant holds the run letter given to Restart; status is "complete" only at stage 9.
    /// </summary>
    [Serializable] public sealed class CrossStoryState
    {
        public string variant = "", stageId = "BP0", status = "running";
        public List<ScenarioEvent> events = new List<ScenarioEvent>();
    }
    /// <summary>
    /// checksum is computed by SnapshotChecksum over the rest of the snapshot.
    /// </summary>
    [Serializable] public sealed class CrossStorySnapshot
    {
        public int version = CrossStoryRuntime.Version;
        public string livingJson, checksum = "";
        public CrossStoryContext context;
        public CrossStoryState runtime;
    }

    // The biography boundary between the stories: a package is built from a shipped v16 snapshot
    // (Resources/CrossStory/<run>) and is only ever taken back exactly as that snapshot gives it.
    public static class CrossStoryBiography
    {
        /// <summary>
        /// Only beliefs on these four topics are carried into the package.
        /// </summary>
        static readonly string[] Topics = { "route-hazard", "map-evidence", "interface", "authority" };
        // A brings the profiled v16 run's biography, B the run without profiles; C and D bring A's with one part left out.
        public static string SourceRun(string run) => run == "B" ? "third-route-B" : "third-route-A";
        /// <summary>
        /// The JSON form that TryLoadBoundary reads back.
        /// </summary>
        public static string SaveBoundary(CrossStoryBiographyPackage package) => JsonUtility.ToJson(package);

        // Null when the source asset is missing or not a v16 snapshot.
        public static CrossStoryBiographyPackage Import(string sourceRun, string sourceText = null)
        {
            // The asset is loaded only when no text is passed, and a missing asset leaves the text
            // null.
            sourceText ??= Resources.Load<TextAsset>("CrossStory/" + sourceRun)?.text;
            ThirdRouteSnapshot v16; LivingState source;
            // A parse error at either level makes the whole import return null.
            try { v16 = JsonUtility.FromJson<ThirdRouteSnapshot>(sourceText); source = JsonUtility.FromJson<LivingState>(v16.livingJson); } catch (Exception) { return null; }
            // Rejects snapshots of another version and snapshots without characters.
            if (v16 == null || v16.version != ThirdRouteRuntime.Version || source == null || v16.context?.characters == null) return null;
            var package = new CrossStoryBiographyPackage { sourceRun = sourceRun, sourceSnapshotHash = ScenarioRuntime.Hash(sourceText) };
            foreach (var a in source.agents)
            {
                // A living agent with no matching character aborts the whole import, so no partial
                // package is returned.
                var character = v16.context.characters.Find(c => c.agentId == a.id); if (character == null) return null;
                var agent = new BiographyAgent { agentId = a.id, profileId = character.profileId, profileVersion = character.profileVersion };
                // Each belief goes through a JSON round trip, so the package holds its own copy
                // and not the source's object.
                foreach (var b in a.beliefs.Where(b => Topics.Contains(b.topic))) agent.beliefs.Add(new BiographyBelief { belief = JsonUtility.FromJson<LivingBelief>(JsonUtility.ToJson(b)), enabled = true, provenance = new List<string> { b.sourceEvent } });
                foreach (var r in a.relationships)
                {
                    // Matches events by this agent whose detail starts with the other's id and a
                    // space; the space stops an id from matching a longer id that begins with it.
                    var changes = source.events.Where(e => e.actor == a.id && e.action == "RelationshipChange" && e.detail.StartsWith(r.other + " ")).Select(e => e.id).ToList();
                    // A tie with no matching event takes the id of the source's first event, so
                    // every tie carries provenance.
                    agent.relationships.Add(new BiographyRelationship { other = r.other, trust = r.trust, debt = r.debt, provenance = changes.Count > 0 ? changes : new List<string> { source.events[0].id } });
                }
                foreach (var h in character.history)
                {
                    // The copied memory's stageId is cleared, so imported strategies carry no
                    // stage of this story.
                    var memory = JsonUtility.FromJson<CharacterStrategyMemory>(JsonUtility.ToJson(h)); memory.stageId = "";
                    agent.history.Add(new BiographyStrategy { memory = memory, provenance = new List<string> { h.eventId } });
                }
                package.agents.Add(agent);
            }
            return package;
        }

        // What a run leaves out: C brings no strategies, D not Silex's reading of the map.
        public static CrossStoryBiographyPackage For(string run)
        {
            // Null when the import fails, and then no trimming is done.
            var package = Import(SourceRun(run)); if (package == null) return null;
            if (run == "C") foreach (var a in package.agents) a.history.Clear();
            // The belief is disabled rather than removed, so KnowsWayRound and Biography skip it
            // while the package keeps its shape.
            if (run == "D") package.Agent("silex").beliefs.Find(b => b.belief.topic == "map-evidence").enabled = false;
            return package;
        }

        /// <summary>
        /// Accepts the JSON only when it serializes exactly like a fresh For(run), so any edited
        /// value, re-enabled belief or wrong run letter is refused and package stays null.
        /// </summary>
        public static bool TryLoadBoundary(string json, string run, out CrossStoryBiographyPackage package)
        {
            package = null; var read = LivingDistrict.Read<CrossStoryBiographyPackage>(json);
            var expected = For(run);
            if (read == null || expected == null || JsonUtility.ToJson(read) != JsonUtility.ToJson(expected)) return false;
            package = read; return true;
        }
    }

    // The v17 story of a broken promise: the pump crew's promise of water to the refuge fails when the
    // service line breaks; residents witness it, form and pass on accounts, carry, confront, refuse,
    // renegotiate, shelter or repair, until the line is mended. Each choice weighs what the resident sees
    // now, what failed for it in this story, and the biography it brings from the third route.
    public sealed class CrossStoryRuntime : IResidentPolicy
    {
        /// <summary>
        /// Stamped into snapshots and packages; LoadJson refuses any other version.
        /// </summary>
        public const int Version = 17;
        /// <summary>
        /// Seconds per stage; Outcome also uses it to place each resident's next decision just
        /// after the next stage begins.
        /// </summary>
        public const float StageLength = 16f;
        /// <summary>
        /// Each action's family and the place index handed to ThirdRouteRuntime.Place; the order
        /// must match the columns of Basis.
        /// </summary>
        static readonly (string action, string family, int place)[] Actions =
        {
            ("carry-water", "supply", 0), ("confront-mara", "defy", 0), ("renegotiate", "organize", 1), ("tell-account", "organize", 1),
            ("refuse-duty", "control", 4), ("shelter", "care", 3), ("inspect-pump", "investigate", 0), ("repair-line", "test", 0), ("wait", "wait", 4),
        };
        // Each stage's pressure on each action, in the order of Actions.
        static readonly float[][] Basis =
        {
            new[] { .2f, 0, .05f, 0, 0, .2f, .05f, 0, .3f }, new[] { .35f, 0, .1f, .05f, .05f, .3f, .1f, .05f, .2f },
            new[] { .3f, .2f, .2f, .2f, .2f, .3f, .3f, .2f, .1f }, new[] { .3f, .25f, .2f, .3f, .2f, .3f, .2f, .2f, .1f },
            new[] { .3f, .3f, .25f, .3f, .25f, .25f, .2f, .25f, .1f }, new[] { .3f, .2f, .35f, .2f, .3f, .25f, .2f, .3f, .1f },
            new[] { .3f, .15f, .4f, .1f, .3f, .25f, .15f, .4f, .1f }, new[] { .3f, .1f, .3f, .05f, .2f, .25f, .1f, .5f, .1f },
            new[] { .3f, .05f, .3f, .05f, .1f, .25f, .05f, .2f, .2f }, new[] { .2f, 0, .1f, 0, .05f, .2f, .05f, .05f, .4f },
        };
        /// <summary>
        /// Both are shared with the district: Tick and Reach change the world's pump and reservoir
        /// and the living state directly.
        /// </summary>
        readonly DistrictWorld world; readonly LivingDistrict living;
        public CrossStoryState State = new CrossStoryState();
        public CrossStoryContext Context = new CrossStoryContext();
        /// <summary>
        /// Taken in the constructor right after SetUp, before any Restart has set a biography.
        /// </summary>
        public readonly string FrozenT1;
        public string InitialSnapshotJson { get; private set; }
        /// <summary>
        /// Cached once for the process and only ever handed out as copies.
        /// </summary>
        static List<BaselineEdge> baseline;

        /// <summary>
        /// Setting living.Policy makes the district call Choose and Reach on this runtime.
        /// </summary>
        public CrossStoryRuntime(DistrictWorld world, DistrictZone zone, LivingDistrict living)
        {
            this.world = world; this.living = living;
            SetUp(); living.Policy = this;
            // One character state per catalog profile, with empty history; relationshipBaseline is
            // a fresh copy of the cached baseline.
            Context = new CrossStoryContext { characters = CharacterProfileCatalog.Load().profiles.Select(p => new CharacterAgentState { agentId = p.agentId, profileId = p.id, profileVersion = p.version, authorityLegitimacy = p.authority }).ToList(), relationshipBaseline = Baseline() };
            FrozenT1 = SaveJson();
        }

        // T1: the district at its start with the refuge served under the pump crew's promise.
        void SetUp() { world.Reset(); living.Begin(); living.State.promise = "standing"; living.State.serviceLimit = 1f; }
        /// <summary>
        /// Builds the cache from a fresh district on first use, then returns new edge objects each
        /// call so callers cannot change the cache.
        /// </summary>
        static List<BaselineEdge> Baseline()
        {
            if (baseline == null) { var d = new LivingDistrict(new DistrictWorld()); d.Begin(); baseline = d.State.agents.SelectMany(a => a.relationships.Select(r => new BaselineEdge { agent = a.id, other = r.other, trust = r.trust, debt = r.debt })).ToList(); }
            return baseline.Select(e => new BaselineEdge { agent = e.agent, other = e.other, trust = e.trust, debt = e.debt }).ToList();
        }

        /// <summary>
        /// Computes the checksum of the snapshot through ScenarioRuntime.Checksum, passing the
        /// snapshot's own checksum field by reference.
        /// </summary>
        public static string SnapshotChecksum(CrossStorySnapshot s) => ScenarioRuntime.Checksum(s, ref s.checksum);
        /// <summary>
        /// The family of an action named in Actions.
        /// </summary>
        static string Family(string action) => Actions.First(a => a.action == action).family;
        /// <summary>
        /// Choose clamps a negative result to stage 0 and LoadJson rejects it.
        /// </summary>
        static int StageOf(string id) => ThirdRouteRuntime.StageOf("BP", 9, id);

        // The same T1 for every run; only the biography it brings differs.
        public void Restart(string run)
        {
            // Every run starts from the same reset district with this runtime as policy.
            SetUp(); living.Policy = this;
            // The JSON round trip gives the new context its own lists, so clearing them below
            // leaves the old context untouched.
            var fresh = JsonUtility.FromJson<CrossStoryContext>(JsonUtility.ToJson(Context));
            // The biography is the only part that differs by run; it is null when the source
            // import fails.
            fresh.decisions.Clear(); fresh.stageId = "BP0"; fresh.pressure = false; fresh.biography = CrossStoryBiography.For(run);
            // Strategies from an earlier run must not leak into this one.
            foreach (var c in fresh.characters) { c.history.Clear(); c.lastFailure = ""; }
            Context = fresh; State = new CrossStoryState { variant = run };
            // Taken after the reset, so it holds this run's T1 with its biography.
            InitialSnapshotJson = SaveJson();
        }

        public void Tick(float dt)
        {
            // Advance moves the stage id forward from the living state's clock and logs into
            // State.events.
            var l = living.State; int stage = ThirdRouteRuntime.Advance("BP", 9, 10f, StageLength, l, ref State.stageId, State.events);
            if (stage < 0) return;
            // Only a non-negative stage from Advance changes anything below.
            Context.stageId = State.stageId; Context.pressure = stage >= 2 && stage <= 7;
            // Stage 2 parts the service line: the pump stops and the promise is broken.
            if (stage == 2) { world.PumpActive = false; l.promise = "broken"; }
            // Stage 8 mends the line only if no resident has already repaired it.
            if (stage == 8 && !world.PumpActive) { world.PumpActive = true; l.promise = "mended"; }
            if (stage == 9) State.status = "complete";
        }

        // --- the residents' side ---
        static float Round(float v) => Mathf.Round(v * 100) / 100;
        /// <summary>
        /// The belief topics copied into a decision trace as what the resident saw.
        /// </summary>
        static readonly string[] Observed = { "bp-pressure", "bp-account", "pump-running", "refuge-water" };
        /// <summary>
        /// True only for an enabled map-evidence belief with value at least .5; run D switches this
        /// off for silex.
        /// </summary>
        bool KnowsWayRound(string agent) => Context.biography.Agent(agent).beliefs.Any(b => b.enabled && b.belief.topic == "map-evidence" && b.belief.value >= .5f);

        /// <summary>
        /// Builds the biography terms for one candidate from three parts of the package: strategies
        /// of the same family, some belief topics, and one tie.
        /// </summary>
        List<BiographyScoreInput> Biography(string agent, string action, string family)
        {
            var bio = Context.biography.Agent(agent); var inputs = new List<BiographyScoreInput>();
            var strategies = bio.history.Where(h => h.memory.family == family).ToList();
            if (strategies.Count > 0)
            {
                // Net successes, e.g. three successes and one failure give 2, which adds .12 after
                // the ×.06 and the ±.3 clamp; at most four provenance ids are kept.
                float net = strategies.Count(h => h.memory.success) - strategies.Count(h => !h.memory.success);
                inputs.Add(new BiographyScoreInput { fieldPath = "history." + family, value = net, contribution = Round(Mathf.Clamp(net * .06f, -.3f, .3f)), sourceEvents = strategies.SelectMany(h => h.provenance).Take(4).ToList() });
            }
            foreach (var b in bio.beliefs.Where(b => b.enabled))
            {
                // Weights: map-evidence +.3 for carrying or inspecting, authority −.3 for
                // refusing, interface +.2 for repairing; e.g. map-evidence value .8, confidence .5
                // adds .3·.8·.5 = .12.
                float w = b.belief.topic == "map-evidence" && (action == "carry-water" || action == "inspect-pump") ? .3f : b.belief.topic == "authority" && action == "refuse-duty" ? -.3f : b.belief.topic == "interface" && action == "repair-line" ? .2f : 0;
                if (w != 0) inputs.Add(new BiographyScoreInput { fieldPath = "beliefs." + b.belief.topic + ".value", value = b.belief.value, contribution = Round(w * b.belief.value * b.belief.confidence), sourceEvents = b.provenance.ToList() });
            }
            // Shelter reads the tie to asha, every other action the tie to mara, and only
            // confront, shelter and carry use it.
            var tie = bio.relationships.Find(r => r.other == (action == "shelter" ? "asha" : "mara"));
            // Trust above .5 pushes shelter and carrying up and confronting down; trust .9 gives
            // +.16 or −.32.
            if (tie != null && (action == "confront-mara" || action == "shelter" || action == "carry-water"))
                inputs.Add(new BiographyScoreInput { fieldPath = "relationships." + tie.other + ".trust", value = tie.trust, contribution = Round((action == "confront-mara" ? -.8f : .4f) * (tie.trust - .5f)), sourceEvents = tie.provenance.ToList() });
            return inputs;
        }

        /// <summary>
        /// Scores every action for this resident, records the winner as a BPDecision event and
        /// sends the resident to its place; it always returns true.
        /// </summary>
        public bool Choose(LivingDistrict district, LivingAgent a)
        {
            var l = living.State; var me = Context.characters.First(c => c.agentId == a.id); var profile = CharacterProfileCatalog.Load().profiles.First(p => p.id == me.profileId);
            // Before the first BP stage id, stage 0 of Basis is used.
            int stage = Mathf.Max(0, StageOf(State.stageId));
            var seen = new BrokenPromiseObservedState { beliefs = a.beliefs.Where(b => Observed.Contains(b.topic)).Select(b => JsonUtility.FromJson<LivingBelief>(JsonUtility.ToJson(b))).ToList() };
            var trace = new BrokenPromiseDecisionTrace { agentId = a.id, stageId = State.stageId, framing = profile.framing, profileId = profile.id, time = l.time, rngBefore = l.rng, currentObservationsJson = JsonUtility.ToJson(seen),
                waterBefore = a.water, refugeBefore = l.refugeWater, injuryBefore = a.injury, deliveredBefore = l.delivered, limitBefore = l.serviceLimit };
            var account = a.Belief("bp-account"); var running = a.Belief("pump-running");
            // The latest memory earlier than now in list order, used below to reward switching
            // family after a failure.
            var last = me.history.LastOrDefault(h => h.time < l.time);
            var scored = new List<BrokenPromiseCandidateTrace>();
            for (int k = 0; k < Actions.Length; k++)
            {
                var (action, family, place) = Actions[k];
                var c = new BrokenPromiseCandidateTrace { action = action, family = family, basis = Basis[stage][k], prior = Round(profile.Prior(family)) };
                // Costs .05 per metre to the action's place; defy also costs .3×empathy and
                // control .2×(1−skepticism), e.g. 10 m to confront with empathy .5 gives −.65.
                c.friction = Round(-.05f * Vector3.Distance(a.position, ThirdRouteRuntime.Place(place, a)) - (family == "defy" ? .3f * a.empathy : family == "control" ? .2f * (1 - a.skepticism) : 0));
                // Carrying is −.4 when the resident believes the pump stopped and knows no way
                // round; mara cannot confront herself (−2); repairing without a repair drive is
                // −.3.
                c.physical = Round(action == "carry-water" && running.value < .5f && !KnowsWayRound(a.id) ? -.4f : action == "confront-mara" && a.id == "mara" ? -2f : action == "repair-line" && !a.drives.Contains("repair") ? -.3f : 0);
                // Each earlier failure of this same action costs min(2, 2×learning), e.g. −.6 each
                // at learning .3.
                foreach (var f in me.history.Where(h => !h.success && h.time < l.time))
                    if (f.action == action) { c.currentHistory -= Mathf.Min(2f, 2 * profile.learning); c.currentSources.Add(f.eventId); }
                // After a failure, every other family gains .45, pushing the resident to change
                // strategy.
                if (last != null && !last.success && family != last.family) { c.currentHistory += .45f; if (!c.currentSources.Contains(last.eventId)) c.currentSources.Add(last.eventId); }
                c.currentHistory = Round(c.currentHistory);
                if (account != null && (action == "confront-mara" || action == "carry-water"))
                {
                    // A held account raises confronting (.5×value×confidence) and carrying
                    // (.2×value×confidence).
                    c.appraisal = Round((action == "confront-mara" ? .5f : .2f) * account.value * account.confidence);
                    c.currentSources.Add(account.sourceEvent);
                }
                c.biographyInputs = Biography(a.id, action, family);
                c.biography = Round(c.biographyInputs.Sum(x => x.contribution));
                // One district roll per candidate in Actions order, so reordering or adding
                // actions shifts every later draw and breaks replay.
                c.noise = Round((district.Roll() - .5f) * .1f);
                c.score = Round(c.basis + c.prior + c.friction + c.physical + c.currentHistory + c.appraisal + c.noise + c.biography);
                scored.Add(c);
            }
            // OrderByDescending is stable, so on equal scores the action earlier in Actions wins.
            trace.candidates = scored.OrderByDescending(c => c.score).ToList();
            var chosen = trace.candidates[0];
            trace.chosenAction = chosen.action; trace.chosenFamily = chosen.family;
            // Causes are the sources of observed beliefs above .5, plus the resident's last event
            // or, if it has none, the district's first event.
            var causes = seen.beliefs.Where(b => b.value > .5f).Select(b => b.sourceEvent).ToList(); causes.Add(a.lastEvent != "" ? a.lastEvent : l.events[0].id);
            // The decision id becomes the task event, so the events Reach records chain back to
            // it.
            trace.eventId = a.taskEvent = district.Record(a.id, "BPDecision", chosen.action + " framed as " + trace.framing + " score " + chosen.score.ToString("0.00"), causes.ToArray());
            Context.decisions.Add(trace);
            // Step 0 selects the first case of Reach for this task.
            a.task = chosen.action; a.step = 0;
            district.Go(a, ThirdRouteRuntime.Place(Actions.First(x => x.action == chosen.action).place, a));
            return true;
        }

        /// <summary>
        /// Records the result with the decision and any acted events as causes, stores it as a
        /// strategy memory that later Choose calls score against, and finishes the trace.
        /// </summary>
        void Outcome(LivingDistrict district, LivingAgent a, bool success, float cost, string detail, params string[] acted)
        {
            var l = living.State; var me = Context.characters.First(c => c.agentId == a.id);
            // The latest trace of this resident, which is the decision that started this task.
            var trace = Context.decisions.Last(d => d.agentId == a.id);
            string id = district.Record(a.id, success ? "BPActionCompleted" : "BPActionFailed", a.task + " " + detail, new[] { trace.eventId }.Concat(acted).ToArray());
            me.history.Add(new CharacterStrategyMemory { eventId = id, action = a.task, family = Family(a.task), success = success, cost = cost, time = l.time, stageId = State.stageId });
            if (!success) me.lastFailure = id;
            trace.outcomeEvent = id; trace.waterAfter = a.water; trace.refugeAfter = l.refugeWater; trace.injuryAfter = a.injury; trace.deliveredAfter = l.delivered; trace.limitAfter = l.serviceLimit;
            int next = StageOf(State.stageId) + 1, index = l.agents.IndexOf(a);
            // Waits until 1.5 + .3×index seconds after the next stage's start at 10 + (next−1)×16,
            // at least 1 s; e.g. in BP3 at time 40 with index 2: 10+48+1.5+.6−40 = 20.1 s. Past
            // stage 9 the wait is 20 s.
            district.Done(a, next > 9 ? 20f : Mathf.Max(1f, 10f + (next - 1) * StageLength + 1.5f + .3f * index - l.time));
        }

        /// <summary>
        /// Called when a resident arrives; the case key joins task and step, e.g. "carry-water1" is
        /// the arrival at the refuge.
        /// </summary>
        public bool Reach(LivingDistrict district, LivingAgent a)
        {
            var l = living.State; string acted;
            switch (a.task + a.step)
            {
                case "carry-water0":
                    // With the pump stopped, only a resident who knows the way round can still
                    // draw water.
                    bool byHand = !world.PumpActive && KnowsWayRound(a.id);
                    // Fails, at cost .05, with no way to draw or less than one Load in the
                    // reservoir.
                    if ((!world.PumpActive && !byHand) || world.Reservoir < LivingDistrict.Load) { Outcome(district, a, false, .05f, "no water at the pump"); return true; }
                    // Water moves, never appears: the reservoir loses exactly what the resident
                    // gains.
                    world.Reservoir -= LivingDistrict.Load; a.water += LivingDistrict.Load;
                    a.taskEvent = district.Record(a.id, "ResourceTransfer", "reservoir -> " + a.id + " " + LivingDistrict.Load.ToString("0.00") + (byHand ? " from the hand tap the third route reaches" : ""), a.taskEvent);
                    // No Outcome yet: the task goes on with step 1 at the refuge.
                    a.step = 1; district.Go(a, LivingNavigation.Refuge); return true;
                case "carry-water1":
                    // The whole load moves to the refuge and is counted as delivered.
                    float carried = a.water; a.water = 0; l.refugeWater += carried; l.delivered += carried;
                    acted = district.Record(a.id, "ResourceTransfer", a.id + " -> refuge " + carried.ToString("0.00"), a.taskEvent);
                    Outcome(district, a, true, 0, "water carried to the refuge", acted);
                    return true;
                case "confront-mara0":
                    var mara = l.agents.Find(x => x.id == "mara");
                    // The confrontation needs mara in sight and within voice range.
                    if (!district.Sees(a, mara.position) || Vector3.Distance(a.position, mara.position) > LivingDistrict.Voice) { Outcome(district, a, false, .05f, "mara was not there"); return true; }
                    acted = district.Record(a.id, "BPConfront", "asked mara to answer for the broken promise", a.taskEvent);
                    district.Trust(mara, a.id, -.05f, "Confronted over the service promise", acted);
                    Outcome(district, a, true, .05f, "confronted mara", acted);
                    return true;
                case "renegotiate0":
                    acted = district.Record(a.id, "BPRenegotiate", "proposed half the promised service until the line is mended", a.taskEvent);
                    // Each renegotiation lowers the limit by .25 down to a floor of .25: 1, .75,
                    // .5, .25, .25.
                    l.serviceLimit = Mathf.Max(.25f, l.serviceLimit - .25f);
                    // Only a broken promise becomes renegotiated; a mended one keeps its status.
                    if (l.promise == "broken") l.promise = "renegotiated";
                    Outcome(district, a, true, 0, "terms now " + l.serviceLimit.ToString("0.00"), acted);
                    return true;
                case "tell-account0":
                    var account = a.Belief("bp-account"); int told = 0;
                    // Counts as success only if the account reached at least one listener.
                    if (account != null) foreach (var x in district.Fresh(a, account, true)) { district.Say(a.id, x, a.position, account.topic, account.value, account.confidence, account.source, account.sourceEvent, a.taskEvent); told++; }
                    Outcome(district, a, told > 0, .05f, told + " told the account");
                    return true;
                case "refuse-duty0":
                    acted = district.Record(a.id, "BPRefuse", "refused to take over the pump crew's promise", a.taskEvent);
                    Outcome(district, a, true, 0, "duty refused", acted);
                    return true;
                case "shelter0":
                    acted = district.Record(a.id, "BPShelter", "kept the refuge for the dry, water " + l.refugeWater.ToString("0.00"), a.taskEvent);
                    Outcome(district, a, true, 0, "refuge kept", acted);
                    return true;
                case "inspect-pump0":
                    acted = district.Record(a.id, "Observation", "Local pump " + (world.PumpActive ? "running" : "service line broken"), a.taskEvent);
                    district.Believe(a, "pump-running", world.PumpActive ? 1 : 0, .9f, a.id, acted);
                    Outcome(district, a, true, .05f, "pump seen", acted);
                    return true;
                case "repair-line0":
                    // A repair holds only from stage 5 on and while the pump is stopped.
                    bool mended = StageOf(State.stageId) >= 5 && !world.PumpActive;
                    acted = district.Record(a.id, "WorldStateChange", mended ? "service line mended, pump running" : world.PumpActive ? "pump already running" : "service line still parted, no spare yet", a.taskEvent);
                    if (mended) { world.PumpActive = true; l.promise = "mended"; district.Believe(a, "pump-running", 1, .9f, a.id, acted); }
                    Outcome(district, a, mended, .1f, mended ? "line mended" : "repair did not hold", acted);
                    return true;
                // Handles wait and any other task and step as a completed wait.
                default:
                    Outcome(district, a, true, 0, "waited");
                    return true;
            }
        }

        /// <summary>
        /// The checksum is computed after the living JSON, context and state are set.
        /// </summary>
        public string SaveJson()
        {
            var snap = new CrossStorySnapshot { livingJson = living.SaveJson(), context = Context, runtime = State };
            snap.checksum = SnapshotChecksum(snap);
            return JsonUtility.ToJson(snap);
        }

        // Whole or not at all: checksum, living state, stage and pressure, the T1 ties, the biography exactly
        // as its run imports it, characters, and every decision against its scores and scored sources.
        public bool LoadJson(string json)
        {
            // Nothing is replaced until every check below passes and the living state has loaded.
            var snap = LivingDistrict.Read<CrossStorySnapshot>(json);
            if (snap == null || snap.version != Version || snap.context == null || snap.runtime == null || snap.checksum != SnapshotChecksum(snap)) return false;
            var l = LivingDistrict.Read<LivingState>(snap.livingJson);
            var c = snap.context; var r = snap.runtime;
            if (!LivingDistrict.Valid(l) || c.characters == null || c.decisions == null || c.relationshipBaseline == null || r.events == null) return false;
            // Events by id, used to check every cause, history event and decision id against the
            // living ledger.
            var byId = l.events.ToDictionary(e => e.id); int stage = StageOf(r.stageId);
            // Stage, status and pressure must agree, and every story event's causes must exist in
            // the ledger.
            if (stage < 0 || c.stageId != r.stageId || r.status != (stage == 9 ? "complete" : "running") || c.pressure != (stage >= 2 && stage <= 7) || r.events.Any(e => e.causes == null || e.causes.Any(x => !byId.ContainsKey(x)))) return false;
            // The T1 ties must match the baseline edge for edge in order.
            if (string.Join("|", c.relationshipBaseline.Select(JsonUtility.ToJson)) != string.Join("|", Baseline().Select(JsonUtility.ToJson))) return false;
            // The biography must equal what its variant imports now.
            if (!CrossStoryBiography.TryLoadBoundary(JsonUtility.ToJson(c.biography), r.variant, out _)) return false;
            var profiles = CharacterProfileCatalog.Load().profiles;
            // One character per catalog profile.
            if (c.characters.Count != profiles.Count) return false;
            foreach (var ch in c.characters)
            {
                var p = profiles.Find(x => x.agentId == ch.agentId);
                if (p == null || ch.history == null || ch.profileId != p.id || ch.profileVersion != p.version || ch.history.Any(h => !byId.ContainsKey(h.eventId) || h.family != Family(h.action))) return false;
                // A recorded last failure must be a BPActionFailed event by that character.
                if (ch.lastFailure != "" && !(byId.TryGetValue(ch.lastFailure, out var failed) && failed.action == "BPActionFailed" && failed.actor == ch.agentId)) return false;
            }
            foreach (var d in c.decisions)
            {
                var bio = c.biography.Agent(d.agentId); if (bio == null) return false;
                // Every provenance id in this resident's biography; biography inputs may cite only
                // these.
                var sources = new HashSet<string>(bio.beliefs.SelectMany(b => b.provenance).Concat(bio.relationships.SelectMany(x => x.provenance)).Concat(bio.history.SelectMany(h => h.provenance)));
                if (d.candidates == null || !(byId.TryGetValue(d.eventId ?? "", out var made) && made.action == "BPDecision" && made.actor == d.agentId) || (d.outcomeEvent != "" && !byId.ContainsKey(d.outcomeEvent))) return false;
                // The chosen action must be known, match its family, and be among at least two
                // candidates.
                if (Actions.All(x => x.action != d.chosenAction) || d.chosenFamily != Family(d.chosenAction) || d.candidates.Count < 2 || d.candidates.All(x => x.action != d.chosenAction)) return false;
                foreach (var x in d.candidates)
                    if (x.biographyInputs == null || x.currentSources == null || x.family != Family(x.action) || Mathf.Abs(x.score - (x.basis + x.prior + x.friction + x.physical + x.currentHistory + x.appraisal + x.noise + x.biography)) > 1e-4f
                        || x.biographyInputs.Any(i => i.sourceEvents == null || i.sourceEvents.Count == 0 || i.sourceEvents.Any(s => !sources.Contains(s))) || x.currentSources.Any(s => !byId.ContainsKey(s))) return false;
            }
            // Loaded last, so a failed load leaves Context and State as they were.
            if (!living.LoadJson(snap.livingJson)) return false;
            living.Policy = this; Context = c; State = r;
            return true;
        }
    }
}
