/*
 * Runs scripted performance and shoreline audits, builds the runtime villas with their lights and
 * interactive privacy doors, and names the area the player is standing in. The audit coroutines
 * set qa, place the player and camera, sample frames through MeasurePerf and EndPerf or walk
 * routes through ShoreTravel, then write JSON through NovaEvidence into output and teleport back
 * to spawn. SetupVillas fills villaData, campus, interiorRenderers and privacyDoors (via
 * SetupPrivacyDoors). SetupVillaLights, TickVillas and CampusRoom read those, so SetupVillas has
 * to run first. The perf state shared between the coroutines is perfFrames, the perfGc baselines
 * and the recordPerformance flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

public partial class NovaWalk : MonoBehaviour
{
    /// <summary>
    /// Copies the recorded frames once and uses that array for both the raw JSON and the summary.
    /// GC counts are deltas from the baselines taken when recording was armed. There must be at
    /// least one frame, because LINQ Max and Average throw on an empty sequence.
    /// </summary>
    PerfPhase EndPerf(string name)
    {
        var raw = perfFrames.ToArray();
        NovaEvidence.WriteAllText(output, "perf-" + name + ".json", JsonUtility.ToJson(new PerfRaw { frames = raw }, true));
        recordPerformance = false;
        return new PerfPhase
        {
            name = name, frames = raw.Length,
            gcCollections0 = System.GC.CollectionCount(0) - perfGc0,
            gcCollections1 = System.GC.CollectionCount(1) - perfGc1,
            gcCollections2 = System.GC.CollectionCount(2) - perfGc2,
            medianFrameMs = Percentile(raw.Select(p => p.frameMs), .5f),
            p95FrameMs = Percentile(raw.Select(p => p.frameMs), .95f),
            maximumFrameMs = raw.Max(p => p.frameMs),
            medianCpuMs = Percentile(raw.Select(p => p.cpuMs), .5f),
            medianGpuMs = Percentile(raw.Select(p => p.gpuMs), .5f),
            medianMainMs = Percentile(raw.Select(p => p.mainMs), .5f),
            medianRenderMs = Percentile(raw.Select(p => p.renderMs), .5f),
            medianDoorsMs = Percentile(raw.Select(p => p.doorsMs), .5f),
            medianVillasMs = Percentile(raw.Select(p => p.villasMs), .5f),
            maximumGcBytes = raw.Max(p => p.gcBytes),
            maximumMemoryBytes = raw.Max(p => p.memoryBytes),
            medianDrawCalls = (long)Percentile(raw.Select(p => p.drawCalls), .5f),
            averageDoorWrites = (float)raw.Average(p => p.doorWrites)
        };
    }
    /// <summary>
    /// Clears the frame buffer, stores GC baselines and arms recording. EndPerf must follow,
    /// because it is what clears recordPerformance again.
    /// </summary>
    IEnumerator MeasurePerf(float seconds)
    {
        perfFrames.Clear(); perfGc0 = System.GC.CollectionCount(0); perfGc1 = System.GC.CollectionCount(1); perfGc2 = System.GC.CollectionCount(2);
        recordPerformance = true;
        // A realtime wait, so Time.timeScale does not stretch or shrink the measured interval.
        yield return new WaitForSecondsRealtime(seconds);
    }
    /// <summary>
    /// Produces eight phases: three scenes in a baseline pass, the same three in an optimized pass,
    /// then water effects off and on.
    /// </summary>
    IEnumerator PerformanceAudit()
    {
        // While qa is set, TickVillas ignores the E key, so doors cannot be toggled during
        // measurement.
        qa = true;
        var phases = new List<PerfPhase>();
        cameraHeld = true;
        foreach (bool opt in new[] { false, true })
        {
            performanceOptimized = opt;
            // BatchCampusWorld runs only on the optimized pass and nothing here reverses it, so
            // the baseline pass has to come first.
            if (opt) BatchCampusWorld();
            string prefix = opt ? "optimized" : "baseline";
            Teleport(new Vector3(-1.25f, 9.65f, -25));
            cam.transform.position = new Vector3(-4, 11.5f, -28);
            cam.transform.LookAt(new Vector3(-1.25f, 10.5f, -22));
            // Waits two seconds to settle, then records for six.
            yield return new WaitForSecondsRealtime(2); yield return MeasurePerf(6); phases.Add(EndPerf(prefix + "-hall-door"));
            // Arms recording the same way MeasurePerf does but without its wait, because the walk
            // loop below is itself the measured interval.
            perfFrames.Clear(); perfGc0 = System.GC.CollectionCount(0); perfGc1 = System.GC.CollectionCount(1); perfGc2 = System.GC.CollectionCount(2); recordPerformance = true;
            // Walks horizontally toward (-1.25, -19) for seven real seconds. Within 0.12 units it
            // stops stepping, but frames keep being recorded until the time is up.
            float elapsed = 0; while (elapsed < 7f) { var d = new Vector3(-1.25f, 9.571f, -19) - player.position; d.y = 0; if (d.magnitude > .12f) Step(d.normalized, Time.deltaTime, 1.15f, true); elapsed += Time.unscaledDeltaTime; yield return null; }
            phases.Add(EndPerf(prefix + "-hall-exit"));
            Teleport(new Vector3(-8, 7, -5)); cam.transform.position = new Vector3(-11, 12, 8); cam.transform.LookAt(new Vector3(0, 6.5f, 0));
            yield return new WaitForSecondsRealtime(2); yield return MeasurePerf(6); phases.Add(EndPerf(prefix + "-fountains"));
        }
        // Runs after the loop, so performanceOptimized is still true. Off comes before on, which
        // leaves every jet, fall and splash active at the end.
        foreach (bool enabled in new[] { false, true })
        {
            foreach (var fx in liveJets.Concat(liveFalls).Concat(liveSplashes)) fx.gameObject.SetActive(enabled);
            yield return new WaitForSecondsRealtime(1); yield return MeasurePerf(5); phases.Add(EndPerf(enabled ? "optimized-water-on" : "optimized-water-off"));
        }
        // cpuGpuMeasured is true if any phase had both a positive median CPU time and a positive
        // median GPU time.
        NovaEvidence.WriteAllText(output, "performance-check.json", JsonUtility.ToJson(new PerfReceipt {
            device = SystemInfo.graphicsDeviceName, gcAllocationCounterAvailable = gcAllocRecorder.Valid,
            memoryCounterAvailable = usedMemoryRecorder.Valid, drawCounterAvailable = drawRecorder.Valid,
            screenWidth = Screen.width, screenHeight = Screen.height,
            measuredAt = DateTime.UtcNow.ToString("o"), cpuGpuMeasured = phases.Any(p => p.medianCpuMs > 0 && p.medianGpuMs > 0), phases = phases.ToArray()
        }, true));
        // performanceOptimized is left true whatever it was before the audit started.
        performanceOptimized = true; cameraHeld = false; qa = false; Teleport(spawn);
    }
    /// <summary>
    /// Disposes the three profiler recorders whose Valid flags are reported in the performance
    /// receipt.
    /// </summary>
    void OnDestroy() { gcAllocRecorder.Dispose(); usedMemoryRecorder.Dispose(); drawRecorder.Dispose(); }

    IEnumerator ShoreAudit()
    {
        qa = true; first = false;
        var cases = new List<ShoreProbe>();
        var floors = new List<ShoreGround>();
        // Probe grid: x from -12 to 12 in steps of 3 (9 values) by z from 98 to 112 (15 values),
        // giving 135 downward rays.
        for (float x = -12; x <= 12; x += 3) for (float z = 98; z <= 112; z++)
        {
            var from = new Vector3(x, 5, z);
            // Mask 256 is 1 << 8, so only layer-8 colliders are hit, the same layer SetupVillas
            // gives the villa objects.
            RaycastHit h; bool found = Physics.Raycast(from, Vector3.down, out h, 12, 256);
            // On a miss h keeps its default value, so hit is the zero vector and the collider name
            // is written as "none" instead of read.
            floors.Add(new ShoreGround { probe = from, found = found, hit = h.point, collider = found ? h.collider.name : "none" });
        }
        // Three lanes, each walked down the stairs and back, with a 45-second cap per leg.
        foreach (float x in new[] { 0f, -1.2f, 1.2f }) { yield return ShoreTravel("beach-stairs-out-" + x, new Vector3(x, 4.2f, 89), new Vector3(x, 2.2f, 105), 45, cases); yield return ShoreTravel("beach-stairs-return-" + x, new Vector3(x, 2.2f, 105), new Vector3(x, 4.2f, 89), 45, cases); }
        foreach (float x in new[] { -11f, 0f, 11f })
        {
            yield return ShoreTravel("quay-cross-" + x, new Vector3(x, 2.22f, 99), new Vector3(x, 2.15f, 109), 18, cases);
            yield return ShoreTravel("quay-return-" + x, new Vector3(x, 2.22f, 109), new Vector3(x, 2.15f, 99), 18, cases);
        }
        // Steps off the quay edge toward a target near water level.
        yield return ShoreTravel("water-edge-drop", new Vector3(0f, 2.22f, 109), new Vector3(0f, .15f, 112.5f), 5, cases);
        // Keeps the position where the drop ended so the next run starts there.
        Vector3 low = player.position; Capture("shore-baseline-below-platform");
        yield return new WaitForEndOfFrame();
        // reset is false, so the player is not teleported and the climb back starts from the low
        // position.
        yield return ShoreTravel("water-edge-try-return", low, new Vector3(0f, 2.15f, 108f), 4, cases, false);
        // Lists each seafront or beach-access collider as its name, collider type and world
        // bounds.
        var colliders = house.GetComponentsInChildren<Collider>().Where(c => c.name.Contains("Seafront") || c.name.Contains("Beach access")).Select(c => c.name + " " + c.GetType().Name + " " + c.bounds).ToArray();
        // Fourteen cases are recorded (six stair legs, six quay legs and two edge runs), and the
        // receipt passes only if all of them did.
        NovaEvidence.WriteAllText(output, "shore-baseline-check.json", JsonUtility.ToJson(new ShoreReceipt { passed = cases.All(c => c.passed), mode = "unrepaired v25 physics / native CharacterController", cases = cases.ToArray(), ground = floors.ToArray(), colliders = colliders }, true));
        qa = false; Teleport(spawn);
    }

    /// <summary>
    /// Drives the player toward to, records a ShoreProbe and captures a screenshot from a fixed
    /// offset.
    /// </summary>
    IEnumerator ShoreTravel(string label, Vector3 from, Vector3 to, float seconds, List<ShoreProbe> results, bool reset = true)
    {
        if (reset) Teleport(from);
        travelContacts.Clear();
        // Thirty idle steps of 0.02 s (0.6 s simulated) let the controller settle before it moves.
        float t = 0; for (int i = 0; i < 30; i++) Step(Vector3.zero, .02f, 1.35f, true);
        // The step delta is capped at 0.035 s so a slow frame cannot make one large move, but t
        // adds the full frame time toward the cap. The loop stops once within 0.14 horizontally.
        while (t < seconds) { var d = to - player.position; d.y = 0; if (d.magnitude < .14f) break; Step(d.normalized, Mathf.Min(Time.deltaTime, 0.035f), 1.8f, true); t += Time.deltaTime; yield return null; }
        float error = Vector2.Distance(new Vector2(player.position.x, player.position.z), new Vector2(to.x, to.z));
        // Passes when horizontal error is under 0.2 and height is within 0.22 of to.y. Stopping at
        // 0.14 therefore passes only if the height also matches.
        var probe = new ShoreProbe { label = label, from = from, to = to, actual = player.position, error = error, grounded = body.isGrounded, passed = error < .2f && Mathf.Abs(player.position.y - to.y) < .22f, contacts = travelContacts.ToArray() };
        results.Add(probe);
        Debug.Log("NOVA_SHORE " + label + " " + probe.passed + " " + player.position + " contacts=" + string.Join("|", travelContacts));
        // Holds the camera at an offset of (5, 3, 6) from the player for one captured frame, then
        // releases it.
        cameraHeld=true;
        cam.transform.position = player.position + new Vector3(5,3,6); cam.transform.LookAt(player.position + Vector3.up); Capture(label); yield return new WaitForEndOfFrame(); cameraHeld=false;
    }

    /// <summary>
    /// Loads villa and campus data, hides the scene's own villa instances, applies plant moves,
    /// then places each runtime villa.
    /// </summary>
    void SetupVillas()
    {
        villaData = JsonUtility.FromJson<VillaSet>(Resources.Load<TextAsset>("VillaRuntime").text).villas;
        campus = JsonUtility.FromJson<CampusData>(Resources.Load<TextAsset>("CampusRuntime").text);
        var all = house.GetComponentsInChildren<Transform>(true);
        // The true argument includes inactive children, so villa instances that are already hidden
        // are matched too.
        foreach (var t in all) if (t.name.StartsWith("IndividualVilla_") || t.name.StartsWith("V11 villa furnished instance")) t.gameObject.SetActive(false);
        var scene = new Dictionary<string, Transform>();
        // Maps only active objects by name, and the first object with a given name wins.
        foreach (var t in all) if (t.gameObject.activeInHierarchy && !scene.ContainsKey(t.name)) scene[t.name] = t;
        // additionalPlantMoves may be null, but plantMoves is used without a null check.
        foreach (var move in campus.plantMoves.Concat(campus.additionalPlantMoves ?? new PlantMove[0]))
            if (scene.TryGetValue(move.name, out var t))
            {
                // Base plant moves skip objects that sit under relocatedPlantings; additional
                // moves are still applied to them.
                if (Under(t, relocatedPlantings ? relocatedPlantings.transform : null) && (campus.plantMoves ?? new PlantMove[0]).Contains(move)) continue;
                t.position += move.delta;
                // A matching clearance object is moved by the same delta so it stays aligned with
                // its plant.
                if (scene.TryGetValue("NH clearance " + move.name, out var clearance)) clearance.position += move.delta;
            }
        interiorRenderers = new List<Renderer>[villaData.Length];
        for (int i = 0; i < villaData.Length; i++)
        {
            // Villa entries and buildings are paired by index, so villaBuildings needs at least
            // villaData.Length entries.
            var v = villaData[i]; var go = villaBuildings[i]; go.name = "Runtime Villa " + v.id;
            go.transform.SetParent(house.transform, false); go.transform.localPosition = v.position;
            foreach (var t in go.GetComponentsInChildren<Transform>()) t.gameObject.layer = 8;
            foreach (var s in v.solid) villaSolids.Add(s);
            // Interior renderers are picked by name here, and TickVillas later shows or hides them
            // by distance.
            var detail = new HashSet<string>(v.interior);
            interiorRenderers[i] = go.GetComponentsInChildren<Renderer>().Where(r => detail.Contains(r.name)).ToList();
            SetupPrivacyDoors(go, v);
        }
    }
    /// <summary>
    /// Walks up the parent chain until it runs out, matching the root names that SetupVillas
    /// assigns.
    /// </summary>
    bool IsVillaMesh(MeshFilter f)
    {
        for (var t=f.transform;t;t=t.parent)
            if(t.name.StartsWith("Runtime Villa ")) return true;
        return false;
    }
    /// <summary>
    /// Counts a mesh as solid if its name is in the villa solid list or it is a balcony, roof or
    /// terrace piece.
    /// </summary>
    bool VillaCollides(MeshFilter f)
    {
        return villaSolids.Contains(f.name) || f.name.StartsWith("Villa balcony") || f.name.StartsWith("Villa roof") || (f.name.StartsWith("Villa") && f.name.Contains("terrace"));
    }
    /// <summary>
    /// Lights start disabled and are positioned in villa-local space; TickVillas decides which ones
    /// to turn on.
    /// </summary>
    void SetupVillaLights()
    {
        for(int i=0;i<villaData.Length;i++){var v=villaData[i];
            foreach(var lp in v.lights){var go=new GameObject("Actual villa light "+v.id+" "+lp.name);
                go.transform.SetParent(villaBuildings[i].transform,false);go.transform.localPosition=lp.position;
                var l=go.AddComponent<Light>();l.type=LightType.Point;l.intensity=5.5f;l.range=7;l.color=new UnityEngine.Color(lp.color[0],lp.color[1],lp.color[2]);
                l.enabled=false;villaLights.Add(l);}}
    }
    void TickVillas()
    {
        if (!player) return;
        villaTick += Time.unscaledDeltaTime;
        // Every 0.4 s of realtime: interiors within 58 units of a villa's origin are shown, and
        // only the 24 nearest lights that are also within 22 units stay enabled.
        if (villaTick > .4f)
        {
            villaTick = 0;
            for (int i=0;i<villaData.Length;i++){bool on=Vector3.Distance(player.position,villaData[i].position)<58;foreach(var r in interiorRenderers[i]) if(r) r.enabled=on;}
            var nearestLights = new HashSet<Light>(villaLights.OrderBy(l=>(l.transform.position-player.position).sqrMagnitude).Take(24));
            foreach (var l in villaLights) l.enabled = nearestLights.Contains(l) && Vector3.Distance(l.transform.position, player.position) < 22;
        }
        // Animates doors every frame. In optimized mode, doors already at their target are
        // skipped. Writes count two for a bifold door and one otherwise.
        foreach (var d in privacyDoors)
            if (!performanceOptimized || !(Mathf.Abs(d.open - d.target) < 1e-5f))
            {
                diagnosticDoorWrites += d.fold ? 2 : 1;
                // At 1.6 per second, going from 0 to 1 takes 0.625 s.
                d.open = Mathf.MoveTowards(d.open, d.target, Time.deltaTime * 1.6f);
                // For a plain door the angle is closedAngle × (1 - open), so with a closedAngle of
                // -90 and open at 0.5 it is -45.
                d.hinge.localRotation = Quaternion.Euler(0, d.fold ? 90f * d.open : d.closedAngle * (1 - d.open), 0);
                if (d.fold) d.fold.localRotation = Quaternion.Euler(0, 180f * d.open, 0);
            }
        // E toggles the nearest door within 2.2 units, unless qa is set, another interaction used
        // the key, or a golf session is active.
        if (!qa && !actionInteractionConsumed && !golfInteractionConsumed && activeGolf == null && GameplayKeyDown(KeyCode.E))
        {
            var d = privacyDoors.OrderBy(q => Vector3.Distance(player.position, q.doorway)).FirstOrDefault();
            if (d != null && Vector3.Distance(player.position, d.doorway) < 2.2f)
            {
                // A door will not close while the player is within 0.72 horizontally of its
                // doorway; otherwise the target flips, 0 to 1 or 1 to 0.
                if (d.target > 0 && Vector2.Distance(new Vector2(player.position.x,player.position.z),new Vector2(d.doorway.x,d.doorway.z))<.72f) note="Step away from the doorway to close it"; else d.target = 1-d.target;
            }
        }
    }
    /// <summary>
    /// Turns each named villa door into a hinged PrivacyDoor. Bifold wardrobes get rebuilt panels;
    /// other doors are reparented under a new hinge.
    /// </summary>
    void SetupPrivacyDoors(GameObject g, VillaInfo v)
    {
        var all = g.GetComponentsInChildren<Transform>();
        foreach (VillaDoorInfo item in v.doors)
        {
            var door = all.FirstOrDefault(t => t.name == item.name); if (!door) continue;
            // Rooms whose name contains "-L1-" use a height of 6.75; all others use 0.35.
            float handleY = item.room.Contains("-L1-") ? 6.75f : .35f;
            var pull = all.FirstOrDefault(t => t.name == item.pull);
            if (item.bifold)
            {
                // Hides the original leaves and pull, then builds leaf A on the hinge and leaf B
                // on a joint 0.48 along it, so the two fold together.
                var leafB=all.FirstOrDefault(t=>t.name.Contains("Final wardrobe second folded leaf"));
                door.gameObject.SetActive(false); if(leafB)leafB.gameObject.SetActive(false); if(pull)pull.gameObject.SetActive(false);
                var hinge = new GameObject(v.id+" wardrobe bifold hinge").transform; hinge.SetParent(g.transform,false); hinge.localPosition=new Vector3(-4.44f,handleY,.67f);
                var mat = door.GetComponent<Renderer>().sharedMaterial;
                BifoldPanel(hinge, mat, v.id+" wardrobe leaf A");
                var folded = new GameObject(v.id+" wardrobe folding joint").transform; folded.SetParent(hinge,false); folded.localPosition=new Vector3(-.48f,0,.055f);
                BifoldPanel(folded, mat, v.id+" wardrobe leaf B");
                privacyDoors.Add(new PrivacyDoor { id=v.id, room=item.room, hinge=hinge, fold=folded, doorway=v.position+new Vector3(-4.94f,handleY,.67f) });
                // Starts the hinge at 90 and the joint at 180, the angles that the TickVillas
                // formula gives when open is 1.
                hinge.localRotation = Quaternion.Euler(0,90,0); folded.localRotation = Quaternion.Euler(0,180,0);
                continue;
            }
            var bounds = door.GetComponent<Renderer>().bounds;
            // Rooms with these suffixes have the hinge line at +0.67 in z from the villa origin;
            // all other rooms use -0.67.
            bool south = item.room.EndsWith("Kitchen") || item.room.EndsWith("Dining") || item.room.EndsWith("WC") || item.room.EndsWith("Master") || item.room.EndsWith("Bath");
            float wall = v.position.z + (south ? .67f : -.67f);
            var h = new GameObject(item.room + " interactive privacy hinge").transform; h.SetParent(g.transform,true);
            // The hinge goes at the door's centre on the wall line, and door and pull are
            // reparented keeping their world pose so they turn about it.
            h.position = new Vector3(bounds.center.x,bounds.center.y,wall); door.SetParent(h,true); if(pull) pull.SetParent(h,true);
            // The sign of the closed angle comes from which side of the wall the door's centre
            // lies on: a centre beyond the wall in +z gives -90.
            privacyDoors.Add(new PrivacyDoor { id=v.id, room=item.room, hinge=h, closedAngle=-Mathf.Sign(bounds.center.z-wall)*90, doorway=new Vector3(bounds.center.x-.5f,v.position.y+handleY,wall) });
        }
    }
    /// <summary>
    /// The cube is 0.48 wide and offset by -0.24, so one edge sits on the parent's pivot.
    /// CreatePrimitive also adds a BoxCollider.
    /// </summary>
    void BifoldPanel(Transform parent, Material mat, string name)
    {
        var leaf = GameObject.CreatePrimitive(PrimitiveType.Cube); leaf.name=name; leaf.layer=8; leaf.transform.SetParent(parent,false);
        leaf.transform.localPosition=new Vector3(-.24f,1.2f,0); leaf.transform.localScale=new Vector3(.48f,2.38f,.05f);
        leaf.GetComponent<Renderer>().sharedMaterial=mat;
    }

    /// <summary>
    /// Checks villas first, then fixed campus rectangles in x and z, and falls back to the gardens.
    /// </summary>
    string CampusRoom()
    {
        Vector3 p = player.position;
        // A villa matches within 7 in x and 6 in z of its origin and no lower than 0.3 below it;
        // more than 5 above the origin reads as the upper floor.
        for (int i=0;i<villaData.Length;i++) { Vector3 c=villaData[i].position; if (Mathf.Abs(p.x-c.x)<7 && Mathf.Abs(p.z-c.z)<6 && p.y>c.y-.3f) return villaData[i].id+" · "+villaData[i].theme+" · "+(p.y>c.y+5?"Upper floor":"Living floor"); }
        if (p.x>60 && p.x<113 && p.z<-21 && p.z>-59) return "Production pavilion";
        if (p.x<-31 && p.x>-58 && p.z<-4 && p.z>-39) return "Pool pavilion";
        // Height bands come first, then depth. For example, y = 12 and z = -45 gives "Billiards /
        // rear rooms".
        if (p.x>-27 && p.x<27 && p.z<-22 && p.z>-61) return p.y<8?"Basement lobby":p.y>23?"Residents level 2":p.y>16?"Residents level 1":p.z<-44?"Billiards / rear rooms":p.z<-41.5f?"Main corridor":"Planning lounge";
        return "Coastal gardens";
    }
}
