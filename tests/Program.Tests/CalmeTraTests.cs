using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class CalmeTraTests
    {
        static NovaWalk Walk => UnityEngine.Object.FindAnyObjectByType<NativeCalmeTraEntry>().Walk;
        static void Place(float x, float z) => Walk.avatar.transform.position = new Vector3(x, 0, z);

        // The scene asset with its first villa holding a kitchen door, as the villa prefab would.
        sealed class DoorVillaScene : MonoBehaviour
        {
            void Awake()
            {
                var root = new GameObject("CalmeTra"); root.SetActive(false);
                var entry = root.AddComponent<NativeCalmeTraEntry>();
                Play.SceneNativeCalmeTra.Fill(entry);
                var door = GameObject.CreatePrimitive(PrimitiveType.Cube); door.name = "Kitchen door";
                door.transform.SetParent(entry.villas[0].transform, false);
                door.transform.localPosition = new Vector3(1, 1, .2f); door.transform.localScale = new Vector3(.9f, 2, .05f);
                root.SetActive(true);
            }
        }

        [Fact]
        public void CampusPlacesTheVillasWithTheirLightsAndNamesWhereThePlayerIs()
        {
            using var boot = new Boot("NativeCalmeTra");
            var walk = Walk;
            Assert.Equal(4, walk.villaBuildings.Length);
            Assert.All(new[] { "V01", "V02", "V03", "V04" }, id => Assert.Equal(walk.house.transform, GameObject.Find("Runtime Villa " + id).transform.parent));
            Assert.Equal(new Vector3(-18, 0, 70), GameObject.Find("Runtime Villa V02").transform.position);
            Assert.Equal(8, walk.villaBuildings.Sum(v => v.GetComponentsInChildren<Light>().Length));
            Assert.Contains("Coastal gardens", Boot.Screen);
            Place(-18, 70);
            Host.Seconds(.5f);
            Assert.Contains("V02 · Olive · Living floor", Boot.Screen);
            Assert.True(GameObject.Find("Actual villa light V02 Living").GetComponent<Light>().enabled);
            Assert.False(GameObject.Find("Actual villa light V03 Living").GetComponent<Light>().enabled);
        }

        [Fact]
        public void KeysWalkAndTurnThePlayerAndFameButtonLeaves()
        {
            using var boot = new Boot("NativeCalmeTra", 60, ("NativeFame", typeof(SceneProbe)));
            var player = Walk.avatar.transform;
            Host.Key(KeyCode.W, 60);
            Assert.InRange(player.position.z, 1.6f, 2f);
            Assert.Equal(0, player.position.y, 2);
            Host.Key(KeyCode.D, 54);
            Host.Key(KeyCode.W, 60);
            Assert.InRange(player.position.x, 1.6f, 2f);
            Assert.True(Host.Click("← Fame"));
            Host.Frames(2);
            Assert.Equal("NativeFame", Host.ActiveScene);
        }

        [Fact]
        public void PrivacyDoorTogglesWithEButStaysOpenWhileThePlayerIsInTheDoorway()
        {
            using var boot = new Boot("DoorVilla", 60, ("DoorVilla", typeof(DoorVillaScene)));
            var hinge = GameObject.Find("V01-L0-Kitchen interactive privacy hinge").transform;
            Assert.Equal(hinge, GameObject.Find("Kitchen door").transform.parent);
            Place(-35.5f, 64.67f);
            Host.Key(KeyCode.E);
            Assert.Contains("Step away from the doorway to close it", Boot.Screen);
            Host.Seconds(1);
            Assert.Equal(0, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
            Place(-35.5f, 63.2f);
            Host.Key(KeyCode.E);
            Host.Seconds(1);
            Assert.Equal(90, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
            Assert.DoesNotContain("Step away from the doorway to close it", Boot.Screen);
            Host.Key(KeyCode.E);
            Host.Seconds(1);
            Assert.Equal(0, Quaternion.Angle(hinge.localRotation, Quaternion.identity), 1);
        }

        [Fact]
        public void ShoreAuditLogsEachCaseAndEndsAtTheSpawn()
        {
            using var boot = new Boot("NativeCalmeTra");
            var audit = (IEnumerator)typeof(NovaWalk).GetMethod("ShoreAudit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Walk, null);
            Walk.StartCoroutine(audit);
            Host.Seconds(120);
            var cases = boot.Log.Where(l => l.StartsWith("NOVA_SHORE ")).ToList();
            Assert.Equal(14, cases.Count);
            Assert.StartsWith("NOVA_SHORE water-edge-drop True (0.00, 0.00, 112.", cases[12]);
            Assert.All(cases, c => Assert.EndsWith("contacts=Plane", c));
            Assert.True(Walk.avatar.transform.position.magnitude < .01f);
        }
    }
}
