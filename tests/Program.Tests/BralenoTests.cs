using Braleno;
using Braleno.Meridian;
using Braleno.Trip;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class BralenoTests
    {
        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

        [Fact]
        public void WebParserTakesTheTripAndRefusesAMissingIdOrAForeignReturn()
        {
            using var boot = new Boot("BralenoWarp2", 1);
            // Values come out percent-decoded, the first of two trip parameters wins, the fragment
            // is dropped and returnMode falls back to "hub".
            var r = BralenoTripWeb.Parse("https://garrito.example/braleno/?trip=T%201&from=site&return=%2Fworld%3Fa%3D1&trip=T2#top", out var why);
            Assert.Null(why);
            Assert.Equal(("T 1", "site", "/world?a=1", "hub"), (r.tripId, r.origin, r.returnUrl, r.returnMode));
            Assert.Null(BralenoTripWeb.Parse("https://garrito.example/?from=site&return=/world", out why));
            Assert.Equal("no trip id", why);
            Assert.Null(BralenoTripWeb.Parse("https://garrito.example/?trip=T1&return=https://evil.example/", out why));
            Assert.Equal("return not whitelisted", why);
            // A return starting with "//" is refused just like an absolute URL to another host.
            Assert.Null(BralenoTripWeb.Parse("https://garrito.example/?trip=T1&return=//evil.example/", out why));
            Assert.Equal("return not whitelisted", why);
        }

        [Fact]
        public void WebTripRidesTheHyperloopAndNavigatesBackToItsPage()
        {
            using var boot = new Boot("Universe", 1);
            // While set, the trip records LastNavigation instead of navigating. The flag is
            // static, so the finally block restores it for the tests that follow.
            BralenoTripWeb.NavigateDisabled = true;
            try
            {
                Assert.True(BralenoTrip.Begin(BralenoTripWeb.Parse("https://garrito.example/?trip=T1&return=/world", out _), out _));
                Host.Frames(5);
                Assert.Equal(("BralenoFlight", TripLeg.InBraleno), (Host.ActiveScene, BralenoTrip.Current.leg));
                var gate = Find<BralenoTripReturn>();
                Assert.True(gate.Request());
                // A second request while a return is under way is refused, and the refusal is
                // logged.
                Assert.False(gate.Request());
                Assert.Contains("BRALENO_TRIP_RETURN_REFUSED already returning", boot.Log);
                Host.Frames(2);
                Assert.Equal("BralenoWarp2", Host.ActiveScene);
                Assert.Equal(1f, Find<BralenoShipAnimator>().forceOpen);
                // Half a second past the ride's length gives the arrival some margin.
                Host.Seconds(BralenoTrip.RideSeconds + 0.5f);
                Assert.Equal(TripLeg.Arrived, BralenoTrip.Current.leg);
                // On arrival, the trip id and the arrival point are appended to the return URL's
                // query.
                Assert.Equal("/world?trip=T1&arrived=meridian", BralenoTripWeb.LastNavigation);
                Assert.Equal("BralenoWarp2", Host.ActiveScene);
            }
            finally { BralenoTripWeb.NavigateDisabled = false; }
        }

        [Fact]
        public void GateFarAwayShowsTheDistanceAndNearItReturnsToUniverse()
        {
            using var boot = new Boot("Universe", 1);
            BralenoMeridian.Enter();
            Host.Frames(5);
            Assert.Equal("BralenoFlight", Host.ActiveScene);
            Host.Key(KeyCode.G);
            Host.Frames(1);
            // At the start the gate is 20 km away, so the line shows the distance and the 3 km
            // range instead of the prompt.
            Assert.Contains("До Врат Эридана 20.0 км  ·  гиперлуп открывается в 3 км от Врат", Boot.Screen);
            Assert.Equal("BralenoFlight", Host.ActiveScene);

            // C turns on cruise, and nine seconds of it must bring the ship within the gate's
            // range.
            Host.Key(KeyCode.C);
            Host.Seconds(9f);
            Assert.True(Find<FlightShip>().cruiseMode);
            Assert.True(Find<BralenoTripReturn>().NearGate);
            Assert.Contains("G — гиперлуп «Странника» через Врата Эридана", Boot.Screen);
            Host.Key(KeyCode.G);
            Assert.Equal("BralenoWarp2", Host.ActiveScene);
            Host.Seconds(BralenoTrip.RideSeconds + 0.5f);
            Assert.Equal("Universe", Host.ActiveScene);
        }

        [Fact]
        public void FromTheHubJAtTheGateReturnsToo()
        {
            using var boot = new Boot("Universe", 1);
            BralenoMeridian.Enter();
            Host.Frames(5);
            // Far from the gate, the first J leaves the scene unchanged.
            Host.Key(KeyCode.J);
            Assert.Equal("BralenoFlight", Host.ActiveScene);
            // Puts the ship 19 km along +z, which the test expects to be within the gate's range.
            Find<FlightShip>().transform.position = new Vector3(0f, 0f, 19000f);
            Host.Frames(1);
            Host.Key(KeyCode.J);
            Assert.Equal("BralenoWarp2", Host.ActiveScene);
        }

        [Fact]
        public void CombatAimsAtTheNearestPirateAheadAndFiringDownsIt()
        {
            using var boot = new Boot("BralenoFlight", 2);
            var combat = Find<PlayerCombat>();
            Assert.Equal("Pirate 1", combat.assistTarget.name);
            // Four shots down the first pirate, leaving two, and the assist target moves on to the
            // next.
            for (int i = 0; i < 4; i++) Host.Key(KeyCode.Space);
            Host.Frames(1);
            Assert.Equal(2, CombatWorld.Pirates.Count);
            Assert.Equal("Pirate 2", combat.assistTarget.name);
        }

        [Fact]
        public void AnimatorWithASmallRigCutsItsPartsOpensItsVanesOnBoostAndRecoilsWhenFired()
        {
            using var boot = new Boot("BralenoWarp2", 1);
            var go = new GameObject("Rigged ship");
            // Kept inactive until the rig data is filled in, because components added to an
            // inactive object don't wake until it is activated at the SetActive(true) below.
            go.SetActive(false);
            go.AddComponent<FlightShip>();
            go.AddComponent<FlightKeys>();
            go.AddComponent<PlayerCombat>();
            var anim = go.AddComponent<BralenoShipAnimator>();
            var lod = new GameObject("LOD0").transform;
            lod.SetParent(go.transform, false);
            var hull = new GameObject("hull", typeof(MeshFilter), typeof(MeshRenderer));
            hull.transform.SetParent(lod, false);
            // Two triangles. The part below moves triangle 1 (vertices 1, 2, 3) to the vane's
            // pivot, so the hull keeps three indices and the cut mesh is reindexed to 0, 1, 2.
            hull.GetComponent<MeshFilter>().sharedMesh = new Mesh
            {
                vertices = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.one },
                triangles = new[] { 0, 2, 1, 1, 2, 3 },
            };
            var open = Quaternion.AngleAxis(60f, Vector3.right);
            anim.lodRoots.Add(lod);
            anim.pivots.Add(new BralenoShipAnimator.Pivot { name = "warp_vane_0_hinge", parent = "" });
            anim.pivots.Add(new BralenoShipAnimator.Pivot { name = "heavy_1_recoil", parent = "", pos = new Vector3(1f, 0f, 2f) });
            anim.pivots.Add(new BralenoShipAnimator.Pivot { name = "heavy_1_muzzle", parent = "heavy_1_recoil", pos = Vector3.forward });
            anim.parts.Add(new BralenoShipAnimator.Part { source = "hull", pivot = "warp_vane_0_hinge", tris = new[] { 1 } });
            // Kind 1 is used with rotation keys: two keys at 2 fps, so the vane turns from closed
            // to 60° over half a second.
            anim.tracks.Add(new BralenoShipAnimator.Track { clip = "warp_open", node = "warp_vane_0_hinge", kind = 1, fps = 2f, q = new[] { Quaternion.identity, open } });
            var rest = new Vector3(1f, 0f, 2f);
            // Kind 0 is used with position keys: four keys at 10 fps span 0.3 s, dipping z from 2
            // to 1.5 and back.
            anim.tracks.Add(new BralenoShipAnimator.Track { clip = "turret_side_fire", node = "heavy_1_recoil", kind = 0, fps = 10f, v = new[] { rest, rest, new Vector3(1f, 0f, 1.5f), rest } });
            foreach (var (pivot, length) in new[] { ("warp_vane_0_hinge", 2f), ("heavy_1_recoil", 5f) })
                anim.grafts.Add(new BralenoShipAnimator.Graft { pivot = pivot, glow = 1, mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward * length }, triangles = new[] { 0, 1, 2 } } });
            go.SetActive(true);
            Host.Frames(2);

            Assert.True(anim.Built);
            Assert.Equal(1, anim.splitMeshes);
            Assert.Equal(new[] { 0, 1, 2 }, anim.First("warp_vane_0_hinge").GetChild(0).GetComponent<MeshFilter>().sharedMesh.triangles);
            Assert.Equal(3, hull.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            foreach (var (pivot, length) in new[] { ("warp_vane_0_hinge", 2f), ("heavy_1_recoil", 5f) })
                Assert.Equal(length, anim.First(pivot).Find(pivot + " · graft").GetComponent<MeshFilter>().sharedMesh.vertices[2].z);
            var vane = anim.First("warp_vane_0_hinge");
            Assert.True(Quaternion.Angle(Quaternion.identity, vane.localRotation) < 1f);
            // Holding boost for 60 frames must open the vanes fully.
            Host.Key(KeyCode.LeftShift, 60);
            Assert.Equal(1f, anim.Open01);
            Assert.True(Quaternion.Angle(open, vane.localRotation) < 1f);

            Host.Key(KeyCode.Space);
            Assert.Equal(1, anim.recoils);
            // One frame after firing, the recoil pivot has moved back from its rest z of 2.
            Assert.True(anim.First("heavy_1_recoil").localPosition.z < 1.9f);
            Host.Frames(10);
            Assert.Equal(rest, anim.First("heavy_1_recoil").localPosition);
        }
    }
}
