/*
 * Builds and lights the story's two fixed set pieces: the chart table at the home atoll and the
 * final island with its beacon. BuildTable places the table at the dock's surface site and finds
 * its five named slots; UpdateTable lays one chart piece into each slot whose fragment is owned,
 * once. EnsureIsland spawns the island on demand, adds colliders, reads its named spawn points for
 * beacon, cameras and landing, and computes the framing centre. BuildBeacon creates the halo and
 * two spinning shafts once; LightBeacon stores a 0..1 warmth that UpdateBeacon scales further by
 * darkness each frame.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrito.Ocean
{
    public sealed partial class OceanStory
    {
        // --- Chapter 1: the table -------------------------------------------
        void BuildTable()
        {
            // The site id comes from the dock data, defaulting to "home-atoll"; a missing site
            // falls back to fixed coordinates and a rotation of 0.4.
            var siteId = ctx.Data.AtollNode["dock"]["site"].Str("home-atoll");
            var site = new OceanNode();
            foreach (var s in ctx.Data.WorldNode["surfaceSites"].Items) if (s["id"].Str("") == siteId) { site = s; break; }
            var c = site.IsNull ? OceanCoords.FromWeb(-190, Surface, 90) : OceanCoords.FromWeb(site["pos"].WebVec3);
            var rotY = site.IsNull ? 0.4f : site["rotY"].Num(0);
            tableFrame = new GameObject("story-atoll-frame").transform;
            tableFrame.SetParent(worldRoot, false); tableFrame.position = c; tableFrame.rotation = OceanCoords.YawRotationFromWeb(rotY);
            try
            {
                tableRoot = OceanModels.Spawn(D["tableModel"].Str("map-table.glb"), c, tableFrame).transform;
                tableRoot.localPosition = Vector3.zero; tableRoot.localRotation = Quaternion.identity;
                // lamp bulb + candle flame glow
                GlowMats(tableRoot, new Regex("Table lamp bulb|Table candle flame", RegexOptions.IgnoreCase), 2.5f, OceanGameplayFx.Hex(0xffc070));
                // Slots are matched by exact name, slot_1 to slot_5.
                foreach (var t in tableRoot.GetComponentsInChildren<Transform>(true))
                    for (int k = 1; k <= 5; k++)
                        if (t.name == "slot_" + k) slots[k] = t;
            }
            catch (Exception e) { Debug.LogWarning("Thalassa story table: " + e.Message); }
        }
        /// One chart per found piece, laid into its slot exactly once.
        void UpdateTable()
        {
            for (int i = 1; i <= 5; i++)
            {
                var slot = slots[i];
                // tablePieces marks pieces already laid, so each piece is spawned once however
                // often this runs.
                if (!slot || tablePieces[i] || !Has(i)) continue;
                tablePieces[i] = true;
                FragmentModel(i, 0.55f, true, slot);
            }
        }
        public float FragmentOpen => frag?.open ?? 0f;
        public Transform FragmentProp => frag?.prop;
        public int TablePieceCount
        {
            get { int n = 0; for (int i = 1; i <= 5; i++) if (tablePieces[i]) n++; return n; }
        }

        // --- The final island: beacon + fog ---------------------------------
        Transform islandRoot, islandModel, tableFrame, tableRoot, worldRoot, beaconRoot, beaconSpin, fogRoot;
        Transform beaconT, cam1T, cam2T, landingT;
        Light fragLight, beaconLight;
        MeshRenderer beaconGlow;
        Vector3 islCentre;
        float beaconK;
        float fogK = 1f;
        float fogNearW = -1, fogFarW = -1;         // last scene fog values this class wrote
        MaterialPropertyBlock fogBlock;
        readonly List<Cloud> fog = new List<Cloud>();
        static Material cloudMat;
        void EnsureIsland()
        {
            // Built once; every later call returns at once.
            if (islandRoot) return;
            var glb = D["island"]["file"].Str("land-island.glb");
            foreach (var storySite in ctx.Data.WorldNode["storySites"].Items)
                if (storySite["id"].Str("") == "land") glb = storySite["file"].Str(glb);
            try { islandRoot = OceanModels.Spawn(glb, islPos, worldRoot).transform; }
            catch (Exception e)
            {
                Debug.LogWarning("Thalassa story island: " + e.Message);
                // On failure an empty transform stands in, so spawn lookups and framing still
                // work.
                islandRoot = new GameObject(glb.Replace(".glb", "")).transform;
                islandRoot.SetParent(worldRoot, false); islandRoot.position = islPos;
            }
            islandRoot.rotation = OceanCoords.YawRotationFromWeb(islRotY);
            islandModel = islandRoot;
            foreach (var f in islandRoot.GetComponentsInChildren<MeshFilter>(true))     // island meshes get colliders
                if (f.sharedMesh && !f.GetComponent<Collider>()) f.gameObject.AddComponent<MeshCollider>().sharedMesh = f.sharedMesh;
            foreach (var t in islandRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "spawn_beacon_1") beaconT = t;
                else if (t.name == "spawn_camera_1") cam1T = t;
                else if (t.name == "spawn_camera_2") cam2T = t;
                else if (t.name == "spawn_landing_1") landingT = t;
            }
            var rs = islandRoot.GetComponentsInChildren<Renderer>();              // framing centre = where the shot points
            // The framing centre is the centre of the union of all renderer bounds, or the island
            // position when there are none.
            if (rs.Length > 0) { var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds); islCentre = b.center; }
            else islCentre = islPos;
            beaconMats.Clear();
            // Beacon materials are copied with zero emissive and stay dark until LightBeacon.
            beaconMats.AddRange(GlowMats(islandRoot, new Regex("^Beacon", RegexOptions.IgnoreCase), 0f, OceanGameplayFx.Hex(0xffd890)));
            beaconLight.transform.position = BeaconPos;
            BuildBeacon();
            // When loading a finished story, the beacon and gulls come up straight away.
            if (finale) { LightBeacon(1f); EnsureGulls(); }     // reload into a finished story
        }
        /// <summary>
        /// Without a beacon spawn the beacon sits 60 m up over the island position.
        /// </summary>
        Vector3 BeaconPos => beaconT ? beaconT.position : new Vector3(islPos.x, 60, islPos.z);
        // The lantern carries its own light: a 14 m bloom and two slow shafts.
        // Built once; the 0..1 factor warms it up.
        void BuildBeacon()
        {
            if (beaconRoot) return;
            beaconRoot = new GameObject("story-beacon").transform;
            beaconRoot.SetParent(worldRoot, false); beaconRoot.position = BeaconPos;
            beaconGlow = Glow("glow", OceanGameplayFx.Quad(), beaconRoot, OceanGameplayFx.Mode.Halo, OceanGameplayFx.Hex(0xffe6a8, 0));     // off until k > 0
            beaconGlow.transform.localScale = Vector3.one * 14f;
            beaconSpin = new GameObject("spin").transform;
            beaconSpin.SetParent(beaconRoot, false);
            foreach (var s in new float[] { 1, -1 })
            {
                var m = Glow("beam", OceanGameplayFx.Cone(16, 0), beaconSpin, OceanGameplayFx.Mode.Flat, OceanGameplayFx.Hex(0xfff0c0, 0));
                // The two shafts sit 70 m out on either side of the spin centre, each turned
                // toward its own negative x side.
                m.transform.localPosition = new Vector3(70 * s, 0, 0);
                m.transform.localRotation = Quaternion.LookRotation(new Vector3(-s, 0, 0));
                m.transform.localScale = new Vector3(3.2f, 3.2f, 70);
                beams.Add(m);
            }
        }
        // Bloom factor: the beacon's real emissive carries the heat; the halo
        // and shafts are soft sprites that grow stronger at night.
        void LightBeacon(float k)
        {
            beaconK = k;
            // The emissive becomes the stored baseline times 4k, so k=0 switches it off.
            foreach (var m in beaconMats) if (m) SetEmissive(m, Color.white, 4.0f * k, false);
        }
        void UpdateBeacon(float dt)
        {
            if (!beaconRoot) return;
            // night is 0 in full daylight and 1 in darkness.
            var night = 1f - Mathf.Clamp01(ctx.DaylightTrue);
            var k = beaconK;
            beaconSpin.Rotate(Vector3.up, -dt * 0.5f * Mathf.Rad2Deg, Space.Self);
            OceanGameplayFx.SetColor(beaconGlow, OceanGameplayFx.Hex(0xffe6a8, k * (0.55f + 0.45f * night)));
            OceanGameplayFx.Billboard(beaconGlow.transform, ctx.Camera);
            foreach (var m in beams)
                OceanGameplayFx.SetColor(m, OceanGameplayFx.Hex(0xfff0c0, k * (0.015f + 0.2f * night * night)));
            // Light strength runs from 4k by day to 184k at night before LightIntensity converts
            // it.
            beaconLight.intensity = OceanGameplayFx.LightIntensity(k * (4f + 180f * night * night));
        }
    }
}
