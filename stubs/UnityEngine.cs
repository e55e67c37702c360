// Stand-in for the Unity engine's core (UnityEngine): objects, components, frames, time and maths.
// It is not Unity. It keeps just enough state for the plug-in's code to run outside the game: objects
// and components live in lists, `Engine.Frame` plays one frame (Start, Update, LateUpdate, coroutines),
// and a destroyed object compares equal to null as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object.Live and Engine.Coroutines are static lists that hold every object and every running
    /// coroutine for the whole process. Engine.Reset destroys the objects, empties both lists and
    /// rewinds Time and its scale.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, while Unity delays it until after the current
        /// Update loop; the rest of the frame already sees the object as null.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.destroyed = true;
            Live.Remove(o);
            if (o is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
            }
            else if (o is Component c && c.gameObject != null) c.gameObject.components.Remove(c);
        }
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)Clone(g, null);
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false; copy.name = original.name + "(Clone)";
            Live.Add(copy);
            return copy;
        }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject g = Clone(original, parent);
            g.transform.position = position;
            g.transform.rotation = rotation;
            return g;
        }

        static GameObject Clone(GameObject src, Transform parent)
        {
            var g = new GameObject(src.name + "(Clone)");
            g.layer = src.layer; g.tag = src.tag; g.active = src.active;
            g.transform.localScale = src.transform.localScale;
            g.transform.SetParent(parent);
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.MemberwiseClone();
                copy.destroyed = false; copy.gameObject = g; copy.started = false;
                Live.Add(copy);
                g.components.Add(copy);
                if (copy is MonoBehaviour mb) { Engine.Call(mb, "Awake"); Engine.Call(mb, "OnEnable"); }
            }
            foreach (Transform child in src.transform.children.ToArray())
            {
                GameObject cc = Clone(child.gameObject, g.transform);
                cc.name = child.gameObject.name;
                cc.transform.localPosition = child.localPosition;
            }
            return g;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        /// <summary>True for a prefab asset, which belongs to no scene.</summary>
        public bool isPrefab;
        /// <summary>
        /// Every object that is not a prefab reports one fixed scene named Level, unlike Unity,
        /// which gives the scene the object belongs to.
        /// </summary>
        public SceneManagement.Scene scene => new SceneManagement.Scene { name = isPrefab ? null : "Level", valid = !isPrefab };
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) { Engine.Call(mb, "Awake"); Engine.Call(mb, "OnEnable"); }
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>();
        /// <summary>
        /// Inactive children are searched by every overload, and includeInactive is ignored, while
        /// Unity skips inactive objects unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>(components.OfType<T>());
            foreach (Transform child in transform.children) list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return list.ToArray();
        }
        public bool CompareTag(string t) => tag == t;
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class Coroutine : YieldInstruction { internal IEnumerator routine; internal float waitUntil; internal object waitFor; }
    public class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine };
            Engine.Coroutines.Add((this, co));
            Engine.Step(this, co);
            return co;
        }
        public void StopCoroutine(Coroutine co) => Engine.Coroutines.RemoveAll(x => x.co == co);
        public void StopAllCoroutines() => Engine.Coroutines.RemoveAll(x => x.owner == this);
    }

    /// <summary>Plays the frames: what Unity's player loop does for the components of a scene.</summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour owner, Coroutine co)> Coroutines = new List<(MonoBehaviour, Coroutine)>();

        internal static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = null;
            // A private message of a base class counts too, as in Unity.
            for (Type t = mb.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(mb.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        /// <summary>Plays one frame of `dt` seconds.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Time.deltaTime = dt * Time.timeScale;
            var behaviours = Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in behaviours) if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (!b.destroyed) Call(b, "Update");
            foreach (var b in behaviours) if (!b.destroyed) Call(b, "LateUpdate");
            // Coroutines resume after LateUpdate here, while Unity resumes a plain yield after
            // Update and before LateUpdate.
            foreach (var (owner, co) in Coroutines.ToArray())
                if (!owner.destroyed && Coroutines.Contains((owner, co))) Step(owner, co);
        }

        /// <summary>Plays frames for `seconds`.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += dt) Frame(dt);
        }

        internal static void Step(MonoBehaviour owner, Coroutine co)
        {
            // Only an AsyncOperation is waited on here; a yielded Coroutine resumes on the next
            // frame, where Unity waits for it to finish.
            if (co.waitFor is AsyncOperation op && !op.isDone) return;
            if (Time.time < co.waitUntil) return;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e.ToString()); more = false; }
            if (!more) { Coroutines.Remove((owner, co)); return; }
            object y = co.routine.Current;
            co.waitFor = y;
            co.waitUntil = y is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        /// <summary>Destroys every object, as leaving the game would.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray()) if (o is GameObject) Object.Destroy(o);
            Object.Live.Clear();
            Coroutines.Clear();
            Time.time = Time.unscaledTime = 0f; Time.timeScale = 1f; Time.frameCount = 0;
        }
    }

    public static class Time
    {
        public static float time, deltaTime = 1f / 60f, unscaledTime, unscaledDeltaTime = 1f / 60f, timeScale = 1f;
        public static int frameCount;
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object m) => Write("Info", m);
        public static void LogWarning(object m) => Write("Warning", m);
        public static void LogError(object m) => Write("Error", m);
        static void Write(string level, object m)
        {
            string line = "[" + level + ":  Unity] " + m;
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    public static class Application
    {
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        /// <summary>
        /// Unloads nothing and returns an operation that is already done.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public static class Random
    {
        /// <summary>Seedable so that a run can be replayed.</summary>
        public static System.Random Source = new System.Random();
        public static float value => (float)Source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }
}
