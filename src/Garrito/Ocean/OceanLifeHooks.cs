/*
 * Reads and writes members of an `OceanContext` by dotted path names through reflection, such as
 * "Weather.Storm". Callers can probe fields that may or may not exist, trying candidate paths in
 * order and falling back when none resolves. Paths are resolved against declared public instance
 * types and cached, and failed paths are cached as null. `OceanLifeMarker` uses the delegate
 * lookup to reach the context's map callbacks and builds a marker object of whatever type the add
 * callback expects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Garrito.Ocean {
public static class OceanLifeHooks
{
    /// <summary>
    /// Maps a path string to its member chain, or to null when some name didn't resolve.
    /// </summary>
    static readonly Dictionary<string, MemberInfo[]> paths = new Dictionary<string, MemberInfo[]>();

    static object Value(MemberInfo m, object owner)
    {
        if (m is FieldInfo field) return field.GetValue(owner);
        if (m is PropertyInfo property && property.CanRead) return property.GetValue(owner);
        return null;
    }

    static Type TypeOf(MemberInfo m)
    {
        if (m is FieldInfo field) return field.FieldType;
        if (m is PropertyInfo property) return property.PropertyType;
        return null;
    }

    static MemberInfo Member(Type t, string name)
    {
        // A field wins over a property of the same name; only public instance members are found.
        return (MemberInfo)t.GetField(name, BindingFlags.Instance | BindingFlags.Public)
            ?? t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
    }

    /// <summary>
    /// Walks the declared member types, so a member that exists only on a runtime subtype isn't
    /// found.
    /// </summary>
    static MemberInfo[] Path(string path)
    {
        if (paths.TryGetValue(path, out var cached)) return cached;
        var names = path.Split('.');
        var resolved = new List<MemberInfo>();
        var type = typeof(OceanContext);
        foreach (var name in names)
        {
            var member = type == null ? null : Member(type, name);
            if (member == null) { resolved = null; break; }
            resolved.Add(member);
            type = TypeOf(member);
        }
        return paths[path] = resolved?.ToArray();
    }

    static bool Resolve(OceanContext ctx, string path, out object owner, out MemberInfo leaf)
    {
        owner = null; leaf = null;
        var members = Path(path);
        if (ctx == null || members == null) return false;
        object value = ctx;
        // Example: for "Weather.Storm" the loop reads `ctx.Weather` as the owner, and `Storm` is
        // the leaf. A null at any step fails.
        for (int i = 0; i < members.Length - 1; i++)
        {
            value = Value(members[i], value);
            if (value == null) return false;
        }
        owner = value;
        leaf = members[members.Length - 1];
        return true;
    }

    public static float Float(OceanContext ctx, float fallback, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!Resolve(ctx, c, out object owner, out MemberInfo leaf)) continue;
            var value = Value(leaf, owner);
            // Only float or double values count; other types move on to the next candidate.
            if (value is float f) return f;
            if (value is double d) return (float)d;
        }
        return fallback;
    }

    public static bool SetFloat(OceanContext ctx, float value, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!Resolve(ctx, c, out object owner, out MemberInfo leaf)) continue;
            // Writes only members declared exactly as float, skipping readonly fields and
            // properties without a setter.
            if (leaf is FieldInfo field && field.FieldType == typeof(float) && !field.IsInitOnly) { field.SetValue(owner, value); return true; }
            if (leaf is PropertyInfo property && property.PropertyType == typeof(float) && property.CanWrite) { property.SetValue(owner, value); return true; }
        }
        return false;
    }

    public static bool Has(OceanContext ctx, params string[] candidates)
    {
        // A resolved member whose value is null counts as absent.
        foreach (var c in candidates) if (Resolve(ctx, c, out object owner, out MemberInfo leaf) && Value(leaf, owner) != null) return true;
        return false;
    }

    public static Delegate Delegate(OceanContext ctx, string name)
    {
        return Resolve(ctx, name, out object owner, out MemberInfo leaf) ? Value(leaf, owner) as Delegate : null;
    }

    public static Vector3 ResolveMove(OceanContext ctx, Vector3 prev, Vector3 next)
    {
        return ctx == null || ctx.ResolveMove == null ? next : ctx.ResolveMove(prev, next);
    }
}

/// A map marker for a creature, built against whatever marker type the context's MapAddMarker takes;
/// position and heading are refreshed on Tick when the marker holds plain values.
public sealed class OceanLifeMarker
{
    readonly string id, label, color, shape;
    readonly Func<Vector3> pos;
    readonly Func<float> heading;
    readonly List<Action> refresh = new List<Action>();
    object marker;
    public bool On { get; private set; }

    public OceanLifeMarker(string id, string label, string color, string shape, Func<Vector3> unityPos, Func<float> unityHeading = null)
    {
        this.id = id; this.label = label; this.color = color; this.shape = shape;
        pos = unityPos; heading = unityHeading;
    }

    public bool Add(OceanContext ctx)
    {
        // Calling again once added returns true without building a second marker.
        if (On) return true;
        var method = OceanLifeHooks.Delegate(ctx, "MapAddMarker");
        var parameters = method?.Method.GetParameters();
        // The callback must take exactly a string id and one marker argument; the marker's type
        // comes from that second parameter.
        if (method == null || parameters.Length != 2 || parameters[0].ParameterType != typeof(string)) return false;
        try
        {
            marker = Build(parameters[1].ParameterType);
            if (marker == null) return false;
            method.DynamicInvoke(id, marker);
            On = true;
            return true;
        }
        catch (Exception ex) { Debug.LogWarning("Thalassa life marker " + id + ": " + ex.Message); return false; }
    }

    public void Remove(OceanContext ctx)
    {
        if (!On) return;
        // The marker counts as off even when no matching remove callback exists to call.
        On = false;
        // Runs only when the stored delegate is exactly `Action<string>`.
        if (OceanLifeHooks.Delegate(ctx, "MapRemoveMarker") is Action<string> remove) remove(id);
    }

    public void Tick()
    {
        if (!On) return;
        foreach (var update in refresh) update();
    }

    object Build(Type t)
    {
        // A concrete type with a public parameterless constructor is needed, so `Activator` can
        // create it.
        if (t == typeof(object) || t.IsAbstract || t.IsInterface || t.GetConstructor(Type.EmptyTypes) == null) return null;
        var o = Activator.CreateInstance(t);
        void set(string name, object value)
        {
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            // A value is set only when it fits the member's type. Null never fits, so a null label
            // leaves the default.
            if (field != null && field.FieldType.IsInstanceOfType(value)) { field.SetValue(o, value); return; }
            var property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value)) property.SetValue(o, value);
        }
        Type type(string name)
        {
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            if (field != null) return field.FieldType;
            var property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            // Properties without a setter report no type, so they are never targeted.
            return property != null && property.CanWrite ? property.PropertyType : null;
        }
        set("Label", label);
        set("Shape", shape);
        set("Id", id);
        // A `Color` member gets the parsed value, for example "#ff8800". Otherwise the raw string
        // is tried.
        if (type("Color") == typeof(Color) && ColorUtility.TryParseHtmlString(color, out Color parsed)) set("Color", parsed);
        else set("Color", color);
        foreach (var n in new[] { "Pos", "Position" })
        {
            var kind = type(n);
            if (kind == null) continue;
            // A `Func` member reads live positions itself. A plain `Vector3` is a snapshot, so a
            // refresh action that `Tick` reruns is queued.
            if (kind == typeof(Func<Vector3>)) set(n, pos);
            else if (kind == typeof(Vector3))
            {
                set(n, pos());
                refresh.Add(() => set(n, pos()));
            }
        }
        // With no heading source, heading members are left at their defaults.
        if (heading != null)
        {
            var kind = type("Heading");
            if (kind == typeof(Func<float>)) set("Heading", heading);
            else if (kind == typeof(float))
            {
                set("Heading", heading());
                refresh.Add(() => set("Heading", heading()));
            }
        }
        return o;
    }
}
}
