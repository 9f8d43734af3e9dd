using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Braleno.Trip
{
    [Serializable]
    public class TripRequest
    {
        public string tripId;
        public string origin;
        public string destination;
        public string shipId;
        public string returnUrl;
        public string returnMode;            // "hub": back to the Universe hub; "lab": a build without it

        public override string ToString() =>
            $"trip={tripId} from={origin} to={destination} ship={shipId} mode={returnMode} return={returnUrl}";
    }

    [Serializable]
    public class TripInfo
    {
        public TripRequest request;
        public TripLeg leg;
    }

    /// <summary>
    /// The trip between Meridian and Eridan. Begin flies out to BralenoFlight (Outbound → InBraleno);
    /// Return rides the hyperloop BralenoWarp2, where the passenger ship opens its warp
    /// (Returning → Arrived), then goes back to the hub, or to the web page that wants the traveller.
    /// </summary>
    public static class BralenoTrip
    {
        public const string Flight = "BralenoFlight", Hyperloop = "BralenoWarp2", Hub = "Universe";
        public const float RideSeconds = 6f;

        public static TripInfo Current { get; private set; }
        public static bool InUniverse => Current != null && Current.request.returnMode == "hub";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Current = null;

        public static bool InBuild(string scene) => Application.CanStreamedLevelBeLoaded(scene);

        public static TripRequest Request(string tripId, string origin) => new TripRequest
        {
            tripId = tripId,
            origin = origin,
            destination = "braleno",
            shipId = "nomad",
            returnMode = InBuild(Hub) ? "hub" : "lab",
        };

        // A return page of this site only: a rooted path, never another host ("//host", "/\host") or a scheme.
        public static bool WebPathAllowed(string url) =>
            !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));

        public static string Validate(TripRequest r)
        {
            if (r == null || string.IsNullOrEmpty(r.tripId)) return "no trip id";
            if (r.destination != "braleno") return "unknown destination " + r.destination;
            if (r.shipId != "nomad") return "unknown ship " + r.shipId;
            if (r.returnMode != "hub" && r.returnMode != "lab") return "unknown return mode " + r.returnMode;
            if (!string.IsNullOrEmpty(r.returnUrl) && !WebPathAllowed(r.returnUrl)) return "return not whitelisted";
            return null;
        }

        public static bool Begin(TripRequest r, out string note)
        {
            note = Validate(r);
            if (note == null && !InBuild(Flight)) note = Flight + " not in the build";
            if (note != null) return false;
            Current = new TripInfo { request = r };
            Hook();
            if (SceneManager.GetActiveScene().name == Flight) Leg(TripLeg.InBraleno);
            else { Leg(TripLeg.Outbound); SceneManager.LoadSceneAsync(Flight); }
            return true;
        }

        public static bool Return(out string why)
        {
            why = !InBuild(Hyperloop) ? Hyperloop + " not in the build"
                : Current != null && Current.leg == TripLeg.Returning ? "already returning" : null;
            if (why != null) return false;
            // A flight entered straight, with no trip behind it, returns as a local one.
            if (Current == null || Current.leg == TripLeg.Arrived) Current = new TripInfo { request = Request("local", "braleno") };
            Hook();
            Leg(TripLeg.Returning);
            SceneManager.LoadSceneAsync(Hyperloop);
            return true;
        }

        static void Hook()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (Current == null) return;
            if (scene.name == Flight && Current.leg == TripLeg.Outbound) Leg(TripLeg.InBraleno);
            else if (scene.name == Hyperloop && Current.leg == TripLeg.Returning) new GameObject("Hyperloop Ride", typeof(Ride));
        }

        static void Leg(TripLeg leg)
        {
            Current.leg = leg;
            Debug.Log("BRALENO_TRIP " + leg + " " + Current.request);
        }

        static void Arrive()
        {
            Leg(TripLeg.Arrived);
            if (BralenoTripWeb.WantsWebReturn(Current)) BralenoTripWeb.NavigateBack(Current);
            else if (Current.request.returnMode == "hub") SceneManager.LoadSceneAsync(Hub);
        }

        /// <summary>The ride through the tube: the passenger ship opens its warp, cruises, and the trip arrives.</summary>
        sealed class Ride : MonoBehaviour
        {
            IEnumerator Start()
            {
                var ship = FindAnyObjectByType<NomadPassenger>();
                if (ship) ship.SetWarp(1f);
                yield return new WaitForSeconds(RideSeconds);
                if (ship) ship.SetWarp(0f);
                Arrive();
            }
        }
    }
}
