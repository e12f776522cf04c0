// Stand-in for the engine: only the UnityEngine members that the game's scripts call, and the few
// that a host needs to build the scene and drive it. Nothing is rendered, simulated or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public enum KeyCode { Q, Space, LeftArrow, RightArrow, UpArrow, DownArrow }

    public class Object
    {
        public string name;

        /// <summary>
        /// Copies a GameObject and its children into the scene, naming the copy as the engine does.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = Copy(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name) { tag = original.tag };
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (var child in original.transform.children)
            {
                Copy(child.gameObject).transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Takes the object and its children out of the scene when the frame ends.
        /// </summary>
        public static void Destroy(GameObject obj) => GameObject.destroyed.Add(obj);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();
        public string tag = "Untagged";
        bool active = true;
        public readonly Transform transform;

        /// <summary>
        /// A new object goes straight into the scene.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            scene.Add(this);
        }

        /// <summary>
        /// Empties the scene, so that a host can build a new one.
        /// </summary>
        public static void ClearScene() => scene.Clear();

        /// <summary>
        /// Ends a frame for a host: what Destroy was given leaves the scene with its children.
        /// </summary>
        public static void EndFrame()
        {
            foreach (var obj in destroyed)
            {
                Remove(obj);
            }
            destroyed.Clear();
        }

        static void Remove(GameObject obj)
        {
            scene.Remove(obj);
            foreach (var child in obj.transform.children)
            {
                Remove(child.gameObject);
            }
        }

        public void SetActive(bool value) => active = value;

        /// <summary>
        /// Only active objects are found, here and in FindGameObjectWithTag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => scene.Where(o => o.active && o.tag == tag).ToArray();

        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
    }

    public class Transform
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent;
        public readonly GameObject gameObject;
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);

        internal Transform(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Position in the world: the parent's position plus localPosition (no rotation or scale).
        /// </summary>
        public Vector3 position
        {
            get
            {
                var p = parent == null ? Vector3.zero : parent.position;
                return new Vector3(p.x + localPosition.x, p.y + localPosition.y, p.z + localPosition.z);
            }
            set
            {
                var p = parent == null ? Vector3.zero : parent.position;
                localPosition = new Vector3(value.x - p.x, value.y - p.y, value.z - p.z);
            }
        }

        /// <summary>
        /// Unlike the engine's, keeps localPosition rather than the position in the world.
        /// </summary>
        public void SetParent(Transform parent)
        {
            this.parent = parent;
            parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// Calls the script's message by name, private or not, as the engine does.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method.Invoke(this, value == null ? null : new[] { value });
        }
    }

    /// <summary>
    /// No physics runs: forces add straight to velocity and angularVelocity, and the host moves the body.
    /// </summary>
    public class Rigidbody
    {
        public Vector3 position;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;

        public void AddForce(float x, float y, float z) =>
            velocity = new Vector3(velocity.x + x, velocity.y + y, velocity.z + z);

        public void AddTorque(float x, float y, float z) =>
            angularVelocity = new Vector3(angularVelocity.x + x, angularVelocity.y + y, angularVelocity.z + z);
    }

    /// <summary>
    /// There is no sound device: Play counts the plays.
    /// </summary>
    public class AudioSource
    {
        public int timesPlayed;

        public void Play() => timesPlayed++;
    }

    public class Collision
    {
        public readonly GameObject gameObject;

        public Collision(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }
    }

    public static class Input
    {
        /// <summary>
        /// The keys that the host holds down for the current step.
        /// </summary>
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
    }

    public static class Application
    {
        public static event Action quitting;

        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text;
    }
}
