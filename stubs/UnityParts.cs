// Stand-in for the Unity engine's parts (UnityEngine, UnityEngine.AI, TMPro, Unity.Collections):
// box colliders and the physics queries over them, a nav-mesh agent that walks straight to its
// destination, and holders for rendering, audio, UI text and the camera. Audio is not played:
// PlayOneShot prints the clip's name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The collider's box in world space; rotation is ignored.
        internal bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            var middle = transform.TransformPoint(center);
            var half = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { middle.x - Math.Abs(half.x), middle.y - Math.Abs(half.y), middle.z - Math.Abs(half.z) };
            float[] hi = { middle.x + Math.Abs(half.x), middle.y + Math.Abs(half.y), middle.z + Math.Abs(half.z) };
            // near starts at 0, so a ray whose origin lies inside a box hits it at distance 0,
            // unlike Unity, where a raycast does not detect a collider it starts inside.
            float near = 0f, far = maxDistance;
            distance = 0f;
            for (var axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-7f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                    continue;
                }
                var t1 = (lo[axis] - o[axis]) / d[axis];
                var t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var line = end - start;
            return Cast(start, line.normalized, line.magnitude, layerMask, queryTriggerInteraction).Any();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction.normalized, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            // Only BoxCollider objects are tested, so a CharacterController or any other collider
            // is never hit here, unlike Unity, whose queries test every collider type.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || !box.gameObject.activeInHierarchy) continue;
                if (box.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (box.Hit(origin, direction, maxDistance, out var distance))
                    yield return new RaycastHit { collider = box, distance = distance };
            }
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, where a shader that cannot be found
        /// gives null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        internal float[] samples;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;

        public void PlayOneShot(AudioClip clip, float volumeScale) => Engine.Print("SOUND: " + clip.name);
    }

    public class Camera : Behaviour { }

    public class CanvasGroup : Behaviour { }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Always true here, unlike Unity, where isGrounded reflects whether the last Move touched
        /// ground.
        /// </summary>
        public bool isGrounded => true;
    }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    // There is no real nav mesh: every point is on it.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    // Each frame it walks its object straight toward the destination at speed, facing its motion.
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3? destination;

        public float radius, height, baseOffset, acceleration, angularSpeed, stoppingDistance, speed;
        public bool autoBraking;
        public ObstacleAvoidanceType obstacleAvoidanceType;

        public bool isOnNavMesh => true;
        public bool pathPending => false;
        public float remainingDistance => destination.HasValue ? Vector3.Distance(transform.position, destination.Value) : 0f;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            destination = null;
            return true;
        }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        /// <summary>
        /// Moves at constant speed and snaps the rotation at once, ignoring acceleration,
        /// angularSpeed, stoppingDistance and autoBraking, unlike Unity's agent, which uses all of
        /// them.
        /// </summary>
        internal void Move(float deltaTime)
        {
            if (!destination.HasValue) return;
            var toTarget = destination.Value - transform.position;
            var step = speed * deltaTime;
            if (toTarget.magnitude <= step)
            {
                transform.position = destination.Value;
                destination = null;
            }
            else
                transform.position += toTarget.normalized * step;
            if (new Vector2(toTarget.x, toTarget.z).magnitude > 1e-4f)
                transform.rotation = Quaternion.LookRotation(new Vector3(toTarget.x, 0f, toTarget.z));
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true, raycastTarget = true;
        public TextOverflowModes overflowMode;
        public string text = "";
        public UnityEngine.Color color;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
