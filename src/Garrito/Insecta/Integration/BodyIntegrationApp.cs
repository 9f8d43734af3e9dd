using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Garrito.Insecta.Integration
{
    // The PartnerDemo scene: the first district with its world, perches and living residents, and the
    // player's insect body. Keys fly it (W/S/A/D or arrows, E up, Q down, 1-3 flight modes, L lands on the
    // nearest perch, T takes off). With --integration-qa the scene runs the verifiers instead and writes
    // their reports under Application.persistentDataPath.
    public sealed class BodyIntegrationApp : MonoBehaviour
    {
        public DistrictWorld World;
        public DistrictZone Zone;
        public BodyLocomotion Controller;
        public BodySensory Sensory;
        public FlightView FlightView = new FlightView();
        public LivingDistrict Living;
        public string Output;
        public bool Verifying;
        public float SimTime;
        Camera view;
        Transform[] residents;

        void Awake()
        {
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            view = cam.GetComponent<Camera>(); view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(.78f, .72f, .55f);
            World = new DistrictWorld(); Zone = new DistrictZone(transform); World.LaneBarrier = Zone.LaneBarrier;
            var body = new GameObject("Insect body"); var model = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            model.name = "Body model"; model.transform.SetParent(body.transform, false); model.transform.localScale = new Vector3(.08f, .05f, .25f);
            Controller = new BodyLocomotion(body.transform, World, Zone); Controller.Rig.Model = model;
            Sensory = new BodySensory(Controller, World);
            Living = new LivingDistrict(World);
            BeginLivingFixture();
            residents = new Transform[Living.State.agents.Count];
            for (int i = 0; i < residents.Length; i++) { var r = new GameObject("Resident " + Living.State.agents[i].name); r.transform.SetParent(transform, false); residents[i] = r.transform; }
            PoseCamera(1);
        }

        void Start()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--integration-qa") >= 0) StartCoroutine(IntegrationQA());
        }

        // The verifiers in the order their reports depend on each other.
        public IEnumerator IntegrationQA()
        {
            Output = Path.Combine(Application.persistentDataPath, "insecta-integration-qa");
            Directory.CreateDirectory(Output);
            Debug.Log("INSECTA_QA output " + Output);
            Verifying = true; yield return BodyIndependentVerifier.Run(this);
            Verifying = true; yield return LivingVerifier.Run(this);
            yield return SpineVerifier.Run(this);
            yield return CharacterSpineVerifier.Run(this);
            yield return CrossStoryVerifier.Run(this);
            Controller.Reset("integration QA complete, back to the demo"); BeginLivingFixture();
            Verifying = false;
            Debug.Log("INSECTA_QA_DONE " + Output);
        }

        // One fixed step: the body under its input and the wind where it is, and its senses; in play the
        // world and its residents live on as well.
        public void TickSimulation(float dt, Vector3 input, bool sampleWind = true, bool gameplay = false)
        {
            if (gameplay) World.Tick(dt);
            if (sampleWind) Controller.Physiology.Wind = World.SampleWind(Controller.Body.position);
            Controller.Tick(dt, input);
            Sensory.Tick(dt, Controller.Velocity, Controller.Physiology.Mode, Controller.Physiology.ResonanceRequested);
            if (gameplay) Living.Tick(dt);
            SimTime += dt;
        }

        // The district as it starts, the same to the bit every time.
        public void BeginLivingFixture() { World.Reset(); Living.Begin(); }

        // The live world running around the body as it is, with no reset and no input.
        public IEnumerator LiveWorldSoak(int seconds)
        {
            int events = Living.State.events.Count;
            for (int i = 0; i < seconds * 50; i++) { TickSimulation(.02f, Vector3.zero, gameplay: true); if (i % 25 == 24) { PoseCamera(1); yield return null; } }
            Debug.Log("LIVE_WORLD_SOAK " + seconds + "s body=" + Controller.State + " districtEvents+" + (Living.State.events.Count - events));
        }

        // The flight camera behind and above the body; a larger distance pulls back for an overview.
        public void PoseCamera(float distance)
        {
            var at = Controller.Body.position;
            view.transform.position = at + new Vector3(0, .35f, -.9f) * distance;
            view.transform.LookAt(at);
            FlightView.Update(Controller.Velocity.magnitude);
        }

        static float Axis(KeyCode plus, KeyCode alt, KeyCode minus, KeyCode altMinus) => (Input.GetKey(plus) || Input.GetKey(alt) ? 1 : 0) - (Input.GetKey(minus) || Input.GetKey(altMinus) ? 1 : 0);

        void FixedUpdate()
        {
            if (Verifying) return;
            var input = new Vector3(Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow), Axis(KeyCode.E, KeyCode.E, KeyCode.Q, KeyCode.Q), Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow));
            TickSimulation(Time.fixedDeltaTime, input, gameplay: true);
        }

        void Update()
        {
            if (Verifying) return;
            var ph = Controller.Physiology;
            if (Input.GetKeyDown(KeyCode.Alpha1)) ph.Mode = FlightMode.DriftObserve;
            if (Input.GetKeyDown(KeyCode.Alpha2)) ph.Mode = FlightMode.Cruise;
            if (Input.GetKeyDown(KeyCode.Alpha3)) ph.Mode = FlightMode.FocusDash;
            if (Input.GetKeyDown(KeyCode.T)) Controller.RequestTakeoff();
            if (Input.GetKeyDown(KeyCode.L))
            {
                int nearest = 0;
                for (int i = 1; i < Zone.Perches.Length; i++) if (Vector3.Distance(Zone.Perches[i].Center, Controller.Body.position) < Vector3.Distance(Zone.Perches[nearest].Center, Controller.Body.position)) nearest = i;
                Controller.RequestLanding(nearest);
            }
        }

        void LateUpdate()
        {
            for (int i = 0; i < residents.Length && i < Living.State.agents.Count; i++) residents[i].position = Living.State.agents[i].position;
            if (!Verifying) PoseCamera(1);
        }

        void OnGUI()
        {
            var c = Controller; var s = Living.State;
            GUI.Label(new Rect(12, 12, 700, 22), "INSECTA · " + c.State + (c.Perch >= 0 ? " on perch " + c.Perch : "") + " · " + c.Physiology.Mode + " · reserve " + c.Physiology.Reserve.ToString("0.00") + (c.LastPerchAssessment.Reason != null ? " · last perch: " + c.LastPerchAssessment.Reason : ""));
            GUI.Label(new Rect(12, 36, 700, 22), "District " + s.time.ToString("0.0") + " s · events " + s.events.Count + " · refuge water " + s.refugeWater.ToString("0.00") + " · pump " + (World.PumpActive ? "running" : "stopped") + (Verifying ? " · verifying" : ""));
        }
    }
}
