using System;
using System.Linq;
using UnityEngine;

namespace Play
{
    // The NativeCalmeTra scene asset: the entry with its serialized prefab fields. The prefabs are art,
    // so each is a blank placeholder (kept under an inactive root, as prefab assets stay out of the
    // scene); the landscape is a flat ground on the world layer, and there is one villa per villa of
    // the villa data and a few demo actors, each with its (blank) model.
    public sealed class SceneNativeCalmeTra : MonoBehaviour
    {
        [Serializable] sealed class VillaList { public object[] villas = null; }

        void Awake()
        {
            var root = new GameObject("CalmeTra");
            root.SetActive(false);
            Fill(root.AddComponent<NativeCalmeTraEntry>());
            root.SetActive(true);
        }

        public static void Fill(NativeCalmeTraEntry entry)
        {
            var prefabs = new GameObject("Prefabs").transform;
            prefabs.gameObject.SetActive(false);
            GameObject Blank(string name) { var g = new GameObject(name); g.transform.SetParent(prefabs, false); return g; }
            foreach (var f in typeof(NativeCalmeTraEntry).GetFields().Where(f => f.FieldType == typeof(GameObject))) f.SetValue(entry, Blank(f.Name));
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.transform.SetParent(entry.landscape.transform, false); ground.transform.localScale = new Vector3(100, 1, 100); ground.layer = 8;
            int villas = JsonUtility.FromJson<VillaList>(Resources.Load<TextAsset>("VillaRuntime").text).villas.Length;
            entry.villas = Enumerable.Range(1, villas).Select(i => Blank("villa " + i)).ToArray();
            entry.demoActors = Enumerable.Range(1, 3).Select(i => { var actor = Blank("demo actor " + i); new GameObject("Model").transform.SetParent(actor.transform, false); return actor; }).ToArray();
        }
    }
}
