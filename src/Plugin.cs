/*
 * Flattens a chosen GameObject into a spinning, self-propelled object. LibrarbyAPI.Deflate
 * attaches a Deflater, whose Awake strips the object's other behaviours, joints and animation and
 * gives it a Rigidbody with gravity off. Update then squashes its scale over seven seconds while
 * FixedUpdate pushes it forward and adds random spin. The plugin loads deflate.mp3 from its own
 * folder into LibrarbyAPI.DeflateClip in the background, and a Deflater plays that clip only if
 * loading has already finished. An optional debug key raycasts from the screen centre and deflates
 * whatever it hits.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Librarby
{
    public static class LibrarbyAPI
    {
        /// <summary>
        /// Stays null until LoadDeflateClip succeeds; only code in this assembly can set it.
        /// </summary>
        public static AudioClip DeflateClip { get; internal set; }

        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("Librarby");

        public static bool Deflate(GameObject target)
        {
            if (target == null) return false;
            // An object already carrying a Deflater is left alone and reported as false, so each
            // object deflates at most once.
            if (target.GetComponent<Deflater>() != null) return false;
            target.AddComponent<Deflater>();
            Log.LogInfo($"{target.name} deflated!");
            return true;
        }
    }

    /// <summary>
    /// Runs until Finish, then stays attached with its final flattened scale and gravity on.
    /// </summary>
    public class Deflater : MonoBehaviour
    {
        private const float Duration = 7f;
        private const float MinYScale = 0.001f;
        private const float XZStretch = 1.5f;

        private const float Thrust = 150f;

        private const float FlightDrag = 1f;
        private const float AngularDrag = 0.05f;
        
        private const float WobbleInterval = 0.125f;

        private const float WobbleStart = 0.1f;
        private const float WobbleMax = 1f;
        private Rigidbody rb;
        private Vector3 startScale;
        private Vector3 endScale;
        private float elapsed;

        private float wobbleTimer;
        private bool finished;

        private void Awake()
        {
            // The AudioSource is added after this loop, so it stays enabled and can play.
            foreach (var b in GetComponents<Behaviour>())
                if (b != this) b.enabled = false;
            foreach (var anim in GetComponentsInChildren<Animator>())
                anim.enabled = false;

            var clip = LibrarbyAPI.DeflateClip;
            if (clip != null)
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = false;
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.minDistance = 5f;
                source.maxDistance = 100f;
                source.volume = 1f;
                source.Play();
            }

            int limbLayer = LayerMask.NameToLayer("Limb");
            // Tries both spellings of the layer name; if neither exists the layers are left
            // unchanged.
            if (limbLayer < 0) limbLayer = LayerMask.NameToLayer("limb");
            if (limbLayer >= 0)
            {
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = limbLayer;
            }

            // Only enabled colliders are returned here, while the loop below still re-enables each
            // one it gets and turns off trigger mode.
            var colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
            {
                // Non-convex mesh colliders can't be used on a non-kinematic Rigidbody, hence
                // convex here and in the loop below.
                if (GetComponent<MeshFilter>() != null)
                    gameObject.AddComponent<MeshCollider>().convex = true;
                else
                    gameObject.AddComponent<BoxCollider>();
            }
            else
            {
                foreach (var col in colliders)
                {
                    col.enabled = true;
                    col.isTrigger = false;
                    if (col is MeshCollider meshCol && !meshCol.convex)
                        meshCol.convex = true;
                }
            }

            foreach (var joint in GetComponents<Joint>())
                Destroy(joint);

            rb = GetComponent<Rigidbody>();
            if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.constraints = RigidbodyConstraints.None;
            rb.freezeRotation = false;
            rb.mass = 1f;
            rb.drag = FlightDrag;
            rb.angularDrag = AngularDrag;
            rb.useGravity = false;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            startScale = transform.localScale;
            // For a start scale of (1, 1, 1), the target is (1.5, 0.001, 1.5): wider on X and Z,
            // almost flat on Y.
            endScale = new Vector3(startScale.x * XZStretch, MinYScale, startScale.z * XZStretch);
        }

        private void Update()
        {
            if (finished) return;

            elapsed += Time.deltaTime;
            // Progress runs from 0 to 1 over Duration; for example, at 3.5 s, t is 0.5, SmoothStep
            // returns 0.5, and the scale from (1, 1, 1) is (1.25, 0.5005, 1.25).
            float t = Mathf.Clamp01(elapsed / Duration);
            float ease = Mathf.SmoothStep(0f, 1f, t);

            transform.localScale = new Vector3(
                Mathf.Lerp(startScale.x, endScale.x, ease),
                Mathf.Lerp(startScale.y, endScale.y, ease),
                Mathf.Lerp(startScale.z, endScale.z, ease)
            );

            if (t >= 1f) Finish();
        }

        private void FixedUpdate()
        {
            if (finished) return;

            // Thrust follows the object's current facing, so the random spin below keeps changing
            // the direction of travel.
            rb.AddForce(transform.forward * Thrust, ForceMode.Force);

            wobbleTimer += Time.fixedDeltaTime;
            // A loop rather than an if, so a fixed step longer than WobbleInterval still applies
            // every kick that is due.
            while (wobbleTimer >= WobbleInterval)
            {
                wobbleTimer -= WobbleInterval;

                // Uses elapsed from Update, so the kicks grow with the shrink; at 3.5 s each one
                // has strength 0.55.
                float ramp = Mathf.Clamp01(elapsed / Duration);
                float intensity = Mathf.Lerp(WobbleStart, WobbleMax, ramp);
                rb.AddTorque(Random.onUnitSphere * intensity, ForceMode.VelocityChange);
            }
        }

        private void Finish()
        {
            finished = true;
            // Drag stays at FlightDrag after thrust stops, so the flattened object falls under
            // gravity but more slowly than with no drag.
            rb.useGravity = true;
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class LibrarbyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.peldaria.librarby";
        public const string PluginName = "Librarby";
        public const string PluginVersion = "0.1.0";
        private const string DeflateDebugSection = "Debug.Deflate";

        private ConfigEntry<bool> testKeybindEnabled;
        private ConfigEntry<KeyCode> testKey;

        private void Awake()
        {
            // Keeps the plugin's GameObject out of the hierarchy view and out of saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            testKeybindEnabled = Config.Bind(
                DeflateDebugSection, "EnableTestKeybind", false,
                "If true, pressing the test key deflates whatever you're aiming at.");
            testKey = Config.Bind(
                DeflateDebugSection, "TestKey", KeyCode.F6,
                "Key that triggers the deflate test.");

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");

            StartCoroutine(LoadDeflateClip());
        }
        private IEnumerator LoadDeflateClip()
        {
            // Looks for the clip next to the plugin's own DLL.
            string path = Path.Combine(Path.GetDirectoryName(Info.Location), "deflate.mp3");
            if (!File.Exists(path))
            {
                Logger.LogWarning($"deflate.mp3 not found at {path}");
                yield break;
            }

            // UnityWebRequest needs a URL, so the local path is turned into a file URI.
            string url = new System.Uri(path).AbsoluteUri;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.isNetworkError || req.isHttpError)
                {
                    Logger.LogError($"Failed to load deflate.mp3: {req.error}");
                    yield break;
                }
                // Objects deflated before this line run without sound.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = "deflate";
                LibrarbyAPI.DeflateClip = clip;
                Logger.LogInfo("Loaded deflate.mp3");
            }
        }

        private void Update()
        {
            if (!testKeybindEnabled.Value) return;
            if (!Input.GetKeyDown(testKey.Value)) return;

            Logger.LogInfo("Test key pressed");

            var cam = Camera.main;
            if (cam == null)
            {
                Logger.LogWarning("Camera.main is null, falling back to first enabled camera");
                foreach (var c in Camera.allCameras)
                    if (c.enabled) { cam = c; break; }
            }

            if (cam == null)
            {
                Logger.LogError("No camera found");
                return;
            }

            // The viewport centre is the crosshair; the ray reaches 200 units, tests every layer
            // and skips trigger colliders.
            var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (Physics.Raycast(ray, out var hit, 200f, ~0, QueryTriggerInteraction.Ignore))
                LibrarbyAPI.Deflate(hit.collider.gameObject);
            else
                Logger.LogInfo("Nothing under the crosshair");
        }
    }
}
