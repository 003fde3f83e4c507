// Stand-in for the Unity engine: the frame loop, time, coroutines, scenes, logging and input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Stand-in only: drives frames the way the engine's player loop does.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal static string pendingScene;

        public const float Step = 1f / 60f;

        internal static IEnumerable<GameObject> Live()
        {
            // A copy: messages may create or destroy objects while it is walked.
            return objects.ToList();
        }

        // One frame of `seconds` real time: scene loaded, Start, Update, coroutines, LateUpdate, destroys.
        public static void Frame(float seconds = Step)
        {
            Time.Advance(seconds);
            if (pendingScene != null)
            {
                pendingScene = null;
                SceneManager.Loaded();
            }
            foreach (MonoBehaviour b in Running().Where(b => !b.started).ToList())
                if (b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            // No FixedUpdate is sent in this loop, unlike Unity's, which runs it before Update.
            SendToStarted("Update");
            foreach (Coroutine c in coroutines.ToList())
                if (!c.done && c.Ready())
                    c.Advance();
            coroutines.RemoveAll(c => c.done || c.owner.destroyed || !c.owner.gameObject.activeInHierarchy);
            SendToStarted("LateUpdate");
            foreach (var due in doomed.Where(d => d.Value <= Time.time).ToList())
            {
                doomed.Remove(due);
                DestroyNow(due.Key);
            }
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / Step); i++)
                Frame();
        }

        static void SendToStarted(string message)
        {
            foreach (MonoBehaviour b in Running().Where(b => b.started).ToList())
                if (b.isActiveAndEnabled)
                    Send(b, message);
        }

        static IEnumerable<MonoBehaviour> Running()
        {
            return Live().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<MonoBehaviour>());
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (!ReferenceEquals(obj, null))
                doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                    DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList())
                    DestroyNow(c);
                go.transform.SetParent(null, false);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled && c.awoken && c.gameObject.activeInHierarchy)
                    Send(b, "OnDisable");
                if (c.awoken)
                    Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else
                obj.destroyed = true;
        }

        // A message is found by name on the runtime type and its bases, private too, and called
        // through reflection so that patches on it run.
        internal static void Send(Component target, string message)
        {
            string key = target.GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = target.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null)
                return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        // Every object not kept by DontDestroyOnLoad goes at once.
        internal static void UnloadScene()
        {
            foreach (GameObject go in Live().Where(go => go.transform.parent == null && !go.keep))
                DestroyNow(go);
            doomed.RemoveAll(d => d.Key.destroyed);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float timeSinceLevelLoad { get; internal set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            // realtimeSinceStartup here moves only by frame steps, unlike Unity, where it follows
            // the wall clock.
            realtimeSinceStartup += seconds;
            // deltaTime is not capped here, unlike Unity, which limits it to
            // Time.maximumDeltaTime.
            deltaTime = seconds * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal int doneFrame;

        // Done on the frame after it was started.
        public bool isDone => Time.frameCount >= doneFrame;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        Func<bool> ready;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            return !owner.destroyed && owner.gameObject.activeInHierarchy && ready();
        }

        // Runs up to the next yield; a nested IEnumerator runs inside it.
        internal void Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                ready = Wait(current);
                return;
            }
            done = true;
        }

        static Func<bool> Wait(object current)
        {
            int frame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds w:
                    float at = Time.time + w.seconds;
                    return () => Time.time >= at;
                case WaitForSecondsRealtime r:
                    float realAt = Time.realtimeSinceStartup + r.seconds;
                    return () => Time.realtimeSinceStartup >= realAt;
                case AsyncOperation op:
                    return () => op.isDone;
                case Coroutine c:
                    return () => c.done;
                default:
                    return () => Time.frameCount > frame;
            }
        }
    }

    public enum LogType
    {
        /// <summary>
        /// This enum lacks Assert, and its members carry other numbers than Unity's LogType, so
        /// converting between them by value does not match.
        /// </summary>
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + condition + (type == LogType.Exception ? "\n" + stackTrace : ""));
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Raise(message?.ToString(), Environment.StackTrace, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Application.Raise(message?.ToString(), Environment.StackTrace, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Application.Raise(message?.ToString(), Environment.StackTrace, LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
        }
    }

    public static class Input
    {
        static readonly Dictionary<int, int> pressedOn = new Dictionary<int, int>();

        public static bool GetMouseButtonDown(int button)
        {
            return pressedOn.TryGetValue(button, out int frame) && frame == Time.frameCount;
        }

        // Stand-in only: the button goes down during the next frame.
        public static void PressMouseButton(int button)
        {
            pressedOn[button] = Time.frameCount + 1;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "" };

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return active;
        }

        // sceneLoaded fires at the start of the next frame, once the caller has built the level.
        public static void LoadScene(string sceneName)
        {
            // The old scene's objects are destroyed during this call here, while Unity finishes a
            // LoadScene on a later frame, not during the call.
            Engine.UnloadScene();
            active = new Scene { name = sceneName };
            Time.timeSinceLevelLoad = 0f;
            Engine.pendingScene = sceneName;
        }

        internal static void Loaded()
        {
            try
            {
                sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
