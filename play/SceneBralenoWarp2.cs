using Braleno;
using Braleno.Trip;
using UnityEngine;

namespace Play
{
    // The scene asset of BralenoWarp2, the hyperloop, placed in code: the passenger ship with
    // NomadPassenger and its animator (rig and markers are prefab art, blank here), and the
    // passenger's eye as the camera.
    public sealed class SceneBralenoWarp2 : MonoBehaviour
    {
        void Awake()
        {
            var ship = new GameObject("Nomad Passenger");
            ship.SetActive(false);
            ship.AddComponent<BralenoShipAnimator>();
            var passenger = ship.AddComponent<NomadPassenger>();
            var eye = new GameObject(NomadPassenger.PassengerEye, typeof(Camera)) { tag = "MainCamera" };
            eye.transform.SetParent(ship.transform, false);
            eye.transform.localPosition = new Vector3(0f, 2f, 4f);
            passenger.passengerEye = eye.transform;
            ship.SetActive(true);
        }
    }
}
