// Stand-in for the Unity engine: only the members that PromiseSuit and its example use. There is
// no scene hierarchy, so an object's children are the object itself, and Engine.Frame is the
// engine's frame, which the host calls.
namespace UnityEngine;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

public class Object {
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    internal static readonly List<MonoBehaviour> live = new();
    public string name;
    private bool destroyed;

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    public static void Destroy(Object o) {
        if (!o) {
            return;
        }
        // Destruction takes effect here and OnDestroy runs at once, unlike Unity, where Destroy
        // only marks the object, which goes, with its OnDestroy, after the current frame's update
        // loop.
        o.destroyed = true;
        if (o is GameObject gameObject) {
            gameObject.components.ToList().ForEach(Destroy);
        } else if (o is Component component) {
            component.gameObject?.components.Remove(component);
            if (component is MonoBehaviour behaviour && live.Remove(behaviour)) {
                Message(behaviour, "OnDestroy");
            }
        }
    }

    /// <summary>A copy with new components, which take only the fields that the engine serializes.</summary>
    public static GameObject Instantiate(GameObject original) {
        GameObject copy = new GameObject(original.name + "(Clone)");
        foreach (Component component in original.components) {
            Component made = (Component)Activator.CreateInstance(component.GetType(), true);
            for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType) {
                foreach (FieldInfo field in type.GetFields(Members)) {
                    // Field values are copied as they are, so a reference to an object inside the
                    // original still points at the original, unlike Unity, which points such
                    // references at the matching objects of the copy.
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) &&
                        !field.IsDefined(typeof(NonSerializedAttribute))) {
                        field.SetValue(made, field.GetValue(component));
                    }
                }
            }
            made.gameObject = copy;
            copy.components.Add(made);
        }
        copy.components.ForEach(Wake);
        return copy;
    }

    internal static void Wake(Component component) {
        if (component is MonoBehaviour behaviour) {
            live.Add(behaviour);
            // Awake and OnEnable run whatever Application.isPlaying and enabled say, unlike Unity,
            // which in edit mode sends them only to scripts marked ExecuteAlways and sends
            // OnEnable only to enabled ones.
            Message(behaviour, "Awake");
            Message(behaviour, "OnEnable");
        }
    }

    /// <summary>Calls the engine's message by name, private or inherited, as the engine does.</summary>
    internal static void Message(Object target, string method) {
        for (Type type = target.GetType(); type != null; type = type.BaseType) {
            MethodInfo found = type.GetMethod(method, Members, Type.EmptyTypes);
            if (found != null) {
                found.Invoke(target, null);
                return;
            }
        }
    }
}

public sealed class GameObject : Object {
    internal readonly List<Component> components = new();

    public GameObject(string name) {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type) {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        Wake(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component {
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class Light : Behaviour {
    public float intensity = 1f;
}

public sealed class Material : Object {
    public Material(string name) {
        this.name = name;
    }
}

public sealed class SkinnedMeshRenderer : Component {
    public Material[] sharedMaterials = Array.Empty<Material>();
    private readonly Dictionary<int, Dictionary<int, float>> blocks = new();

    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
        properties.values = new(blocks.GetValueOrDefault(materialIndex) ?? new());
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
        blocks[materialIndex] = new(properties.values);
    }
}

public sealed class MaterialPropertyBlock {
    internal Dictionary<int, float> values = new();

    public void SetFloat(int nameID, float value) => values[nameID] = value;

    public float GetFloat(int nameID) => values.GetValueOrDefault(nameID);

    public bool HasFloat(int nameID) => values.ContainsKey(nameID);
}

public static class Shader {
    private static readonly Dictionary<string, int> ids = new();

    public static int PropertyToID(string name) {
        if (!ids.TryGetValue(name, out int id)) {
            ids[name] = id = ids.Count;
        }
        return id;
    }
}

public static class Time {
    public static float unscaledTime;
}

public static class Application {
    public static bool isPlaying = true;
}

public sealed class AssetBundle : Object {
    private static readonly Dictionary<string, AssetBundle> files = new();
    private readonly Dictionary<string, Object> assets = new();

    /// <summary>The host's part: puts in an asset that the bundle file of this name would hold.</summary>
    public static void Put(string fileName, Object asset) {
        if (!files.TryGetValue(fileName, out AssetBundle bundle)) {
            files[fileName] = bundle = new AssetBundle();
        }
        bundle.assets[asset.name] = asset;
    }

    public static AssetBundle LoadFromFile(string path) => files.GetValueOrDefault(Path.GetFileName(path));

    public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;
}

public sealed class ExecuteAlways : Attribute { }

public sealed class DefaultExecutionOrder : Attribute {
    public DefaultExecutionOrder(int order) { }
}

public sealed class SerializeField : Attribute { }

/// <summary>The engine's frame, for the host to call.</summary>
public static class Engine {
    public static void Frame(float seconds) {
        Time.unscaledTime += seconds;
        foreach (string message in new[] { "Update", "LateUpdate" }) {
            foreach (MonoBehaviour behaviour in Object.live.ToArray()) {
                if (behaviour && behaviour.enabled) {
                    Object.Message(behaviour, message);
                }
            }
        }
        Keyboard.current.pressed.Clear();
    }
}
