/*
 * Simulates six residents around a pump and a refuge, recording every change as an entry in one
 * event ledger whose causes point back at earlier entries. Each Tick lets the refuge drink,
 * delivers messages that are due, and for each resident looks around once a second, steps along
 * its route, or picks a new task when idle; reaching a route's end runs the task's next step in
 * Reached. Every random choice draws on the xorshift state kept in LivingState, so the same start
 * and the same calls replay the same ledger. Valid rejects a loaded state whose water total
 * differs from the amount fixed at Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    /// <summary>
    /// A held belief: value and confidence, who it came from, and the ledger event it rests on;
    /// Options and Fresh compare sourceEvent to tell one piece of news from another.
    /// </summary>
    [Serializable] public sealed class LivingBelief { public string topic; public float value, confidence; public string source, sourceEvent; }
    [Serializable] public sealed class LivingRelationship { public string other; public float trust, debt; }
    /// <summary>
    /// One ledger entry; causes hold ids of earlier entries, which Valid requires to already exist.
    /// </summary>
    [Serializable] public sealed class LivingEvent { public string id; public float time; public string actor, action, detail; public List<string> causes = new List<string>(); }
    /// <summary>
    /// A spoken report in flight: status moves from "pending" to "received" or "failed" at its due
    /// time, and sentPosition stands in for the speaker's position when the sender is not a
    /// resident, such as the player.
    /// </summary>
    [Serializable] public sealed class LivingMessage
    {
        public string id, sender, receiver, status, topic, source, sourceEvent, sentEvent;
        public float due, value, confidence;
        public Vector3 sentPosition;
    }
    /// <summary>
    /// A need the district has noticed; Need keeps at most one open need of each kind.
    /// </summary>
    [Serializable] public sealed class LivingNeed { public string kind, createdEvent; public bool open = true; }
    /// <summary>
    /// One resident. An empty task means idle; step counts stages within a task; pass is "",
    /// "pending", "granted" or "bypass" for the pump checkpoint; nextThink and nextLook are
    /// district times gating Think and Look.
    /// </summary>
    [Serializable] public sealed class LivingAgent
    {
        public string id, name, species;
        public float empathy, skepticism, curiosity;
        public List<string> drives = new List<string>();
        public Vector3 position, home;
        public float water, injury;
        public List<LivingBelief> beliefs = new List<LivingBelief>();
        public List<LivingRelationship> relationships = new List<LivingRelationship>();
        public string task = "", taskEvent = "", lastEvent = "", pass = "";
        public int step, routeIndex;
        public float nextThink, nextLook;
        public List<Vector3> route = new List<Vector3>();
        /// <summary>
        /// Both lookups return null when nothing matches; Options relies on the three beliefs Begin
        /// seeds for every resident.
        /// </summary>
        public LivingBelief Belief(string topic) => beliefs.Find(b => b.topic == topic);
        public LivingRelationship Toward(string other) => relationships.Find(r => r.other == other);
    }
    // The whole district as one value: what a save holds and what a load must restore to the bit.
    [Serializable] public sealed class LivingState
    {
        /// <summary>
        /// Valid refuses any saved state whose version differs from the current constant.
        /// </summary>
        public int version = LivingDistrict.Version;
        public float time, initialWater, refugeWater, playerWater, consumed, drinkCarry;
        /// <summary>
        /// Xorshift state advanced by Roll; saving it lets a loaded game continue the same random
        /// sequence.
        /// </summary>
        public uint rng;
        /// <summary>
        /// The same object as the live DistrictWorld's state while running: Begin, Tick, SaveJson
        /// and LoadJson each point it back at world.S.
        /// </summary>
        public DistrictWorldState world;
        public bool routeRestricted;
        public float noticeLegitimacy, serviceLimit, delivered;
        public string playerInspection = "", routeMark = "", promise = "";
        public List<LivingAgent> agents = new List<LivingAgent>();
        public List<LivingEvent> events = new List<LivingEvent>();
        public List<LivingMessage> messages = new List<LivingMessage>();
        public List<LivingNeed> needs = new List<LivingNeed>();
    }

    // Places of the district and how a small body gets between them: straight where the line is clear
    // of layer-8 masses, else by a detour, never through.
    public static class LivingNavigation
    {
        /// <summary>
        /// Fixed places at walking height .62; Refuge and Pump sit at the district's west and east
        /// ends, and Lane is the middle of the collapsible barrier, so it is sighted from points
        /// beside it.
        /// </summary>
        public static readonly Vector3 Refuge = new Vector3(-2.15f, .62f, 1.5f), Pump = new Vector3(2.15f, .62f, 1.5f), Hub = new Vector3(0, .62f, 1.5f), Checkpoint = new Vector3(0, .62f, .6f), Lane = new Vector3(1f, .62f, 1.5f);
        /// <summary>
        /// Clearance is the extra look-ahead when probing a step; UnsafeWind is the gust magnitude
        /// that makes a body hold still.
        /// </summary>
        const float Clearance = .1f, UnsafeWind = .3f;
        public static bool SegmentClear(Vector3 a, Vector3 b)
        {
            // Segments shorter than 1e-6 count as clear, so a body already at its target is not
            // blocked by a zero-length ray.
            var d = b - a; float m = d.magnitude;
            // The mask selects only layer 8, so perch colliders and other layers never block a
            // line.
            return m < 1e-6f || !Physics.Raycast(a, d, out _, m, 1 << DistrictZone.OccluderLayer);
        }
        // A route to the goal: the goal itself, or one detour point beside (or, flying, above) the blocked line.
        public static List<Vector3> Plan(Vector3 from, Vector3 to, bool flying, DistrictWorld world)
        {
            // A clear line gives a one-point route to the goal itself.
            if (SegmentClear(from, to)) return new List<Vector3> { to };
            // Detour points are taken from the segment's midpoint, trying nearer offsets first
            // and, at each distance, +z, then -z, then up when flying; the first point with both
            // legs clear wins.
            var mid = (from + to) * .5f;
            foreach (float d in new[] { .6f, 1f, 1.5f })
                foreach (var side in flying ? new[] { Vector3.forward, Vector3.forward * -1, Vector3.up } : new[] { Vector3.forward, Vector3.forward * -1 })
                {
                    var via = mid + side * d;
                    if (SegmentClear(from, via) && SegmentClear(via, to)) return new List<Vector3> { via, to };
                }
            // An empty route means no detour of these nine (or six, walking) candidates clears,
            // which Go turns into a failed action.
            return new List<Vector3>();
        }
        // One step along the route; true once its end is reached. A blocked step or, with the reflex, an
        // unsafe gust holds the body where it is.
        public static bool Advance(ref Vector3 position, List<Vector3> route, ref int index, float speed, float dt, DistrictWorld world, bool windReflex)
        {
            // A null or finished route reports arrival, so callers may treat it as done.
            if (route == null || index >= route.Count) return true;
            // With the reflex the body waits out the gust without moving. Worked through
            // SampleWind: pump running and strong weather give at most .5 at full height, so the
            // wind passes .3 only where height exceeds .6, that is above y = 1.35; at the
            // residents' y = .62 it never passes .3.
            if (windReflex && world.SampleWind(position).magnitude > UnsafeWind) return false;
            var to = route[index] - position; float d = to.magnitude, step = speed * dt;
            // Within one step of the waypoint the body snaps onto it, but only if the line there
            // is clear; arriving at the last waypoint returns true.
            if (d <= step)
            {
                if (!SegmentClear(position, route[index])) return false;
                position = route[index]; return ++index >= route.Count;
            }
            var dir = to / d;
            // The probe reaches Clearance beyond the step so the body stops short of a mass rather
            // than stepping onto its face.
            if (!SegmentClear(position, position + dir * (step + Clearance))) return false;
            position += dir * step; return false;
        }
    }

    // How a story's runtime lets its residents choose and act: the district asks it first, inside its own
    // tick, so whatever the residents do they do themselves.
    public interface IResidentPolicy
    {
        /// <summary>
        /// Returning true means the policy has handled the resident's choice, and Think skips its
        /// own options and dice.
        /// </summary>
        bool Choose(LivingDistrict district, LivingAgent agent);
        /// <summary>
        /// Returning true means the policy has handled arrival; the checkpoint grant in Reached
        /// runs before this is asked.
        /// </summary>
        bool Reach(LivingDistrict district, LivingAgent agent);
    }

    // Six residents who look, talk, decide and act for themselves around the pump and the refuge. Every
    // change is an event in one ledger with its causes; water moves in quanta and is never made or lost.
    public sealed class LivingDistrict
    {
        /// <summary>
        /// Saved states carry this number, and LoadJson accepts only an exact match.
        /// </summary>
        public const int Version = 13;
        /// <summary>
        /// Speed is distance a second; Voice and Sight are ranges for hearing and seeing; Touch is
        /// the player's reach; Load is one fetched carry; Drink is the refuge's drinking quantum,
        /// four of the world's 1/256 quanta.
        /// </summary>
        public const float Speed = .4f, Voice = 1.3f, Sight = 1.3f, Touch = .35f, Load = .25f, Drink = 1f / 64f;
        public LivingState State;
        public IResidentPolicy Policy;
        /// <summary>
        /// Shared with whoever owns the world; the district moves water in and out of its reservoir
        /// directly.
        /// </summary>
        readonly DistrictWorld world;
        public LivingDistrict(DistrictWorld world) { this.world = world; }

        /// <summary>
        /// Null when the id is no resident, as for "world" and "player".
        /// </summary>
        public LivingAgent Agent(string id) => State.agents.Find(a => a.id == id);
        /// <summary>
        /// Sums every place water can be; Begin stores this as initialWater and Valid demands the
        /// same total within 1e-4.
        /// </summary>
        public float Account() => world.Reservoir + world.Drained + State.refugeWater + State.playerWater + State.consumed + State.agents.Sum(a => a.water);
        /// <summary>
        /// Xorshift32 with shifts 13, 17, 5, dividing by 2^32 to give a value in [0, 1); every call
        /// advances the saved state, so the number and order of calls decide later results.
        /// </summary>
        public float Roll() { var s = State; s.rng ^= s.rng << 13; s.rng ^= s.rng >> 17; s.rng ^= s.rng << 5; return s.rng / 4294967296f; }

        public string Record(string actor, string action, string detail, params string[] causes)
        {
            // Ids are one-based and padded to seven digits, so the first event is "e0000001";
            // empty and repeated causes are dropped, which lets callers pass an optional null
            // cause.
            var e = new LivingEvent { id = "e" + (State.events.Count + 1).ToString("D7"), time = State.time, actor = actor, action = action, detail = detail, causes = causes.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList() };
            State.events.Add(e);
            // Marks the resident's latest event; actors that are not residents leave no mark.
            var a = Agent(actor); if (a != null) a.lastEvent = e.id;
            return e.id;
        }

        /// <summary>
        /// The display name is the id with its first letter capitalised, so "mara" becomes "Mara".
        /// </summary>
        static LivingAgent Resident(string id, string species, float empathy, float skepticism, float curiosity, Vector3 at, Vector3 home, params string[] drives) =>
            new LivingAgent { id = id, name = char.ToUpper(id[0]) + id.Substring(1), species = species, empathy = empathy, skepticism = skepticism, curiosity = curiosity, position = at, home = home, drives = drives.ToList() };

        // The one T0 of the district: the same bytes every time.
        public void Begin()
        {
            // Clearing the policy makes T0 the same however the district was used before.
            Policy = null;
            // The world's state object is shared rather than copied, so world changes show in the
            // district's state at once.
            State = new LivingState { rng = 2463534242u, refugeWater = 1f, world = world.S };
            var s = State; float y = .62f;
            s.agents.Add(Resident("mara", "weevil", .5f, .6f, .5f, new Vector3(2f, y, 1.25f), new Vector3(2f, y, 1.25f), "maintain", "repair"));
            s.agents.Add(Resident("nemi", "ant", .8f, .3f, .3f, new Vector3(-.6f, y, 1.4f), new Vector3(-1.6f, y, 1.35f), "carry", "help"));
            s.agents.Add(Resident("vey", "hoverfly", .4f, .6f, .8f, new Vector3(.6f, y, 1.6f), new Vector3(.7f, y, 1.65f), "explore", "inform"));
            s.agents.Add(Resident("miro", "cricket", .5f, .2f, .5f, new Vector3(0, y, 1.45f), new Vector3(0, y, 1.45f), "talk", "belong"));
            s.agents.Add(Resident("silex", "beetle", .3f, .7f, .3f, new Vector3(0, y, .7f), new Vector3(0, y, .7f), "guard", "order"));
            s.agents.Add(Resident("asha", "moth", .9f, .4f, .4f, new Vector3(-2f, y, 1.6f), new Vector3(-2f, y, 1.6f), "shelter", "care"));
            Agent("miro").injury = .3f;
            // Every seeded belief rests on this first event, giving later observations a cause to
            // point at.
            string start = Record("world", "FixtureStart", "First district T0: six residents, pump running, refuge 1.00");
            for (int i = 0; i < 6; i++)
            {
                var a = s.agents[i];
                // Initial trust lies in .45 to .65, set by first letters only: mara toward nemi is
                // 109*7 + 110*13 = 2193, 2193 % 21 = 9, trust .54. Mara and miro share a first
                // letter, so others start with the same trust toward both.
                foreach (var b in s.agents) if (b != a) a.relationships.Add(new LivingRelationship { other = b.id, trust = .45f + (a.id[0] * 7 + b.id[0] * 13) % 21 / 100f });
                a.beliefs.Add(new LivingBelief { topic = "refuge-water", value = 1f, confidence = .7f, source = a.id, sourceEvent = start });
                a.beliefs.Add(new LivingBelief { topic = "pump-wear", value = .35f, confidence = .5f, source = a.id, sourceEvent = start });
                a.beliefs.Add(new LivingBelief { topic = "pump-running", value = 1f, confidence = .5f, source = a.id, sourceEvent = start });
                // Staggers first thoughts .45 s apart and first looks .15 s apart so residents do
                // not all act on the same tick.
                a.nextThink = .6f + .45f * i; a.nextLook = .15f * i;
            }
            // Miro holds the sabotage rumour as its own, so it can share it but never takes the
            // inspect option from it.
            Agent("miro").beliefs.Add(new LivingBelief { topic = "sabotage", value = .8f, confidence = .62f, source = "miro", sourceEvent = start });
            // Taken after all seeding, this is the baseline that Valid checks every loaded total
            // against.
            s.initialWater = Account();
        }

        public void Tick(float dt)
        {
            // Re-points the state at the live world object each tick, in case the world's state
            // was replaced.
            var s = State; s.world = world.S; s.time += dt;
            // Drinking stops below one quantum, so the refuge cannot go negative.
            if (s.refugeWater >= Drink)
            {
                // Drinking scales with the refuge level, capped at 1.5. Worked: at refuge 1.0,
                // carry grows .008 a second and one 1/64 quantum passes about every 1.95 s; at
                // most one quantum moves per tick.
                s.drinkCarry += .008f * Mathf.Min(1.5f, s.refugeWater) * dt;
                if (s.drinkCarry >= Drink) { s.drinkCarry -= Drink; s.refugeWater -= Drink; s.consumed += Drink; }
            }
            // Deliver records events and changes beliefs and trust but adds no messages, so the
            // list is not altered while it is walked.
            foreach (var m in s.messages) if (m.status == "pending" && m.due <= s.time) Deliver(m);
            foreach (var a in s.agents)
            {
                // One look a second per resident, whatever it is doing.
                if (s.time >= a.nextLook) { a.nextLook = s.time + 1f; Look(a); }
                // A moving resident does not think; when the route ends, the route is cleared
                // before Reached so any new Go from Reached starts fresh. An idle resident thinks
                // once its pause has run out.
                if (a.routeIndex < a.route.Count) { if (LivingNavigation.Advance(ref a.position, a.route, ref a.routeIndex, Speed, dt, world, true)) { a.route.Clear(); a.routeIndex = 0; Reached(a); } }
                else if (a.task == "" && s.time >= a.nextThink) Think(a);
            }
        }

        // --- perception ---
        public bool Sees(LivingAgent a, Vector3 at) => Vector3.Distance(a.position, at) <= Sight && LivingNavigation.SegmentClear(a.position, at);
        /// <summary>
        /// Adds the belief if missing and overwrites every field, so the new source and evidence
        /// replace the old.
        /// </summary>
        public void Believe(LivingAgent a, string topic, float value, float confidence, string source, string evidence)
        {
            // Topics are matched by exact string.
            var b = a.Belief(topic); if (b == null) a.beliefs.Add(b = new LivingBelief { topic = topic });
            b.value = value; b.confidence = confidence; b.source = source; b.sourceEvent = evidence;
        }
        void Need(LivingAgent by, string kind, string detail, string cause)
        {
            // A second need of a kind already open is ignored and leaves no event.
            if (State.needs.Any(n => n.kind == kind && n.open)) return;
            State.needs.Add(new LivingNeed { kind = kind, createdEvent = Record(by.id, "TaskNeedCreated", kind + " " + detail, cause) });
        }
        // A look at what is within sight that differs from what the resident believes.
        string Notice(LivingAgent a, string topic, float value, string detail)
        {
            // Returns null, recording nothing, when the belief is within .15 of what is seen;
            // otherwise records an observation and sets confidence .9.
            var b = a.Belief(topic);
            if (b != null && Mathf.Abs(b.value - value) < .15f) return null;
            // The cause is the current task's decision if there is one, else the evidence of the
            // old belief, else the resident's latest event.
            string seen = Record(a.id, "Observation", detail, a.taskEvent != "" ? a.taskEvent : b != null ? b.sourceEvent : a.lastEvent);
            Believe(a, topic, value, .9f, a.id, seen); return seen;
        }
        void Look(LivingAgent a)
        {
            var s = State; var w = world.S; string seen;
            if (Sees(a, LivingNavigation.Refuge) && (seen = Notice(a, "refuge-water", s.refugeWater, "Visible refuge water " + s.refugeWater.ToString("0.00"))) != null)
            {
                // Below .7 a water need opens; at or above, a fresh observation closes every water
                // need.
                if (s.refugeWater < .7f) Need(a, "water", "refuge down to " + s.refugeWater.ToString("0.00"), seen);
                else foreach (var n in s.needs.Where(n => n.kind == "water")) n.open = false;
            }
            if (Sees(a, LivingNavigation.Pump))
            {
                // A newly seen stall also means the pump is believed stopped and a repair need
                // opens.
                if (w.spindleStalled && (seen = Notice(a, "spindle", 1, "Visible stalled spindle at the pump")) != null) { Believe(a, "pump-running", 0, .9f, a.id, seen); Need(a, "repair", "stalled spindle", seen); }
                // The null-conditional comparison is false when no spindle belief exists, so only
                // a resident that believed in the stall corrects it.
                if (!w.spindleStalled && a.Belief("spindle")?.value > .5f) Notice(a, "spindle", 0, "Local pump spindle turning");
                if (w.leak) Notice(a, "leak", 1, "Arrived to find test leak at the pump");
                float running = world.PumpActive ? 1 : 0;
                var wear = a.Belief("pump-wear");
                // Relies on the seeded wear and running beliefs. Worked: wear starts .35 and grows
                // .003 a second while the pump runs, so against the seeded .35 belief the .15 gap
                // appears near t = 50, where wear .50 also passes .45 and opens a repair need.
                if (Mathf.Abs(wear.value - w.wear) >= .15f || a.Belief("pump-running").value != running)
                {
                    seen = Record(a.id, "Observation", "Local pump " + (world.PumpActive ? "running" : "stopped") + " wear " + w.wear.ToString("0.00"), a.taskEvent != "" ? a.taskEvent : wear.sourceEvent);
                    Believe(a, "pump-wear", w.wear, .9f, a.id, seen); Believe(a, "pump-running", running, .9f, a.id, seen);
                    if (w.wear >= .45f || running == 0) Need(a, "repair", "pump " + (running == 0 ? "stopped" : "spindle wear " + w.wear.ToString("0.00")), seen);
                }
            }
            // The lane centre sits inside its own barrier, so the check looks at points .2 to
            // either side.
            if (w.laneClosed && (Sees(a, LivingNavigation.Lane - Vector3.right * .2f) || Sees(a, LivingNavigation.Lane + Vector3.right * .2f))) Notice(a, "route-hazard", 1, "Saw the lane between hub and pump collapse");
            if (s.routeMark != "" && Sees(a, LivingNavigation.Hub)) Notice(a, "map-evidence", .8f, "Visible route mark at the hub");
            if (s.promise != "" && (Sees(a, LivingNavigation.Refuge) || Sees(a, LivingNavigation.Hub) || Sees(a, LivingNavigation.Pump)))
            {
                // Mara has no relationship toward herself, so the pattern match skips her.
                if (s.promise == "broken" && (seen = Notice(a, "bp-pressure", 1, "Witnessed the promised water service fail")) != null && a.Toward("mara") is LivingRelationship crew)
                {
                    // The lower the trust in mara, the higher the account belief: trust .54 gives
                    // .56.
                    Believe(a, "bp-account", Mathf.Clamp01(1.1f - crew.trust), .6f, a.id, seen);
                    if (a.drives.Contains("shelter")) Trust(a, "mara", -.1f, "Disappointment in witnessed service commitment", seen);
                }
                if (s.promise != "broken" && world.PumpActive) Notice(a, "bp-pressure", 0, "Water service back");
            }
            // A resident without a pass whose route ends within .2 of the pump is sent to the pump
            // again, so Go runs the access choice it had not faced when the route was planned.
            if (s.routeRestricted && Sees(a, LivingNavigation.Checkpoint) && Notice(a, "authority", s.noticeLegitimacy, "Local checkpoint notice: pump access restricted, legitimacy " + s.noticeLegitimacy.ToString("0.00")) != null
                && a.pass == "" && a.route.Count > 0 && Vector3.Distance(a.route[a.route.Count - 1], LivingNavigation.Pump) < .2f)
                Go(a, LivingNavigation.Pump);
        }

        // --- voice ---
        public LivingMessage Say(string sender, LivingAgent to, Vector3 from, string topic, float value, float confidence, string source, string sourceEvent, string cause)
        {
            // Message ids are one-based and padded to four digits, as "m0001".
            var m = new LivingMessage { id = "m" + (State.messages.Count + 1).ToString("D4"), sender = sender, receiver = to.id, status = "pending", topic = topic, value = value, confidence = confidence, source = source, sourceEvent = sourceEvent, sentPosition = from };
            // Delay grows with distance. Worked: at 1.2 apart the message is due .4 + .3 = .7 s
            // later.
            m.due = State.time + .4f + .25f * Vector3.Distance(from, to.position);
            // The sent event becomes the cause of the receipt, chaining speech to hearing in the
            // ledger.
            m.sentEvent = Record(sender, "MessageSent", m.id + " " + topic + " to " + to.id + " value " + value.ToString("0.00"), cause);
            State.messages.Add(m); return m;
        }
        /// <summary>
        /// Hearing needs both range and a line clear of layer-8 masses; the named id is left out.
        /// </summary>
        public IEnumerable<LivingAgent> Listeners(Vector3 from, string except) => State.agents.Where(x => x.id != except && Vector3.Distance(x.position, from) <= Voice && LivingNavigation.SegmentClear(from, x.position));
        // Everyone in earshot who has not yet heard this from the speaker (or, asked so, who does not hold it yet).
        public List<LivingAgent> Fresh(LivingAgent a, LivingBelief news, bool unknownOnly = false) => Listeners(a.position, a.id).Where(x => !State.messages.Any(m => m.sender == a.id && m.receiver == x.id && m.sourceEvent == news.sourceEvent)
            && !(unknownOnly && x.Belief(news.topic) is LivingBelief held && Mathf.Abs(held.value - news.value) < .05f)).ToList();

        void Deliver(LivingMessage m)
        {
            // Range is measured from where the sender is now, so a speaker who has moved away can
            // fail its own message; a non-resident sender is measured from where it spoke.
            var to = Agent(m.receiver); var sender = Agent(m.sender); var from = sender != null ? sender.position : m.sentPosition;
            if (to == null || Vector3.Distance(from, to.position) > Voice || !LivingNavigation.SegmentClear(from, to.position)) { m.status = "failed"; return; }
            m.status = "received";
            // Heard confidence falls with distrust and doubt. Worked: confidence .9, trust .5,
            // skepticism .6 gives .9 * .5 * .7 = .315; a non-resident sender counts as trust .8.
            float trust = sender != null ? to.Toward(sender.id).trust : .8f, heard = m.confidence * trust * (1 - .5f * to.skepticism);
            string receipt = Record(to.id, "MessageReceived", m.id + " " + m.topic + " from " + m.sender + " value " + m.value.ToString("0.00") + " heard=" + heard.ToString("0.000"), m.sentEvent);
            var held = to.Belief(m.topic);
            // A matching report only raises confidence: to the larger of held and heard plus .05,
            // capped at .95.
            if (held != null && Mathf.Abs(held.value - m.value) < .05f)
            {
                float was = held.confidence; held.confidence = Mathf.Min(.95f, Mathf.Max(held.confidence, heard) + .05f);
                Record(to.id, "BeliefRevision", m.topic + " Retained " + held.value.ToString("0.00") + ", confidence " + was.ToString("0.00") + " -> " + held.confidence.ToString("0.00") + " confirmed by " + m.sender, receipt);
                // Each resident thanks a given sender for a matching report only once, found by
                // searching its earlier relationship events.
                if (sender != null && held.source == to.id && !State.events.Any(e => e.actor == to.id && e.action == "RelationshipChange" && e.detail.StartsWith(sender.id + " Report matches"))) Trust(to, sender.id, .03f, "Report matches own observation", receipt);
                return;
            }
            // An own observation held at least as firmly as the report is kept; a gap over .3 also
            // costs the sender .05 trust.
            if (held != null && held.source == to.id && held.confidence >= heard)
            {
                Record(to.id, "BeliefResisted", "Retained " + m.topic + " " + held.value.ToString("0.00") + " over " + m.value.ToString("0.00") + " from " + m.source, receipt);
                if (sender != null && Mathf.Abs(held.value - m.value) > .3f) Trust(to, sender.id, -.05f, "Report contradicts own observation", receipt);
                return;
            }
            Record(to.id, "BeliefRevision", m.topic + " " + (held == null ? "none" : held.value.ToString("0.00")) + " -> " + m.value.ToString("0.00") + " confidence " + heard.ToString("0.00") + " from " + m.source, receipt);
            // Otherwise the report replaces the belief, taking the heard confidence and the
            // original source rather than the messenger.
            Believe(to, m.topic, m.value, heard, m.source, receipt);
            // A believed sabotage report opens an inspection need.
            if (m.topic == "sabotage" && m.value > .5f && heard > .2f) Need(to, "inspection", "pump sabotage reported by " + m.source, receipt);
        }

        public void Trust(LivingAgent a, string other, float change, string why, string cause)
        {
            // No relationship means no change and no event.
            var r = a.Toward(other); if (r == null) return;
            // Trust stays within 0 to 1; the event records the clamped result.
            float before = r.trust; r.trust = Mathf.Clamp01(r.trust + change);
            Record(a.id, "RelationshipChange", other + " " + why + " trust " + before.ToString("0.00") + " -> " + r.trust.ToString("0.00"), cause);
        }

        // --- choice ---
        struct Option { public string action, topic; public float score; public string[] evidence; }
        /// <summary>
        /// Topics a resident may pass on, and only when it observed them itself.
        /// </summary>
        static readonly string[] News = { "sabotage", "spindle", "authority" };
        float Drive(LivingAgent a, string drive, float strong, float weak) => a.drives.Contains(drive) ? strong : weak;
        /// <summary>
        /// How keen a resident is to voice a topic: sabotage suits talkers (1.1) then informers
        /// (.8); authority suits guards (1); spindle news suits informers (.8) then maintainers
        /// (.6); anyone else scores .25 or .2.
        /// </summary>
        float Voiced(LivingAgent a, string topic) => topic == "sabotage" ? Drive(a, "talk", 1.1f, Drive(a, "inform", .8f, .25f)) : topic == "authority" ? Drive(a, "guard", 1f, .2f) : Drive(a, "inform", .8f, Drive(a, "maintain", .6f, .25f));
        List<Option> Options(LivingAgent a)
        {
            // A resident with no events yet cites the first ledger entry.
            string last = a.lastEvent != "" ? a.lastEvent : State.events[0].id;
            var list = new List<Option> { new Option { action = "rest", score = .2f, evidence = new[] { last } } };
            var refuge = a.Belief("refuge-water"); var wear = a.Belief("pump-wear"); var on = a.Belief("pump-running"); var rumour = a.Belief("sabotage"); var stall = a.Belief("spindle");
            // Fetching rises with empathy, a carrying drive and a low believed refuge, and drops
            // to 35% if the pump is believed stopped. Worked for nemi at refuge belief .6: 1.2 *
            // .8 * .3 * 2.5 = .72.
            list.Add(new Option { action = "fetch", score = Drive(a, "carry", 1.2f, .35f) * a.empathy * Mathf.Max(0, .9f - refuge.value) * 2.5f * (on.value > .5f ? 1 : .35f), evidence = new[] { refuge.sourceEvent, on.sourceEvent } });
            // Servicing answers wear above .35 or a stopped pump. Worked for mara with wear belief
            // .5, running: 1.4 * .15 * 2.5 = .525.
            list.Add(new Option { action = "service", score = Drive(a, "maintain", 1.4f, .1f) * Mathf.Max((1 - on.value) * .25f, wear.value - .35f) * 2.5f, evidence = new[] { wear.sourceEvent, on.sourceEvent } });
            // The bypass lesson may be absent; Record drops the null cause.
            if (stall != null && stall.value > .5f) list.Add(new Option { action = "repair", score = Drive(a, "repair", 1.6f, .05f) * stall.confidence, evidence = new[] { stall.sourceEvent, a.Belief("bypass-needed")?.sourceEvent } });
            // Only a rumour heard from someone else can prompt an inspection.
            if (rumour != null && rumour.source != a.id)
                list.Add(new Option { action = "inspect", score = rumour.value * rumour.confidence * (.4f + a.curiosity) * 1.4f, evidence = new[] { rumour.sourceEvent } });
            foreach (var topic in News)
            {
                var news = a.Belief(topic); if (news == null || news.source != a.id || (topic == "spindle" && news.value < .5f)) continue;
                // Sharing scores zero with nobody fresh in earshot and counts at most two
                // listeners.
                list.Add(new Option { action = "share", topic = topic, score = news.confidence * Voiced(a, topic) * Mathf.Min(Fresh(a, news).Count, 2) * .5f, evidence = new[] { news.sourceEvent } });
            }
            if (a.drives.Contains("guard")) list.Add(new Option { action = "patrol", score = .22f, evidence = new[] { last } });
            return list;
        }

        void Think(LivingAgent a)
        {
            // A policy that takes the choice also skips the dice below, so the random sequence
            // then differs from the built-in path.
            if (Policy != null && Policy.Choose(this, a)) return;
            var options = Options(a);
            // Each option gets a jitter within plus or minus .04, drawn in list order.
            for (int i = 0; i < options.Count; i++) { var o = options[i]; o.score += (Roll() - .5f) * .08f; options[i] = o; }
            // The sort is stable, so on a tie the earlier option, starting with rest, wins.
            var best = options.OrderByDescending(o => o.score).First();
            a.taskEvent = Record(a.id, "Decision", best.action + (best.topic != null ? " " + best.topic : "") + " score " + best.score.ToString("0.00") + " candidates=" + string.Join(",", options.Select(o => o.action + ":" + o.score.ToString("0.00"))), best.evidence);
            // A pass from a previous restriction is dropped once the route is no longer
            // restricted.
            a.task = best.action; a.step = 0; if (!State.routeRestricted) a.pass = "";
            switch (a.task)
            {
                case "fetch": case "service": case "inspect": case "repair": Go(a, LivingNavigation.Pump); break;
                case "patrol": Go(a, LivingNavigation.Checkpoint); break;
                case "share": Share(a, best.topic); break;
                default: Go(a, a.home); break;
            }
        }

        // Heading for the pump while the checkpoint restricts it: the resident weighs the notice it has seen
        // or heard against its own doubt and either asks for access first or goes round.
        bool Access(LivingAgent a)
        {
            // Returns true only when the resident is sent to the checkpoint instead; residents
            // within 1 of the pump, with a pass, or unaware of the notice go on as planned.
            var notice = a.Belief("authority");
            if (!State.routeRestricted || a.pass != "" || notice == null || Vector3.Distance(a.position, LivingNavigation.Pump) < 1f) return false;
            // Ask grows with legitimacy and an order drive, going round with doubt in it. Worked
            // for silex at legitimacy .8: ask .8 * .65 + .3 = .82, round .24, so it asks; at
            // legitimacy .2 a resident with skepticism .6 has ask .14 against round .66 and
            // bypasses. Two rolls are drawn, ask's first.
            float ask = notice.value * (1 - .5f * a.skepticism) + Drive(a, "order", .3f, 0) + (Roll() - .5f) * .08f, round = (1 - notice.value) * .7f + .1f + (Roll() - .5f) * .08f;
            string choice = ask >= round ? "request-access" : "bypass";
            a.taskEvent = Record(a.id, "Decision", choice + " for " + a.task + " candidates=request-access:" + ask.ToString("0.00") + ",bypass:" + round.ToString("0.00"), notice.sourceEvent, a.taskEvent);
            // Bypassing just marks the pass and lets Go plan straight to the pump.
            if (choice == "bypass") { a.pass = "bypass"; return false; }
            // The pending pass is turned into a grant by Reached on arrival at the checkpoint.
            a.pass = "pending"; Go(a, LivingNavigation.Checkpoint); return true;
        }

        public void Go(LivingAgent a, Vector3 place)
        {
            // The access choice applies only to the built-in behaviour, not when a policy is set.
            if (place.Equals(LivingNavigation.Pump) && Policy == null && Access(a)) return;
            // Stops up to .12 short of the place on the side toward home; when home is the place
            // itself the offset is zero.
            var near = place + (a.home - place).normalized * Mathf.Min(.12f, Vector3.Distance(a.home, place));
            // Routes are planned as flying, so detours may go up.
            a.route = LivingNavigation.Plan(a.position, near, true, world); a.routeIndex = 0;
            // Already at the stop point, the step runs at once without a route.
            if (a.route.Count == 0) Fail(a, "no clear way");
            else if (Vector3.Distance(a.position, near) < 1e-4f) { a.route.Clear(); Reached(a); }
        }
        /// <summary>
        /// Leaves the resident idle until the pause has passed.
        /// </summary>
        public void Done(LivingAgent a, float pause) { a.task = ""; a.taskEvent = ""; a.step = 0; a.nextThink = State.time + pause; }
        /// <summary>
        /// Failures wait six seconds before the next thought.
        /// </summary>
        void Fail(LivingAgent a, string why) { Record(a.id, "ActionFailed", a.task + " " + why, a.taskEvent); Done(a, 6f); }

        void Share(LivingAgent a, string topic)
        {
            var news = a.Belief(topic);
            // Fresh is taken without the unknown-only filter, so listeners already holding the
            // value are still told unless this speaker sent them this same news.
            foreach (var x in Fresh(a, news)) Say(a.id, x, a.position, news.topic, news.value, news.confidence, a.id, news.sourceEvent, a.taskEvent);
            Done(a, 4f);
        }

        // The spindle frees only with the bypass open; forced under line pressure it opens a test leak.
        void Repair(LivingAgent a)
        {
            // Acts on the world's state directly.
            var w = world.S;
            if (!w.spindleStalled) { Done(a, 4f); return; }
            var lesson = a.Belief("bypass-needed");
            // A resident that learned the bypass is needed opens it before trying.
            if (lesson != null && !w.bypassOpen)
            {
                string closed = Record(a.id, "Observation", "Visible closed bypass at the pump", a.taskEvent, lesson.sourceEvent);
                w.bypassOpen = true; Record(a.id, "WorldStateChange", "bypass opened", closed);
            }
            string attempt;
            // Without the bypass the attempt fails, opens the leak and teaches the bypass lesson,
            // so the next repair succeeds.
            if (!w.bypassOpen)
            {
                attempt = Record(a.id, "MaintenanceAttemptFailed", "spindle jammed under line pressure; test leak opened", a.taskEvent);
                w.leak = true; Believe(a, "bypass-needed", 1, .9f, a.id, attempt);
            }
            else
            {
                attempt = Record(a.id, "MaintenanceStabilized", "spindle freed with the bypass open; leak closed, pump running", a.taskEvent, lesson != null ? lesson.sourceEvent : null);
                // Success closes the bypass again and starts the pump.
                w.spindleStalled = false; w.leak = false; w.bypassOpen = false; world.PumpActive = true;
                Believe(a, "spindle", 0, .9f, a.id, attempt); Believe(a, "pump-running", 1, .9f, a.id, attempt); Believe(a, "leak", 0, .9f, a.id, attempt);
                foreach (var n in State.needs.Where(n => n.kind == "repair")) n.open = false;
            }
            // The witness list is fixed first, as Trust and Record run inside the loop.
            foreach (var x in State.agents.Where(x => x != a && Sees(x, LivingNavigation.Pump)).ToList())
            {
                string saw = Record(x.id, "MaintenanceObserved", a.id + " at the pump: " + (w.spindleStalled ? "attempt failed" : "stabilized"), attempt);
                if (!w.spindleStalled) Trust(x, a.id, .05f, "Saw the pump stabilized", saw);
            }
            Done(a, 5f);
        }

        // Arrived where the task's step is done.
        void Reached(LivingAgent a)
        {
            var s = State;
            // A pending pass means this arrival was the checkpoint detour; guards in sight gain
            // trust, and the resident heads for the pump again with its pass granted.
            if (a.pass == "pending")
            {
                a.pass = "granted";
                a.taskEvent = Record(a.id, "AuthorityAcknowledged", "asked the checkpoint for pump access, legitimacy " + s.noticeLegitimacy.ToString("0.00"), a.taskEvent);
                foreach (var guard in s.agents.Where(g => g != a && g.drives.Contains("guard") && Sees(g, a.position)).ToList()) Trust(guard, a.id, .05f, "Respected the checkpoint", a.taskEvent);
                Go(a, LivingNavigation.Pump); return;
            }
            if (Policy != null && Policy.Reach(this, a)) return;
            // Task and step form the case label, as "fetch0" for the first stage of fetching.
            switch (a.task + a.step)
            {
                case "fetch0":
                    if (!world.PumpActive || world.Reservoir < Load)
                    {
                        // Fail runs first so lastEvent is the failure, which then serves as the
                        // evidence for the belief and the trust loss toward each maintainer.
                        Fail(a, "pump " + (world.PumpActive ? "dry" : "stopped")); Believe(a, "pump-running", world.PumpActive ? 1 : 0, .9f, a.id, a.lastEvent);
                        foreach (var keeper in s.agents.Where(k => k != a && k.drives.Contains("maintain")).ToList()) Trust(a, keeper.id, -.05f, "Pump was down when I came for water", a.lastEvent);
                        return;
                    }
                    // A load of .25 is 64 world quanta, so the water account stays exact.
                    world.Reservoir -= Load; a.water += Load;
                    a.taskEvent = Record(a.id, "ResourceTransfer", "reservoir -> " + a.id + " " + Load.ToString("0.00"), a.taskEvent);
                    a.step = 1; Go(a, LivingNavigation.Refuge); return;
                case "fetch1":
                    // The whole carried amount goes into the refuge, not only the last load.
                    float carried = a.water; a.water = 0; s.refugeWater += carried;
                    string given = Record(a.id, "ResourceTransfer", a.id + " -> refuge " + carried.ToString("0.00"), a.taskEvent);
                    foreach (var keeper in s.agents.Where(k => k != a && k.drives.Contains("shelter") && Sees(k, a.position))) Trust(keeper, a.id, .05f, "Gratitude for water delivered", given);
                    Done(a, 5f); return;
                case "repair0": Repair(a); return;
                case "service0":
                    if (world.S.spindleStalled) { Fail(a, "spindle stalled"); return; }
                    // Servicing sets wear to .1 and starts the pump whatever the wear was.
                    float before = world.S.wear; world.S.wear = .1f; world.PumpActive = true;
                    string fixedIt = Record(a.id, "WorldStateChange", "pump serviced and running, wear " + before.ToString("0.00") + " -> 0.10", a.taskEvent);
                    Believe(a, "pump-wear", .1f, .9f, a.id, fixedIt); Believe(a, "pump-running", 1, .9f, a.id, fixedIt);
                    foreach (var n in s.needs.Where(n => n.kind == "repair")) n.open = false;
                    Done(a, 6f); return;
                case "inspect0":
                    var rumour = a.Belief("sabotage");
                    string seen = Record(a.id, "Observation", "Local inspection of pump: no tampering, wear " + world.S.wear.ToString("0.00"), a.taskEvent);
                    Record(a.id, "BeliefRevision", "sabotage " + rumour.value.ToString("0.00") + " -> 0.05 by own inspection", seen);
                    // The teller is read before Believe replaces the rumour's source with the
                    // resident's own.
                    string teller = rumour.source; Believe(a, "sabotage", .05f, .9f, a.id, seen);
                    // Only a resident teller loses trust; a report from the player has no
                    // relationship to change.
                    if (Agent(teller) != null) Trust(a, teller, -.1f, "Inspection fails to support sabotage report", seen);
                    foreach (var n in s.needs.Where(n => n.kind == "inspection")) n.open = false;
                    Done(a, 4f); return;
                // The second patrol stage falls to the default case and ends with a rest.
                case "patrol0": a.step = 1; Go(a, LivingNavigation.Hub); return;
                // Unmatched stages, resting included, pause 6 to 10 s by one roll.
                default: Done(a, 6f + 4f * Roll()); return;
            }
        }

        // --- the player's hand: only where the body is ---
        public bool PlayerInteract(Vector3 hero, string action)
        {
            // Each action needs the hero within Touch of the pump or the refuge; a false return
            // leaves the state unchanged.
            var s = State; bool atPump = Vector3.Distance(hero, LivingNavigation.Pump) <= Touch, atRefuge = Vector3.Distance(hero, LivingNavigation.Refuge) <= Touch;
            switch (action)
            {
                case "inspect":
                    if (!atPump) return false;
                    // The inspection event id is kept so a later report can cite it as evidence.
                    s.playerInspection = Record("player", "PlayerIntervention", "inspect pump " + (world.PumpActive ? "running" : "stopped") + " wear " + world.S.wear.ToString("0.00") + ", no tampering");
                    return true;
                case "pickup":
                    if (!atPump || !world.PumpActive || world.Reservoir < .5f) return false;
                    world.Reservoir -= .5f; s.playerWater += .5f;
                    // The inner Record runs first, so the intervention becomes the transfer's
                    // cause.
                    Record("player", "ResourceTransfer", "reservoir -> player 0.50", Record("player", "PlayerIntervention", "pickup at pump"));
                    return true;
                case "deliver":
                    if (!atRefuge || s.playerWater <= 0) return false;
                    float carried = s.playerWater; s.playerWater = 0; s.refugeWater += carried;
                    Record("player", "ResourceTransfer", "player -> refuge " + carried.ToString("0.00"), Record("player", "PlayerIntervention", "deliver at refuge"));
                    return true;
                case "report":
                    var heard = Listeners(hero, "player").ToList();
                    // A report needs the refuge, a prior inspection and at least one listener.
                    if (!atRefuge || s.playerInspection == "" || heard.Count == 0) return false;
                    string told = Record("player", "PlayerIntervention", "report pump inspection", s.playerInspection);
                    // Each listener hears the player's finding as sabotage .05 at confidence .9
                    // with the player as source.
                    foreach (var x in heard) Say("player", x, hero, "sabotage", .05f, .9f, "player", s.playerInspection, told);
                    return true;
                case "toggle-pump":
                    if (!atPump) return false;
                    world.PumpActive = !world.PumpActive;
                    Record("player", "WorldStateChange", "pump " + (world.PumpActive ? "started" : "stopped") + " by hand", Record("player", "PlayerIntervention", "toggle pump"));
                    return true;
            }
            return false;
        }

        // --- persistence ---
        public string SaveJson() { State.world = world.S; return JsonUtility.ToJson(State); }
        // A saved value read whole, or null when the text is not one; the stories' snapshots read through it too.
        public static T Read<T>(string json) where T : class { try { return JsonUtility.FromJson<T>(json); } catch (Exception) { return null; } }

        public bool LoadJson(string json)
        {
            // Malformed text comes back null, which Valid rejects.
            var next = Read<LivingState>(json);
            if (!Valid(next)) return false;
            // The world takes its own copy of the saved world state, and the district then points
            // at that live copy so both share one object again.
            State = next; world.RestoreState(next.world); State.world = world.S;
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
        public static bool Valid(LivingState s)
        {
            // The version must match exactly and every list must be present.
            if (s == null || s.version != Version || s.world == null || s.agents == null || s.events == null || s.messages == null || s.needs == null) return false;
            // Exactly six residents with distinct ids.
            if (s.agents.Count != 6 || s.agents.Select(a => a.id).Distinct().Count() != 6) return false;
            var w = s.world; float[] amounts = { s.time, s.refugeWater, s.playerWater, s.consumed, w.reservoir, w.drained, w.wear };
            // Time, the refuge, the player's water, consumption, reservoir, drained and wear must
            // be finite and not negative.
            if (amounts.Any(v => !Finite(v) || v < 0)) return false;
            foreach (var a in s.agents)
                if (a.beliefs == null || a.relationships == null || a.route == null || a.drives == null || !Finite(a.position) || !Finite(a.water) || a.water < 0 || !Finite(a.injury) || a.injury < 0 || a.injury > 1
                    || a.beliefs.Any(b => !Finite(b.value) || !Finite(b.confidence) || b.confidence < 0 || b.confidence > 1) || a.relationships.Any(r => !Finite(r.trust) || !Finite(r.debt) || s.agents.All(x => x.id != r.other)) || a.route.Any(p => !Finite(p)))
                    return false;
            var ids = new HashSet<string>(); float last = 0;
            foreach (var e in s.events)
            {
                // Event ids must run from e0000001 without gaps, times must not fall back or pass
                // the state's time, and each cause must name an earlier event.
                if (e.causes == null || e.id != "e" + (ids.Count + 1).ToString("D7") || !Finite(e.time) || e.time < last || e.time > s.time + 1e-4f || e.causes.Any(c => !ids.Contains(c))) return false;
                ids.Add(e.id); last = e.time;
            }
            // Each message must cite a recorded sent event and carry one of the three known
            // statuses.
            if (s.messages.Any(m => !ids.Contains(m.sentEvent) || (m.status != "pending" && m.status != "received" && m.status != "failed"))) return false;
            float account = w.reservoir + w.drained + s.refugeWater + s.playerWater + s.consumed + s.agents.Sum(a => a.water);
            // The water total must match the baseline fixed at Begin within 1e-4.
            return Mathf.Abs(account - s.initialWater) < 1e-4f;
        }
    }
}
