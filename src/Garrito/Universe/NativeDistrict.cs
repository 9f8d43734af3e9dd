using System.Collections;
using UnityEngine;

namespace Garrito.Universe {
// A zone of Nova City: it streams in when the visitor comes near, visits it or the overview needs it, and is
// dropped again once the visitor is far away and nothing keeps it loaded.
public sealed class NativeDistrict : MonoBehaviour {
    const float Near = 60f;
    bool loading;
    public NativePlace Place { get; set; }
    public Transform Visitor { get; set; }
    public GameObject Instance { get; private set; }
    public bool KeepLoaded { get; set; }

    public IEnumerator EnsureLoaded() {
        while(loading) yield return null;
        if(Instance) yield break;
        loading = true;
        yield return null;
        var zone = new GameObject("Zone · " + Place.title); zone.transform.SetParent(transform, false);
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube); ground.name = "Zone ground";
        ground.transform.SetParent(zone.transform, false);
        ground.transform.position = Place.center + Vector3.down * .25f;
        ground.transform.localScale = new Vector3(Place.radius * 2f, .5f, Place.radius * 2f);
        zone.AddComponent<NativeVenue>();
        if(Place.id == "nova-hall") zone.AddComponent<NativeHall>();
        Instance = zone; loading = false;
    }

    void Update() {
        if(!Visitor || loading) return;
        var offset = Visitor.position - Place.center; offset.y = 0;
        if(!Instance && offset.magnitude < Place.radius + Near) StartCoroutine(EnsureLoaded());
        else if(Instance && !KeepLoaded && offset.magnitude > Place.radius + Near * 3) { Destroy(Instance); Instance = null; }
    }
}

// The venue of a loaded zone (Nova Hall's zone also holds the hall).
public sealed class NativeVenue : MonoBehaviour { }

// The coast beyond the city: the water and the shore that the coast districts stand on.
public sealed class NativeCityRegion : MonoBehaviour {
    public bool Ready { get; private set; }
    public Bounds CityBounds { get; private set; }

    public IEnumerator Load() {
        yield return null;
        var water = GameObject.CreatePrimitive(PrimitiveType.Quad); water.name = "Coastal water";
        Destroy(water.GetComponent<Collider>());
        water.transform.SetParent(transform, false);
        water.transform.SetPositionAndRotation(new Vector3(1250f, -1.2f, 100f), Quaternion.Euler(90f, 0f, 0f));
        water.transform.localScale = new Vector3(2600f, 1800f, 1f);
        var shore = GameObject.CreatePrimitive(PrimitiveType.Cube); shore.name = "Coastal shore";
        shore.transform.SetParent(transform, false);
        shore.transform.position = new Vector3(1250f, -.6f, 100f); shore.transform.localScale = new Vector3(1300f, 1f, 1300f);
        CityBounds = shore.GetComponent<Renderer>().bounds;
        Ready = true;
    }
}

// The city camera's coastal light: the haze thins as the camera rises over the city.
public sealed class NativeCoastalLighting : MonoBehaviour {
    void LateUpdate() {
        RenderSettings.fogDensity = Mathf.Lerp(.00019f, .00003f, transform.position.y / 600f);
    }
}
}
