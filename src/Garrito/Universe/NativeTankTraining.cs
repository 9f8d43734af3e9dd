/*
 * Runs a three-lap training race on a closed track whose centre-line points and lap length are
 * read from a JSON resource. Start validates that data, then builds the scene, road, racers,
 * bottles and UI in that order, and sets Ready only if all of it succeeded. Each frame, Update
 * turns keys or hold buttons into throttle and steering for Step. Step advances every racer's
 * distance along the track, and Frame turns a distance and lane into a world pose for models, the
 * camera and bottle pickups. HoldButton reports pointer-held state for the touch pedals, and
 * NativeTouchStickHud draws an on-screen stick from a motor's touch state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrito.Universe
{
    public sealed class NativeTankTraining : MonoBehaviour
    {
        /// <summary>
        /// Filled by JsonUtility; Position builds a new vector on each access.
        /// </summary>
        [System.Serializable] private sealed class Point { public float x, y, z; public Vector3 Position => new(x,y,z); }
        /// <summary>
        /// length is one lap in world units; Frame treats the points as evenly spaced over that
        /// length.
        /// </summary>
        [System.Serializable] private sealed class Track { public float length; public Point[] points; }
        /// <summary>
        /// s is distance along the track; it starts negative for cars behind the line and keeps
        /// growing past length across laps. lane is the sideways offset from the centre line.
        /// </summary>
        private sealed class Racer { public Transform model; public float s, lane, speed; }
        private const int Laps = 3, BottleCount = 42;
        /// <summary>
        /// Index 0 is always the player; the other five are rivals.
        /// </summary>
        private Track track; private readonly Racer[] racers = new Racer[6]; private readonly GameObject[] bottles = new GameObject[BottleCount];
        private Camera view; private UnityEngine.UI.Text hud, notice;
        private HoldButton gas, brake, left, right;
        /// <summary>
        /// Parallel to bottles and reset to false at race start and on each new lap.
        /// </summary>
        private readonly bool[] taken = new bool[BottleCount];
        /// <summary>
        /// clock only advances inside Step, so the countdown is not counted as race time.
        /// </summary>
        private float clock, countdown; private int currentLap, score; private bool started, finished;
        public bool Ready { get; private set; }
        /// <summary>
        /// Reports zero until the player model exists, which shows whether the vehicle prefab
        /// loaded.
        /// </summary>
        public int RacerCount => racers[0] != null && racers[0].model ? racers.Length : 0;
        /// <summary>
        /// Checks the last bottle because BuildBottles creates them in index order.
        /// </summary>
        public int TargetCount => bottles[BottleCount - 1] ? BottleCount : 0;
        public float TrackLength => track?.length ?? 0;
        public float PlayerProgress => racers[0]?.s ?? 0;

        /// <summary>
        /// Each early return leaves Ready false, so Update, Step and StartRace all stay inert.
        /// </summary>
        private void Start()
        {
            var asset = Resources.Load<TextAsset>("Native/tank-rush-track");
            if (!asset) { Debug.LogError("Tank Rush track data missing"); return; }
            track = JsonUtility.FromJson<Track>(asset.text);
            // Needs at least 100 points and a lap of at least 100 units before anything is built.
            if (track?.points == null || track.points.Length < 100 || track.length < 100f) { Debug.LogError("Tank Rush track data invalid"); return; }
            RenderSettings.fog = false; RenderSettings.ambientLight = new Color(.62f,.7f,.76f);
            var sun = new GameObject("Tank Rush sun").AddComponent<Light>(); sun.type = LightType.Directional; sun.color = new Color(1,.94f,.82f); sun.intensity = 1.7f; sun.transform.rotation = Quaternion.Euler(42,-24,0);
            view = new GameObject("Tank Rush chase camera").AddComponent<Camera>(); view.tag = "MainCamera"; view.fieldOfView = NativeDevice.Mobile ? 63 : 58; view.farClipPlane = 700; view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(.62f,.83f,.9f); view.gameObject.AddComponent<AudioListener>();
            BuildTrack(); BuildRacers();
            // BuildRacers leaves the slots null when the vehicle prefab is missing, and
            // MoveActors, PlaceCamera and RefreshHUD all dereference racer 0.
            if (racers[0] == null) return;
            BuildBottles(); BuildUI(); MoveActors(); PlaceCamera(true); RefreshHUD(); Ready = true;
        }

        /// <summary>
        /// Creates a new material instance on each call, copied from the PilotSurface resource or
        /// built on the URP Lit shader.
        /// </summary>
        private Material Material(Color color)
        {
            var source = Resources.Load<Material>("PilotSurface");
            var material = source ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.color = color; return material;
        }
        /// <summary>
        /// Parents without keeping world position, then sets the world position, and removes the
        /// collider so the scene props stay purely visual.
        /// </summary>
        private GameObject Block(string name, Vector3 pos, Vector3 scale, Material material, PrimitiveType kind = PrimitiveType.Cube)
        {
            var item = GameObject.CreatePrimitive(kind); item.name = name; item.transform.SetParent(transform, false); item.transform.position = pos; item.transform.localScale = scale; item.GetComponent<Renderer>().sharedMaterial = material; Destroy(item.GetComponent<Collider>()); return item;
        }
        /// <summary>
        /// Wraps the distance onto one lap and interpolates between neighbouring points. For
        /// example, with length 1000, 200 points and distance 1234, it wraps to 234, giving x =
        /// 46.8, so it lerps 0.8 of the way from point 46 to point 47.
        /// </summary>
        private (Vector3 centre,Vector3 forward,Vector3 side) Frame(float distance)
        {
            var x = Mathf.Repeat(distance, track.length) / track.length * track.points.Length;
            var i = Mathf.FloorToInt(x); var n = (i + 1) % track.points.Length;
            var centre = Vector3.Lerp(track.points[i].Position, track.points[n].Position, x - i);
            // Forward is the direction from point i-1 to point i+2, which smooths the heading
            // across the segment; it falls back to world forward when those points coincide.
            var forward = (track.points[(i + 2) % track.points.Length].Position - track.points[(i - 1 + track.points.Length) % track.points.Length].Position).normalized; if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
            // Forward rotated a quarter turn in the horizontal plane: forward (0,0,1) gives side
            // (1,0,0).
            var side = new Vector3(forward.z, 0, -forward.x).normalized;
            return (centre,forward,side);
        }
        private void BuildTrack()
        {
            var sand = Material(new Color(.69f,.58f,.42f)); var asphalt = Material(new Color(.3f,.35f,.38f)); var yellow = Material(new Color(.9f,.78f,.39f)); var sea = Material(new Color(.04f,.25f,.38f));
            Block("Distant ocean", new Vector3(0,-3,0), new Vector3(1800,.4f,1800), sea);
            Block("Coastal terrain", new Vector3(0,-1.25f,0), new Vector3(700,.3f,530), sand);
            // n+1 cross-sections; the last one at distance length lands back on point 0, so the
            // strip closes. UInt32 indices allow more than 65535 vertices.
            int n = track.points.Length; var v=new Vector3[(n+1)*2]; var uv=new Vector2[v.Length]; var tri=new int[n*6];
            // Each section has two vertices 6.5 units either side of the centre, lifted 0.05, with
            // V growing 0.12 per section.
            for(int i=0;i<=n;i++){var f=Frame(i/(float)n*track.length); v[i*2]=f.centre-f.side*6.5f+Vector3.up*.05f; v[i*2+1]=f.centre+f.side*6.5f+Vector3.up*.05f; uv[i*2]=new Vector2(0,i*.12f); uv[i*2+1]=new Vector2(1,i*.12f);
                // Two triangles per quad between section i and section i+1.
                if(i!=n){int a=i*6,k=i*2;tri[a]=k;tri[a+1]=k+2;tri[a+2]=k+1;tri[a+3]=k+1;tri[a+4]=k+2;tri[a+5]=k+3;
                    // A pair of posts every 16 segments, at 7 units, just outside the 6.5 road
                    // edge.
                    if(i%16==0)for(int s=-1;s<=1;s+=2)Block("Route marker",f.centre+f.side*s*7+Vector3.up*.48f,new Vector3(.25f,1,.25f),yellow);}}
            var mesh=new Mesh{name="Original Tank Rush spline · road", indexFormat=UnityEngine.Rendering.IndexFormat.UInt32}; mesh.vertices=v; mesh.uv=uv; mesh.triangles=tri; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var road = new GameObject("Tank Rush road", typeof(MeshFilter), typeof(MeshRenderer)); road.transform.SetParent(transform, false); road.GetComponent<MeshFilter>().sharedMesh=mesh; road.GetComponent<MeshRenderer>().sharedMaterial=asphalt;
            // Twelve alternating tiles across the start line, centred on offsets from -5.5 to 5.5.
            var start=Frame(0); for(int i=0;i<12;i++)Block("Start checker",start.centre+start.side*(-5.5f+i)+Vector3.up*.08f,new Vector3(.9f,.04f,2),i%2==0?yellow:asphalt);
        }

        private void BuildRacers()
        {
            var source = Resources.Load<GameObject>("Native/tank-rush-vehicle");
            if (!source) { Debug.LogError("Tank Rush vehicle missing"); return; }
            for (int i=0;i<racers.Length;i++)
            {
                var item = Object.Instantiate(source, transform); item.name = i == 0 ? "Player tank" : "Rival tank " + i;
                // Grid distances are -15, -10.5, -6, -1.5, 3 and 7.5, with lanes alternating ±2.3.
                // The player starts at rest; rivals run at a constant 28.8 to 36. StartRace
                // repeats these values, so the two places must stay in step.
                racers[i] = new Racer { model=item.transform, s=-15f+i*4.5f, lane=i%2==0?2.3f:-2.3f, speed=i==0?0:27+i*1.8f };
            }
        }
        private void BuildBottles()
        {
            var bottle=Material(new Color(.3f,.86f,.44f)); var cap=Material(new Color(.96f,.8f,.23f));
            for(int i=0;i<BottleCount;i++)
            {
                // Spreads the bottles between 45 and length-45. With length 1000 the step is about
                // 21.67, so the last bottle sits at about 933. Lanes go centre when i%3==0,
                // otherwise +2.4 for even i and -2.4 for odd i.
                float distance=45+i*(track.length-90)/BottleCount; var f=Frame(distance); float lane=i%3==0?0:i%2==0?2.4f:-2.4f;
                var item=new GameObject("Fresh Bar bottle "+(i+1)); item.transform.SetParent(transform,false); item.transform.position=f.centre+f.side*lane+Vector3.up*1.15f;
                // Children keep their world placement when parented to the bottle root.
                Block("Bottle body",item.transform.position,new Vector3(.7f,1.55f,.7f),bottle,PrimitiveType.Cylinder).transform.SetParent(item.transform,true);
                Block("Bottle cap",item.transform.position+Vector3.up*.9f,new Vector3(.5f,.25f,.5f),cap,PrimitiveType.Cylinder).transform.SetParent(item.transform,true);
                bottles[i]=item;
            }
        }
        private void BuildUI()
        {
            // hud and notice must exist before Ready is set, because Step and RefreshHUD write to
            // them.
            var parent = NativeUI.Content(NativeUI.Canvas(transform));
            var panel = NativeUI.Panel(parent,new Vector2(18,-18),new Vector2(460,145),new Vector2(0,1),new Color(.02f,.05f,.09f,.86f));
            NativeUI.Text(panel,"TANK RUSH · UNITY",new Vector2(17,-12),new Vector2(420,34),25);
            hud=NativeUI.Text(panel,"",new Vector2(17,-56),new Vector2(430,78),18);
            var action=NativeUI.Panel(parent,new Vector2(-18,-18),new Vector2(350,160),new Vector2(1,1),new Color(.02f,.05f,.09f,.86f));
            NativeUI.Button(action,"←  К играм",new Vector2(12,-12),new Vector2(326,42),()=>ReturnToArcade());
            NativeUI.Button(action,"Полная веб-игра ↗",new Vector2(12,-62),new Vector2(326,42),()=>Application.OpenURL("https://games.example/world?activity=tanks"));
            NativeUI.Button(action,"Начать заново",new Vector2(12,-112),new Vector2(326,40),()=>StartRace());
            var bottom=NativeUI.Panel(parent,new Vector2(18,18),new Vector2(620,88),new Vector2(0,0),new Color(.02f,.05f,.09f,.85f));
            notice=NativeUI.Text(bottom,"Тренировочный заезд: 3 круга · 6 машин · 42 бутылки. Enter — старт; WASD / стрелки — ехать.",new Vector2(14,-11),new Vector2(590,70),16);
            // On other devices the four pedal fields stay null, and Update tests them through
            // Unity's object bool conversion.
            if(NativeDevice.Mobile)
            {
                var controls=NativeUI.Panel(parent,new Vector2(-16,18),new Vector2(350,145),new Vector2(1,0),new Color(.02f,.05f,.09f,.65f));
                left=Hold(controls,"◀",new Vector2(9,-74)); right=Hold(controls,"▶",new Vector2(96,-74)); brake=Hold(controls,"Тормоз",new Vector2(183,-74)); gas=Hold(controls,"Газ",new Vector2(183,-6));
            }
        }
        /// <summary>
        /// The click action is empty; HoldButton tracks the press itself.
        /// </summary>
        private HoldButton Hold(Transform parent,string label,Vector2 position){ var button=NativeUI.Button(parent,label,position,new Vector2(78,63),()=>{}); return button.gameObject.AddComponent<HoldButton>(); }
        public void StartRace()
        {
            // A countdown of 3 seconds runs before Update starts calling Step.
            if(!Ready)return; clock=0; countdown=3; currentLap=0; score=0; started=true; finished=false;
            for(int i=0;i<racers.Length;i++){racers[i].s=-15f+i*4.5f; racers[i].lane=i%2==0?2.3f:-2.3f; racers[i].speed=i==0?0:27+i*1.8f;}
            for(int i=0;i<BottleCount;i++){taken[i]=false;bottles[i].SetActive(true);} notice.text="Приготовься: 3 · 2 · 1"; MoveActors(); PlaceCamera(true);
        }
        private void ReturnToArcade(){NativeNavigation.WorldId="arcade";NativeNavigation.Go("NativeContentWorld");}
        private void Update()
        {
            // Escape leaves without moving actors or the camera this frame.
            if(!Ready)return; if(Input.GetKeyDown(KeyCode.Escape)){ReturnToArcade();return;}
            // Enter only restarts when no race is running or it has finished. The countdown then
            // begins ticking in this same frame.
            if(!started||finished){if(Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter))StartRace();}
            if(started&&!finished){
                // CeilToInt shows 3 for 2.4 seconds left; the frame that crosses zero only shows
                // the go message.
                if(countdown>0){countdown-=Time.deltaTime;notice.text=countdown>0?$"Старт через {Mathf.CeilToInt(countdown)}…":"Поехали!";} else {
                    // Each axis is -1, 0 or 1, and opposing inputs cancel to 0.
                    float throttle=((Input.GetKey(KeyCode.W)||Input.GetKey(KeyCode.UpArrow)||(gas&&gas.Held))?1:0) - ((Input.GetKey(KeyCode.S)||Input.GetKey(KeyCode.DownArrow)||(brake&&brake.Held))?1:0);
                    float steer=((Input.GetKey(KeyCode.D)||Input.GetKey(KeyCode.RightArrow)||(right&&right.Held))?1:0)-((Input.GetKey(KeyCode.A)||Input.GetKey(KeyCode.LeftArrow)||(left&&left.Held))?1:0);
                    Step(Time.deltaTime,throttle,steer);
                }
            }
            MoveActors(); PlaceCamera(false); RefreshHUD();
        }
        /// <summary>
        /// Public so the race can be driven with an explicit time step; it does nothing before the
        /// start, after the finish, or with a non-positive dt.
        /// </summary>
        public void Step(float dt,float throttle,float steering)
        {
            // Capping dt at 0.05 limits one step to 2.4 units at top speed, well inside the
            // 3.5-unit pickup window.
            if(!Ready||!started||finished||dt<=0)return; dt=Mathf.Min(dt,.05f); clock+=dt;
            // Accelerates at 22, brakes at 30, coasts down at 8, up to a top speed of 48. Steering
            // moves 6.5 units/s within ±8. Beyond the 6.5 road edge, speed is capped at 19.
            var p=racers[0]; p.speed=Mathf.Clamp(p.speed+(throttle>0?22:throttle<0?-30:-8)*dt,0,48); p.lane=Mathf.Clamp(p.lane+steering*6.5f*dt,-8,8); if(Mathf.Abs(p.lane)>6.5f)p.speed=Mathf.Min(p.speed,19); p.s+=p.speed*dt;
            // Rivals keep a fixed speed and sway 0.9 around ±2.2 lanes.
            for(int i=1;i<racers.Length;i++){var r=racers[i];r.s+=r.speed*dt;r.lane=(i%2==0?2.2f:-2.2f)+Mathf.Sin(clock*.35f+i)*.9f;}
            // A negative start distance counts as lap 0.
            int lap=Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0,p.s)/track.length),0,Laps);
            // lap<Laps leaves the final crossing to the finish check. Bottles respawn for laps 1
            // and 2, and currentLap shifts their pickup distances.
            if(lap>currentLap&&lap<Laps){currentLap=lap;for(int i=0;i<BottleCount;i++){taken[i]=false;bottles[i].SetActive(true);}notice.text="Круг "+(lap+1)+" из "+Laps;}
            // Returning skips the pickup check on the finishing step.
            if(p.s>=track.length*Laps){finished=true;notice.text=$"Финиш! Место {Rank()} из 6 · бутылок: {score}. Enter — новый заезд";return;}
            // A coarse filter keeps bottles within 3.5 units along the track, then requires the
            // pickup point at bottle height to be within 2.5 units. For example, lane 0 misses a
            // bottle at 2.4 only by the small along-track gap.
            for(int i=0;i<BottleCount;i++)if(!taken[i]){float bs=45+i*(track.length-90)/BottleCount+currentLap*track.length;if(Mathf.Abs(p.s-bs)>3.5f)continue;var pos=bottles[i].transform.position;var f=Frame(p.s);if(Vector3.Distance(f.centre+f.side*p.lane+Vector3.up*1.15f,pos)<2.5f){taken[i]=true;bottles[i].SetActive(false);score++;}}
        }
        /// <summary>
        /// Ties with a rival count in the player's favour.
        /// </summary>
        private int Rank(){int rank=1;for(int i=1;i<racers.Length;i++)if(racers[i].s>racers[0].s)rank++;return rank;}
        /// <summary>
        /// Skips slots without a model.
        /// </summary>
        private void MoveActors(){for(int i=0;i<racers.Length;i++){var r=racers[i];if(r==null||!r.model)continue;var f=Frame(r.s);r.model.position=f.centre+f.side*r.lane+Vector3.up*.13f;r.model.rotation=Quaternion.LookRotation(f.forward,Vector3.up);}}
        /// <summary>
        /// Aims from 15 units behind and 7 above a point 2 above the tank, looking 7 ahead. The
        /// factor 1-exp(-5dt) is about 0.08 at 60 fps and is frame-rate independent.
        /// </summary>
        private void PlaceCamera(bool immediate){var f=Frame(racers[0].s);var target=racers[0].model.position+Vector3.up*2;var desired=target-f.forward*15+Vector3.up*7;view.transform.position=immediate?desired:Vector3.Lerp(view.transform.position,desired,1-Mathf.Exp(-Time.deltaTime*5));view.transform.LookAt(target+f.forward*7);}
        /// <summary>
        /// Lap is 1-based and clamped to 1..3; units per second times 3.6 is shown as km/h, so 48
        /// reads 173.
        /// </summary>
        private void RefreshHUD(){int lap=Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0,racers[0].s)/track.length)+1,1,Laps);hud.text=$"Круг {lap}/{Laps} · Место {Rank()}/6 · Бутылки {score}\nСкорость {racers[0].speed*3.6f:0} км/ч · Время {clock:0.0} с";}
    }
    /// <summary>
    /// Held is true from pointer down until pointer up or the pointer leaves, so sliding off the
    /// button releases it.
    /// </summary>
    public sealed class HoldButton : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public bool Held { get; private set; }
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData _){Held=true;}
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData _){Held=false;}
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData _){Held=false;}
    }
    public sealed class NativeTouchStickHud : MonoBehaviour
    {
        /// <summary>
        /// Motor must be assigned from outside; without it OnGUI draws nothing.
        /// </summary>
        public VisitorMotor Motor; private Texture2D ring; private Texture2D disk; private GUIStyle label;
        private void Awake(){ring=Circle(true);disk=Circle(false);}
        /// <summary>
        /// Alpha is 1 inside and fades over the outer 1/32 of the radius. The outline variant also
        /// ramps up from 0.955, leaving a thin band: at ratio 0.98 the alpha is 0.64 × 0.8 ≈ 0.51,
        /// and at 0.5 it is 0.
        /// </summary>
        private static Texture2D Circle(bool outline)
        {
            const int size=128;var circle=new Texture2D(size,size,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp};
            for(var y=0;y<size;y++)for(var x=0;x<size;x++)
            {
                var ratio=Vector2.Distance(new(x,y),new(63.5f,63.5f))/63f;
                var alpha=Mathf.Clamp01((1-ratio)*32);
                if(outline)alpha*=Mathf.Clamp01((ratio-.955f)*32);
                circle.SetPixel(x,y,new(1,1,1,alpha));
            }
            circle.Apply();return circle;
        }
        private void OnGUI()
        {
            // Draws only while a move finger is tracked and input is not blocked.
            if(!Motor||Motor.MoveFinger<0||Motor.InputBlocked)return;
            // Saved GUI state is restored at the end so other OnGUI drawing is unaffected.
            var priorMatrix=GUI.matrix;var priorColor=GUI.color;var priorDepth=GUI.depth;
            GUI.matrix=Matrix4x4.identity;GUI.depth=-20;
            // At 1080 px height the ring radius is 140.4 and the knob 37.8.
            var radius=Screen.height*.13f;var knob=Screen.height*.035f;
            // Flips the y-up screen origin and stick into GUI's y-down space; a stick length of 1
            // puts the knob on the ring.
            var origin=new Vector2(Motor.StickOrigin.x,Screen.height-Motor.StickOrigin.y);
            var position=origin+new Vector2(Motor.Stick.x,-Motor.Stick.y)*radius;
            var accent=Motor.TouchSprinting?new Color(.65f,1,.76f):Color.white;
            GUI.color=new(.02f,.07f,.1f,.2f);GUI.DrawTexture(new(origin.x-radius,origin.y-radius,radius*2,radius*2),disk);
            GUI.color=new(accent.r,accent.g,accent.b,.7f);GUI.DrawTexture(new(origin.x-radius,origin.y-radius,radius*2,radius*2),ring);
            GUI.color=new(accent.r,accent.g,accent.b,.65f);GUI.DrawTexture(new(position.x-knob,position.y-knob,knob*2,knob*2),disk);
            label??=new(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold};
            label.fontSize=Mathf.Max(14,Mathf.RoundToInt(Screen.height*.027f));
            GUI.color=accent;
            var width=Mathf.Max(radius*2,label.fontSize*12);var height=label.fontSize*1.5f;
            // Keeps the label above the ring and clamps it inside the screen's left, right and top
            // edges.
            GUI.Label(new(Mathf.Clamp(origin.x-width/2,0,Mathf.Max(0,Screen.width-width)),Mathf.Max(0,origin.y-radius-height),width,height),
                Motor.TouchSprinting?"БЕГ":"Тяни дальше — бег",label);
            GUI.matrix=priorMatrix;GUI.color=priorColor;GUI.depth=priorDepth;
        }
        /// <summary>
        /// Frees the two textures made in Awake.
        /// </summary>
        private void OnDestroy(){if(ring)Destroy(ring);if(disk)Destroy(disk);}
    }
}
