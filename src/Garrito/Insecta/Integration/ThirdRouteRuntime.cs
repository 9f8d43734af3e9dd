/*
 * Runs a timed story over the living district and also serves as the residents' policy, choosing
 * and carrying out each resident's next task. Tick advances the stage on the clock alone: it
 * closes the lane at stage 1, stores one convergence carry at stage 5 and completes the story at
 * stage 8. Choose scores every action for a resident and sends it to the winning action's place.
 * Reach then records the act, changes the world or beliefs, and calls Outcome, which stores the
 * result in the character's history and sets when that resident chooses next. That history feeds
 * later scores, and the whole context is saved under a checksum and the profile catalog's hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    // A character's authored leanings: how it frames pressure, how fast it learns, how much it grants the
    // checkpoint, and a prior for each strategy family.
    [Serializable] public sealed class CharacterBehaviourProfile
    {
        public string id, agentId, framing;
        public int version;
        public float learning, authority, investigate, test, organize, control, defy, care, supply, wait;
        /// <summary>
        /// Any family not matched here, including "gather", falls through to the wait prior.
        /// </summary>
        public float Prior(string family) => family == "investigate" ? investigate : family == "test" ? test : family == "organize" ? organize : family == "control" ? control : family == "defy" ? defy : family == "care" ? care : family == "supply" ? supply : wait;
    }
    [Serializable] public sealed class CharacterProfileSet { public int version; public List<CharacterBehaviourProfile> profiles = new List<CharacterBehaviourProfile>(); }
    public static class CharacterProfileCatalog
    {
        public static string Text => Resources.Load<TextAsset>("Insecta/character-profiles").text;
        /// <summary>
        /// Each call parses the catalog text into new objects.
        /// </summary>
        public static CharacterProfileSet Load() => JsonUtility.FromJson<CharacterProfileSet>(Text);
    }

    /// <summary>
    /// One finished task: the ledger id of its outcome, whether it succeeded and its cost; Choose
    /// reads the two latest memories per family.
    /// </summary>
    [Serializable] public sealed class CharacterStrategyMemory { public string eventId, action, family, stageId; public bool success; public float cost, time; }
    [Serializable] public sealed class CharacterAgentState
    {
        public string agentId, lastFailure = "", profileId;
        /// <summary>
        /// A neutral character, as in variant B, gets no profile priors and is framed as neutral.
        /// </summary>
        public bool neutral;
        /// <summary>
        /// Checkpoint legitimacy in 0..1, used for the friction on defy, control and pump actions.
        /// </summary>
        public float authorityLegitimacy;
        public int profileVersion;
        public List<CharacterStrategyMemory> history = new List<CharacterStrategyMemory>();
    }
    [Serializable] public sealed class CharacterCandidate
    {
        /// <summary>
        /// historySource is the memory with the largest history part; historySources lists every
        /// memory consulted plus the Character* events among their causes.
        /// </summary>
        public string action, historySource = "";
        public List<string> historySources = new List<string>();
        /// <summary>
        /// score is the rounded sum of the eight parts after it; LoadJson rechecks that sum.
        /// </summary>
        public float score, basis, prior, friction, relationship, history, physical, commitment, noise;
    }
    [Serializable] public sealed class CharacterDecisionTrace
    {
        public string eventId, agentId, stageId, framing, chosenFamily, chosenAction;
        public float time;
        public List<string> attendedEvidence = new List<string>();
        public List<CharacterCandidate> candidates = new List<CharacterCandidate>();
    }
    [Serializable] public sealed class ThirdRouteContext
    {
        public string stageId = "TR0";
        /// <summary>
        /// interfaceCharge drops by .1 with each interface test, down to 0; the map can be read
        /// only when evidenceClarity is .5 or more.
        /// </summary>
        public float interfaceCharge = 1f, evidenceClarity = .9f;
        public List<CharacterAgentState> characters = new List<CharacterAgentState>();
        public List<CharacterDecisionTrace> decisions = new List<CharacterDecisionTrace>();
    }
    [Serializable] public sealed class ThirdRouteState
    {
        public string stageId = "TR0", status = "running";
        public List<ScenarioEvent> events = new List<ScenarioEvent>();
        public List<ScenarioConvergenceRecord> convergences = new List<ScenarioConvergenceRecord>();
    }
    [Serializable] public sealed class ThirdRouteSnapshot
    {
        public int version = ThirdRouteRuntime.Version;
        public string livingJson, checksum = "", profileHash;
        public ThirdRouteContext context;
        public ThirdRouteState runtime;
    }
    /// <summary>
    /// This carry holds a full copy of the living state, not a hash of it.
    /// </summary>
    [Serializable] public sealed class ThirdRouteCarry { public LivingState living; }

    // The v16 story of the third route: the district gathers, the lane to the pump collapses, an old map and
    // a charged interface at the pump point to a way round, it is marked and agreed, the checkpoint weighs
    // in, the refuge is strained, and the story closes. Each resident chooses by its own profile, the
    // pressure it sees and what its strategies have brought it, and every choice is traced with its scores.
    public sealed class ThirdRouteRuntime : IResidentPolicy
    {
        public const int Version = 16;
        public const float StageLength = 18f;
        public const string Convergence = "TR5-third-route-agreed";
        /// <summary>
        /// place selects a location in Place: 0 pump, 1 hub, 2 checkpoint, 3 refuge, 4 the
        /// resident's home.
        /// </summary>
        static readonly (string action, string family, int place)[] Actions =
        {
            ("inspect-map", "investigate", 0), ("test-interface", "test", 0), ("mark-route", "organize", 1), ("coordinate", "organize", 1),
            ("restrict-access", "control", 2), ("bypass-checkpoint", "defy", 2), ("shelter", "care", 3), ("fetch-water", "supply", 0), ("hold", "wait", 4), ("gather", "gather", 1),
        };
        // Each stage's pressure on each action, in the order of Actions.
        static readonly float[][] Basis =
        {
            new[] { .05f, .05f, 0, .1f, .05f, 0, .05f, .05f, .2f, .8f }, new[] { .3f, .25f, .1f, .3f, .3f, .05f, .3f, .3f, .1f, 0 },
            new[] { .5f, .15f, .15f, .2f, .1f, .05f, .1f, .15f, .1f, 0 }, new[] { .2f, .5f, .15f, .15f, .1f, .05f, .1f, .15f, .1f, 0 },
            new[] { .1f, .1f, .5f, .25f, .1f, .05f, .1f, .15f, .1f, 0 }, new[] { .05f, .05f, .15f, .45f, .1f, .05f, .1f, .3f, .1f, 0 },
            new[] { .05f, .05f, .05f, .1f, .5f, .4f, .1f, .2f, .1f, 0 }, new[] { .05f, .05f, .05f, .1f, .1f, .05f, .5f, .4f, .1f, 0 },
            new[] { .05f, .05f, .05f, .1f, .05f, 0, .2f, .2f, .3f, 0 },
        };
        readonly DistrictWorld world; readonly LivingDistrict living;
        public ThirdRouteState State = new ThirdRouteState();
        public ThirdRouteContext Context = new ThirdRouteContext();
        public readonly string FrozenT0;
        public string InitialSnapshotJson { get; private set; }
        static string profileHash;
        /// <summary>
        /// Computed once per process; snapshots store it, so a changed catalog refuses older
        /// snapshots on load.
        /// </summary>
        static string ProfileHash => profileHash ??= ScenarioRuntime.Hash(CharacterProfileCatalog.Text);

        public ThirdRouteRuntime(DistrictWorld world, DistrictZone zone, LivingDistrict living)
        {
            // The policy is installed before the T0 snapshot is taken; ".65" is the legitimacy
            // given to "silex".
            this.world = world; this.living = living; living.Policy = this;
            Context.characters = Cast(false, .65f);
            FrozenT0 = SaveJson();
        }
        /// <summary>
        /// One character per profile, in catalog order; agent "silex" gets the given legitimacy
        /// instead of its profile's authority value.
        /// </summary>
        static List<CharacterAgentState> Cast(bool neutral, float silex) => CharacterProfileCatalog.Load().profiles.Select(p => new CharacterAgentState { agentId = p.agentId, profileId = p.id, profileVersion = p.version, neutral = neutral, authorityLegitimacy = p.agentId == "silex" ? silex : p.authority }).ToList();

        public static string SnapshotChecksum(ThirdRouteSnapshot s) => ScenarioRuntime.Checksum(s, ref s.checksum);
        /// <summary>
        /// Belief topics that count as story evidence in Choose and in coordinate.
        /// </summary>
        static readonly string[] Story = { "route-hazard", "map-evidence", "interface", "authority" };
        static string Family(string action) => Actions.First(a => a.action == action).family;
        /// <summary>
        /// Accepts TR0 to TR8 only.
        /// </summary>
        public static int StageOf(string id) => StageOf("TR", 8, id);
        // A timed story's stage number from its id ("TR3" is 3), or -1 outside its stages 0 to last.
        internal static int StageOf(string prefix, int last, string id) => id != null && id.Length == 3 && id.StartsWith(prefix) && id[2] >= '0' && id[2] <= '0' + last ? id[2] - '0' : -1;
        // A timed story's clock, shared with the v17 story: the next stage is entered once the district's time
        // reaches first + stage * length; the clock, not an event, causes it. The stage entered, or -1.
        internal static int Advance(string prefix, int last, float first, float length, LivingState l, ref string stageId, List<ScenarioEvent> events)
        {
            int stage = StageOf(prefix, last, stageId);
            // With first 12 and length 18, TR1 starts at time 12, TR2 at 30 and TR3 at 48; one
            // call enters at most one stage, so after a large time jump the stages catch up one
            // per tick.
            if (stage >= last || l.time < first + stage * length) return -1;
            // stageId is updated through ref before the event is logged, so the event carries the
            // new id.
            stageId = prefix + ++stage;
            events.Add(new ScenarioEvent { kind = "StageEntered", stageId = stageId, time = l.time });
            return stage;
        }

        // From T0 with the variant's input: B without profiles, C with a checkpoint Silex himself doubts.
        public void Restart(string variant)
        {
            world.Reset(); living.Begin(); living.Policy = this;
            // Variant B casts neutral characters; variant C gives "silex" .15 legitimacy instead
            // of .65.
            State = new ThirdRouteState(); Context = new ThirdRouteContext { characters = Cast(variant == "B", variant == "C" ? .15f : .65f) };
            InitialSnapshotJson = SaveJson();
        }

        // The cue at the map is clearer or fainter; nothing else about the story changes.
        public bool ForkEvidence(float clarity) { if (Context.evidenceClarity == clarity) return false; Context.evidenceClarity = clarity; return true; }

        /// <summary>
        /// A JSON round trip copies the living state, so later ticks do not alter the carry.
        /// </summary>
        public ThirdRouteCarry CaptureCarry() => new ThirdRouteCarry { living = JsonUtility.FromJson<LivingState>(living.SaveJson()) };

        public void Tick(float dt)
        {
            int stage = Advance("TR", 8, 12f, StageLength, living.State, ref State.stageId, State.events);
            // Nothing below runs between stage boundaries.
            if (stage < 0) return;
            Context.stageId = State.stageId;
            if (stage == 1) world.S.laneClosed = true;
            if (stage == 5)
            {
                var carry = JsonUtility.ToJson(CaptureCarry());
                // livingJson stays empty because the carry holds the living state itself.
                State.convergences.Add(new ScenarioConvergenceRecord { id = Convergence, livingJson = "", carryJson = carry, carryHash = ScenarioRuntime.Hash(carry) });
            }
            if (stage == 8) State.status = "complete";
        }

        // --- the residents' side, inside the district's tick ---
        internal static Vector3 Place(int place, LivingAgent a) => place == 0 ? LivingNavigation.Pump : place == 1 ? LivingNavigation.Hub : place == 2 ? LivingNavigation.Checkpoint : place == 3 ? LivingNavigation.Refuge : a.home;
        /// <summary>
        /// Rounds to two decimals, so .237 becomes .24.
        /// </summary>
        static float Round(float v) => Mathf.Round(v * 100) / 100;

        public bool Choose(LivingDistrict district, LivingAgent a)
        {
            // First throws if the resident has no character, or if its profile id is not in the
            // catalog.
            var me = Context.characters.First(c => c.agentId == a.id); var profile = CharacterProfileCatalog.Load().profiles.First(p => p.id == me.profileId);
            // A stage id outside TR0..TR8 falls back to stage 0, which keeps the Basis index in
            // range.
            int stage = Mathf.Max(0, StageOf(State.stageId)); var l = living.State;
            // Each story belief above .5, written topic=value@sourceEvent; the source events later
            // become the decision's causes.
            var evidence = a.beliefs.Where(b => b.value > .5f && Story.Contains(b.topic)).Select(b => b.topic + "=" + b.value.ToString("0.##") + "@" + b.sourceEvent).ToList();
            var last = Context.decisions.LastOrDefault(d => d.agentId == a.id);
            var trace = new CharacterDecisionTrace { agentId = a.id, stageId = State.stageId, framing = me.neutral ? "neutral" : profile.framing, time = l.time, attendedEvidence = evidence };
            var scored = new List<CharacterCandidate>();
            for (int k = 0; k < Actions.Length; k++)
            {
                var (action, family, place) = Actions[k];
                var c = new CharacterCandidate { action = action };
                c.basis = Basis[stage][k];
                c.prior = me.neutral ? 0 : Round(profile.Prior(family));
                // Agent "silex" counts its own trust as a neutral .5; others is the average trust
                // over all of the resident's relationships.
                float trustSilex = a.id == "silex" ? .5f : a.Toward("silex").trust, others = a.relationships.Average(r => r.trust);
                // Costs .05 per unit of distance to the place, plus an authority term. Defy loses
                // .4×legitimacy, control loses .4×(1−legitimacy), and a pump action under
                // restriction loses .2×legitimacy. For example, a bypass 10 units away at
                // legitimacy .65 gives −.5 −.26 = −.76.
                c.friction = Round(-.05f * Vector3.Distance(a.position, Place(place, a)) - (family == "defy" ? me.authorityLegitimacy * .4f : family == "control" ? (1 - me.authorityLegitimacy) * .4f : place == 0 && l.routeRestricted ? me.authorityLegitimacy * .2f : 0));
                // Organize follows average trust, care follows trust in "asha" (except for asha
                // herself), and defy runs against trust in "silex"; each is centred on .5 and
                // halved.
                c.relationship = Round(family == "organize" ? (others - .5f) * .5f : family == "care" && a.id != "asha" ? (a.Toward("asha").trust - .5f) * .5f : family == "defy" ? -(trustSilex - .5f) * .5f : 0);
                float history = 0, strongest = 0;
                // Only the two latest memories of this family count, newest first. A success adds
                // .2×learning and a failure −.4×learning, so with learning .5 a failure plus a
                // success gives −.2+.1=−.1.
                foreach (var m in me.history.Where(h => h.family == family).Reverse().Take(2))
                {
                    float part = (m.success ? .2f : -.4f) * profile.learning;
                    history += part;
                    var outcome = l.events.Find(e => e.id == m.eventId);
                    // Adds the outcome's Character* causes, excluding decisions, once each.
                    foreach (var id in outcome.causes.Where(x => l.events.Find(e => e.id == x)?.action is string act && act.StartsWith("Character") && act != "CharacterDecision" && !c.historySources.Contains(x))) c.historySources.Add(id);
                    c.historySources.Add(m.eventId);
                    // The strict comparison keeps the newer memory when two parts have equal size.
                    if (Mathf.Abs(part) > Mathf.Abs(strongest)) { strongest = part; c.historySource = m.eventId; }
                }
                c.history = Round(history);
                // Test is blocked (−1) below .1 charge. Supply costs .3 unless the pump runs and
                // holds a load. Defy costs .5 when nothing is restricted, and control costs .3
                // when the route is already restricted. Any action away from home also loses
                // .2×injury.
                c.physical = Round(family == "test" ? (Context.interfaceCharge >= .1f ? 0 : -1) : family == "supply" ? (world.PumpActive && world.Reservoir >= LivingDistrict.Load ? 0 : -.3f) : family == "defy" ? (l.routeRestricted ? 0 : -.5f) : family == "control" ? (l.routeRestricted ? -.3f : 0) : 0) - Round(place != 4 ? a.injury * .2f : 0);
                c.commitment = last != null && last.chosenFamily == family ? .1f : 0;
                // (Roll − .5) × .1, so a roll in 0..1 gives between −.05 and +.05.
                c.noise = Round((district.Roll() - .5f) * .1f);
                c.score = Round(c.basis + c.prior + c.friction + c.relationship + c.history + c.physical + c.commitment + c.noise);
                scored.Add(c);
            }
            // The trace keeps the top three, and the first is chosen; the sort is stable, so equal
            // scores keep the order of Actions.
            trace.candidates = scored.OrderByDescending(c => c.score).Take(3).ToList();
            var chosen = trace.candidates[0];
            trace.chosenAction = chosen.action; trace.chosenFamily = Family(chosen.action);
            // Causes are the evidence source events plus the resident's last event, or the
            // ledger's first event if the resident has none.
            var causes = evidence.Select(e => e.Substring(e.IndexOf('@') + 1)).ToList(); causes.Add(a.lastEvent != "" ? a.lastEvent : l.events[0].id);
            // The decision's ledger id becomes both the trace id and the task event that the act
            // and outcome records chain from.
            trace.eventId = a.taskEvent = district.Record(a.id, "CharacterDecision", chosen.action + " framed as " + trace.framing + " score " + chosen.score.ToString("0.00"), causes.ToArray());
            Context.decisions.Add(trace);
            a.task = chosen.action; a.step = 0;
            district.Go(a, Place(Actions.First(x => x.action == chosen.action).place, a));
            return true;
        }

        /// <summary>
        /// The outcome record names both the deciding event and the act as causes, and the memory
        /// stores the outcome's id, which later history scores follow.
        /// </summary>
        void Outcome(LivingDistrict district, LivingAgent a, string acted, bool success, float cost, string detail)
        {
            var me = Context.characters.First(c => c.agentId == a.id);
            string id = district.Record(a.id, success ? "CharacterActionCompleted" : "CharacterActionFailed", a.task + " " + detail, a.taskEvent, acted);
            me.history.Add(new CharacterStrategyMemory { eventId = id, action = a.task, family = Family(a.task), success = success, cost = cost, time = living.State.time, stageId = State.stageId });
            // The wait that follows targets 12+(next−1)×18+1.5+.3×index; for example, at TR2 (so
            // next is 3) with agent index 2 at time 40, it gives 12+36+1.5+.6−40 = 10.1, and never
            // less than 1.
            if (!success) me.lastFailure = id;
            // Next choice when the next stage's pressure has been seen, or sooner after a long task.
            int next = StageOf(State.stageId) + 1, index = living.State.agents.IndexOf(a);
            // Once the story has closed there is nothing more in it to choose.
            district.Done(a, next > 8 ? 1e6f : Mathf.Max(1f, 12f + (next - 1) * StageLength + 1.5f + .3f * index - living.State.time));
        }

        /// <summary>
        /// The switch key is task plus step, so fetch-water has two legs; hold and any unknown task
        /// fall to the default case.
        /// </summary>
        public bool Reach(LivingDistrict district, LivingAgent a)
        {
            var l = living.State; string acted;
            switch (a.task + a.step)
            {
                case "inspect-map0":
                    float clarity = Context.evidenceClarity;
                    acted = district.Record(a.id, "CharacterInspectMap", "old map at the pump, clarity " + clarity.ToString("0.00"), a.taskEvent);
                    // The belief value is the clarity itself.
                    if (clarity >= .5f) { district.Believe(a, "map-evidence", clarity, .9f, a.id, acted); Outcome(district, a, acted, true, .05f, "third route read from the map"); }
                    else Outcome(district, a, acted, false, .05f, "map too faint to read");
                    return true;
                case "test-interface0":
                    // A test needs charge and a full reservoir load, and that load is flushed to
                    // the drain.
                    if (Context.interfaceCharge < .1f || world.Reservoir < LivingDistrict.Load) { Outcome(district, a, a.taskEvent, false, 0, "interface out of charge"); return true; }
                    world.Reservoir -= LivingDistrict.Load; world.Drained += LivingDistrict.Load;
                    string flushed = district.Record(a.id, "ResourceTransfer", "reservoir -> drain " + LivingDistrict.Load.ToString("0.00") + " to flush the interface", a.taskEvent);
                    acted = district.Record(a.id, "CharacterTestInterface", "relay interface tested, charge " + Context.interfaceCharge.ToString("0.0"), a.taskEvent, flushed);
                    // Charge is recomputed from the ledger's count of tests, the same formula
                    // LoadJson checks; after ten tests it stays at 0.
                    Context.interfaceCharge = Mathf.Max(0, 1f - .1f * l.events.Count(e => e.action == "CharacterTestInterface"));
                    // Only a resident already holding map evidence of .5 or more gets an answer,
                    // so a test succeeds only after a map has been read.
                    bool answered = a.Belief("map-evidence")?.value >= .5f;
                    if (answered) district.Believe(a, "interface", 1, .9f, a.id, acted);
                    Outcome(district, a, acted, answered, LivingDistrict.Load, answered ? "relay answered on the mapped channel" : "interface silent without the map's channel");
                    return true;
                case "mark-route0":
                    acted = district.Record(a.id, "CharacterMarkRoute", "marked the way round the collapse at the hub", a.taskEvent);
                    l.routeMark = acted;
                    Outcome(district, a, acted, true, .05f, "mark posted");
                    return true;
                case "coordinate0":
                    acted = district.Record(a.id, "CharacterCoordinate", "called the district together at the hub", a.taskEvent);
                    // Takes the resident's own story belief above .5 that still has fresh
                    // listeners, choosing the highest source event id in string order.
                    int told = 0; var latest = a.beliefs.Where(b => b.source == a.id && b.value > .5f && Story.Contains(b.topic) && district.Fresh(a, b, true).Count > 0).OrderByDescending(b => b.sourceEvent).FirstOrDefault();
                    if (latest != null) foreach (var x in district.Fresh(a, latest, true)) { district.Say(a.id, x, a.position, latest.topic, latest.value, latest.confidence, a.id, latest.sourceEvent, acted); told++; }
                    // Success needs at least one listener told.
                    Outcome(district, a, acted, told > 0, .05f, told + " told");
                    return true;
                case "gather0":
                    acted = district.Record(a.id, "CharacterCoordinate", "joined the gathering at the hub", a.taskEvent);
                    Outcome(district, a, acted, true, 0, "gathered");
                    return true;
                case "restrict-access0":
                    var me = Context.characters.First(c => c.agentId == a.id);
                    acted = district.Record(a.id, "CharacterRestrictAccess", "closed the checkpoint to the pump, legitimacy " + me.authorityLegitimacy.ToString("0.00"), a.taskEvent);
                    l.routeRestricted = true; l.noticeLegitimacy = me.authorityLegitimacy;
                    Outcome(district, a, acted, true, .05f, "checkpoint closed");
                    return true;
                case "bypass-checkpoint0":
                    acted = district.Record(a.id, "CharacterBypass", "went round the checkpoint", a.taskEvent);
                    // Guards who can see the resident lose .1 trust in it; ToList fixes the guard
                    // list before trust changes.
                    foreach (var guard in l.agents.Where(g => g != a && g.drives.Contains("guard") && district.Sees(g, a.position)).ToList()) district.Trust(guard, a.id, -.1f, "Went round my checkpoint", acted);
                    // A bypass counts as a success only while the route is restricted.
                    Outcome(district, a, acted, l.routeRestricted, .05f, l.routeRestricted ? "past the closed checkpoint" : "nothing was closed");
                    return true;
                case "shelter0":
                    acted = district.Record(a.id, "CharacterShelter", "kept the refuge for the dry, water " + l.refugeWater.ToString("0.00"), a.taskEvent);
                    foreach (var keeper in l.agents.Where(k => k != a && k.drives.Contains("shelter") && district.Sees(k, a.position)).ToList()) district.Trust(keeper, a.id, .05f, "Helped keep the refuge", acted);
                    Outcome(district, a, acted, true, .05f, "refuge kept");
                    return true;
                case "fetch-water0":
                    // Step 0 takes one load from a running pump, then sends the resident on to the
                    // refuge as step 1.
                    if (!world.PumpActive || world.Reservoir < LivingDistrict.Load) { Outcome(district, a, a.taskEvent, false, .05f, "pump gave nothing"); return true; }
                    world.Reservoir -= LivingDistrict.Load; a.water += LivingDistrict.Load;
                    a.taskEvent = district.Record(a.id, "ResourceTransfer", "reservoir -> " + a.id + " " + LivingDistrict.Load.ToString("0.00"), a.taskEvent);
                    a.step = 1; district.Go(a, LivingNavigation.Refuge); return true;
                case "fetch-water1":
                    // All water carried is handed to the refuge.
                    float carried = a.water; a.water = 0; l.refugeWater += carried;
                    acted = district.Record(a.id, "ResourceTransfer", a.id + " -> refuge " + carried.ToString("0.00"), a.taskEvent);
                    Outcome(district, a, acted, true, 0, "water delivered");
                    return true;
                default:
                    Outcome(district, a, a.taskEvent, true, 0, "held");
                    return true;
            }
        }

        public string SaveJson()
        {
            // The profile hash ties the snapshot to the catalog it was taken with.
            var snap = new ThirdRouteSnapshot { livingJson = living.SaveJson(), profileHash = ProfileHash, context = Context, runtime = State };
            snap.checksum = SnapshotChecksum(snap);
            return JsonUtility.ToJson(snap);
        }

        // Whole or not at all: checksum and profile catalog, living state, stage, charge, clarity, every
        // character against its profile and ledger, every decision against its own scores.
        public bool LoadJson(string json)
        {
            var snap = LivingDistrict.Read<ThirdRouteSnapshot>(json);
            // Every check returns before any field is assigned, so a refused snapshot changes
            // nothing.
            if (snap == null || snap.version != Version || snap.context == null || snap.runtime == null || snap.checksum != SnapshotChecksum(snap) || snap.profileHash != ProfileHash) return false;
            var l = LivingDistrict.Read<LivingState>(snap.livingJson);
            var c = snap.context; var r = snap.runtime;
            if (!LivingDistrict.Valid(l) || c.characters == null || c.decisions == null || r.events == null || r.convergences == null) return false;
            var byId = l.events.ToDictionary(e => e.id); int stage = StageOf(r.stageId);
            // Context and runtime must agree on the stage, and status is "complete" exactly at
            // TR8.
            if (stage < 0 || c.stageId != r.stageId || r.status != (stage == 8 ? "complete" : "running") || r.events.Any(e => e.causes == null || e.causes.Any(x => !byId.ContainsKey(x)))) return false;
            // Charge must match what the ledger's tests imply, within 1e-5; the clarity range test
            // also refuses NaN.
            if (Mathf.Abs(c.interfaceCharge - Mathf.Max(0, 1f - .1f * l.events.Count(e => e.action == "CharacterTestInterface"))) > 1e-5f || !(c.evidenceClarity >= 0 && c.evidenceClarity <= 1)) return false;
            // Exactly one convergence from TR5 on, none before it.
            if (r.convergences.Count != (stage >= 5 ? 1 : 0)) return false;
            foreach (var record in r.convergences)
            {
                var carry = LivingDistrict.Read<ThirdRouteCarry>(record.carryJson);
                if (record.id != Convergence || ScenarioRuntime.Hash(record.carryJson) != record.carryHash || carry == null || !LivingDistrict.Valid(carry.living)) return false;
            }
            var profiles = CharacterProfileCatalog.Load().profiles;
            // Exactly one character per profile, each matched by agent id to the same profile id
            // and version.
            if (c.characters.Count != profiles.Count) return false;
            foreach (var ch in c.characters)
            {
                var p = profiles.Find(x => x.agentId == ch.agentId);
                if (p == null || ch.history == null || ch.profileId != p.id || ch.profileVersion != p.version || !(ch.authorityLegitimacy >= 0 && ch.authorityLegitimacy <= 1)) return false;
                // A recorded last failure must be a CharacterActionFailed event by that same
                // character.
                if (ch.lastFailure != "" && !(byId.TryGetValue(ch.lastFailure, out var failed) && failed.action == "CharacterActionFailed" && failed.actor == ch.agentId)) return false;
                // Every memory must point at a ledger event and name its action's family; !(cost
                // >= 0) also refuses NaN.
                if (ch.history.Any(h => !byId.ContainsKey(h.eventId) || h.family != Family(h.action) || !(h.cost >= 0))) return false;
            }
            foreach (var d in c.decisions)
            {
                // Each decision must point at a CharacterDecision event made by the same agent.
                if (d.candidates == null || !(byId.TryGetValue(d.eventId ?? "", out var made) && made.action == "CharacterDecision" && made.actor == d.agentId)) return false;
                if (Actions.All(x => x.action != d.chosenAction) || d.chosenFamily != Family(d.chosenAction) || d.candidates.Count < 2 || d.candidates.All(x => x.action != d.chosenAction)) return false;
                // Each candidate's score must equal the sum of its parts within 1e-4.
                if (d.candidates.Any(x => Mathf.Abs(x.score - (x.basis + x.prior + x.friction + x.relationship + x.history + x.physical + x.commitment + x.noise)) > 1e-4f)) return false;
            }
            if (!living.LoadJson(snap.livingJson)) return false;
            // The policy is installed again after the district loads, before context and state are
            // replaced.
            living.Policy = this; Context = c; State = r;
            return true;
        }
    }
}
