using Braleno.Trip;
using Garrito.Universe;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Braleno.Meridian {
// The hyperloop from Meridian's hub into Eridan. The flight scene finds this object by name and knows the traveller came from the Universe hub.
public sealed class BralenoMeridian : MonoBehaviour {
    public const string ReturnName = "Meridian Return (Universe)";
    public static void Enter() {
        if(NativeNavigation.Busy) return;
        var glue = GameObject.Find(ReturnName);
        // Reuses a return object already present under this name, so repeated entries leave one;
        // it must outlive the load into the flight scene.
        if(!glue) glue = new GameObject(ReturnName, typeof(BralenoMeridian));
        DontDestroyOnLoad(glue);
        var trip = BralenoTrip.Request("meridian-" + System.Guid.NewGuid().ToString("N").Substring(0, 8), "meridian");
        // Only a refused trip reaches the lines below, and the object is then destroyed.
        if(BralenoTrip.Begin(trip, out var note)) return;
        Debug.LogWarning("BRALENO_TRIP_REFUSED " + note);
        Destroy(glue);
    }
    void OnEnable() { SceneManager.sceneLoaded += Loaded; }
    void OnDisable() { SceneManager.sceneLoaded -= Loaded; }
    /// <summary>
    /// Any scene load other than the flight scene ends this object.
    /// </summary>
    void Loaded(Scene scene, LoadSceneMode mode) { if(scene.name != BralenoTrip.Flight) Destroy(gameObject); }
    // The hub's "J у Врат — обратно в Меридиан": the flight's return gate leaves J to this object.
    void Update() {
        if(!Input.GetKeyDown(KeyCode.J)) return;
        var gate = FindAnyObjectByType<BralenoTripReturn>();
        if(gate && gate.NearGate) gate.Request();
    }
}
}
