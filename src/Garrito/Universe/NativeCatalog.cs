using System;
using UnityEngine;

namespace Garrito.Universe {
// The Meridian catalog (Resources/Native/catalog.json): the realm, its planets, the transit routes between them and the places of Nova City.
[Serializable]
public sealed class NativeCatalog {
    public NativeRealm realm;
    public NativePlanet[] planets;
    public NativeRoute[] routes;
    public NativePlace[] city;
    public static NativeCatalog Read() => JsonUtility.FromJson<NativeCatalog>(Resources.Load<TextAsset>("Native/catalog").text);
}

[Serializable] public sealed class NativeRealm { public string name, universe; }

[Serializable]
public sealed class NativePlanet {
    public string id, title, description, color, resource;
    public Vector3 position;
    public float displayScale, radius;
    public bool emerging;
}

[Serializable] public sealed class NativeRoute { public string id, from, to, kind; }

[Serializable]
public sealed class NativePlace {
    public string id, title;
    public Vector3 entry, center;
    public float radius;
}
}
