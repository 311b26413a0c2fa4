// Stand-in for the Unity engine and the BepInEx 5 loader, only to build and run the plugin here:
// what src/Plugin.cs calls, plus Scene, Input.Pressed and the fields a host sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave }
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum RigidbodyConstraints { None }
    public enum CollisionDetectionMode { Continuous }
    public enum ForceMode { Force, VelocityChange }
    public enum QueryTriggerInteraction { Ignore }
    public enum AudioType { MPEG }

    public static class Scene
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        private static float fixedTime;

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            for (fixedTime += deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
                Running().ForEach(b => b.Send("FixedUpdate"));
            Running().ForEach(b => b.Send("Update"));
            Running().ForEach(b => b.Routines.RemoveAll(r => !r.MoveNext()));
            Input.Pressed.Clear();
        }

        internal static List<T> All<T>() => Objects.FindAll(o => o.activeSelf).SelectMany(o => o.GetComponents<T>()).ToList();
        private static List<MonoBehaviour> Running() => All<MonoBehaviour>().FindAll(b => b.enabled);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Ray { public Vector3 origin, direction; }
    public struct RaycastHit { public Collider collider; }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static float Lerp(float a, float b, float t) => a * (1f - Clamp01(t)) + b * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) => Lerp(from, to, Clamp01(t) * Clamp01(t) * (3f - 2f * Clamp01(t)));
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static Vector3 onUnitSphere => Point(Source.NextDouble() * 2 - 1, Source.NextDouble() * 2 * Math.PI);

        private static Vector3 Point(double z, double angle) =>
            new Vector3((float)(Math.Sqrt(1 - z * z) * Math.Cos(angle)), (float)(Math.Sqrt(1 - z * z) * Math.Sin(angle)), (float)z);
    }

    public static class Time { public static float deltaTime, fixedDeltaTime = 0.02f; }

    public static class LayerMask
    {
        public static readonly List<string> Layers = new List<string> { "Default" };
        public static int NameToLayer(string layerName) => Layers.IndexOf(layerName);
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Physics
    {
        // A collider is a sphere as wide as its object's largest scale.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            // The layerMask and queryTriggerInteraction arguments are ignored here, and every
            // enabled non-trigger collider is tested, unlike Unity, which only hits colliders on
            // layers in the mask.
            foreach (var col in Scene.All<Collider>().FindAll(c => c.enabled && !c.isTrigger))
            {
                var s = col.transform.localScale;
                var d = col.transform.position + ray.origin * -1f;
                float along = Vector3.Dot(d, ray.direction), radius = Math.Max(s.x, Math.Max(s.y, s.z)) / 2f;
                if (along < 0f || along > maxDistance || Vector3.Dot(d, d) - along * along > radius * radius) continue;
                maxDistance = along;
                hitInfo.collider = col;
            }
            return hitInfo.collider != null;
        }
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// This stub removes a component at once and does nothing for a GameObject, unlike Unity,
        /// which destroys either one at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => (obj as Component)?.gameObject.Components.Remove((Component)obj);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            includeInactive || gameObject.activeSelf
                ? GetComponents<T>().Concat(Scene.Objects.Where(o => o.transform.parent == transform)
                    .SelectMany(o => o.transform.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        public Transform parent;
        public Vector3 position, localScale = new Vector3(1f, 1f, 1f), forward = new Vector3(0f, 0f, 1f);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> Routines = new List<IEnumerator>();

        /// <summary>
        /// This stub runs the routine to its first yield at once, then Scene.Frame advances it once
        /// per frame whatever it yields, unlike Unity, which waits on yielded instructions such as
        /// WaitForSeconds.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) Routines.Add(routine); }
    }

    public class Camera : Behaviour
    {
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Scene.All<Camera>().FindAll(c => c.enabled).ToArray();

        /// <summary>
        /// pos is ignored, so the ray always leaves the camera's position along its forward, unlike
        /// Unity, which aims through the given viewport point.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 pos) => new Ray { origin = transform.position, direction = transform.forward };
    }

    public class Animator : Behaviour { }
    public class MeshFilter : Component { }
    public class Joint : Component { }
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake, isPlaying;
        public float spatialBlend, minDistance, maxDistance, volume;
        public void Play() => isPlaying = true;
    }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { public bool convex; }

    public class Rigidbody : Component
    {
        public bool isKinematic, freezeRotation, useGravity = true;
        public float mass = 1f, drag, angularDrag;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity, angularVelocity;

        /// <summary>
        /// Velocity changes at once, and no step in this stub ever moves the transform or applies
        /// gravity or drag, unlike Unity's physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += Change(torque, mode);
        private Vector3 Change(Vector3 push, ForceMode mode) => mode == ForceMode.Force ? push * (Time.fixedDeltaTime / mass) : push;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        internal string url;
        public bool isNetworkError, isHttpError;
        public string error;

        public UnityWebRequest SendWebRequest()
        {
            // This stub reads a local file synchronously and keeps no bytes, and only an
            // IOException sets the error fields, unlike Unity, which downloads asynchronously.
            try { File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (IOException e) { isNetworkError = true; error = e.Message; }
            return this;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    /// <summary>
    /// Always returns a new empty clip, whatever was read, unlike Unity, which decodes the
    /// downloaded audio.
    /// </summary>
    public static class DownloadHandlerAudioClip { public static AudioClip GetContent(UnityWebRequest www) => new AudioClip(); }
}

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public class PluginInfo { public string Location; }

    // Set up as the loader does, with the config file under the working directory.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public readonly ManualLogSource Logger;
        public readonly ConfigFile Config;
        public readonly PluginInfo Info;

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile("BepInEx/config/" + meta.GUID + ".cfg");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { public T Value; }

    public class ConfigFile
    {
        private readonly string path;
        private readonly FileIniDataParser parser = new FileIniDataParser();
        private readonly IniData data;

        public ConfigFile(string path)
        {
            this.path = path;
            data = File.Exists(path) ? parser.ReadFile(path) : new IniData();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (data[section][key] == null)
            {
                data[section][key] = defaultValue.ToString();
                data[section].GetKeyData(key).Comments.Add(" " + description);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                parser.WriteFile(path, data);
            }
            return new ConfigEntry<T> { Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(data[section][key]) };
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger { public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource { Source = sourceName }; }

    public class ManualLogSource
    {
        internal string Source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{Source}] {data}");
    }
}
