using Braleno;
using UnityEngine;

namespace Play
{
    // The scene asset of BralenoFlight, placed in code: the ship «Странник» (FlightShip, its keys,
    // PlayerCombat, BralenoShipAnimator; the rig is prefab art, blank here) with its chase camera,
    // the HUD, the bodies with their ids and a few pirates. Meshes are blank placeholders.
    public sealed class SceneBralenoFlight : MonoBehaviour
    {
        void Awake()
        {
            var ship = new GameObject("Strannik");
            ship.SetActive(false);
            ship.AddComponent<FlightShip>();
            ship.AddComponent<FlightKeys>();
            ship.AddComponent<PlayerCombat>();
            ship.AddComponent<BralenoShipAnimator>();
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            cam.GetComponent<Camera>().farClipPlane = 100000f;
            cam.transform.SetParent(ship.transform, false);
            cam.transform.localPosition = new Vector3(0f, 8f, -30f);
            ship.SetActive(true);

            new GameObject("Flight HUD").AddComponent<FlightHud>();

            Body("gate-crossroads", new Vector3(0f, 0f, 20000f), PrimitiveType.Cylinder, new Vector3(600f, 20f, 600f), new Vector3(0f, 200f, 0f));
            Body("crossroads", new Vector3(2500f, 300f, 23000f), PrimitiveType.Sphere, Vector3.one * 300f, Vector3.zero);

            var pirates = new[] { new Vector3(300f, 60f, 2000f), new Vector3(-500f, 120f, 2400f), new Vector3(900f, -80f, 3200f) };
            for (int i = 0; i < pirates.Length; i++)
            {
                var pirate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pirate.name = "Pirate " + (i + 1);
                pirate.transform.position = pirates[i];
                pirate.AddComponent<PirateShip>();
            }
        }

        static void Body(string id, Vector3 at, PrimitiveType shape, Vector3 size, Vector3 offset)
        {
            var body = new GameObject(id);
            body.transform.position = at;
            body.AddComponent<FlightBody>().id = id;
            var art = GameObject.CreatePrimitive(shape);
            art.transform.SetParent(body.transform, false);
            art.transform.localPosition = offset;
            art.transform.localScale = size;
        }
    }
}
