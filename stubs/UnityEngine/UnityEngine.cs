// A plain stand-in for the Unity engine, not Unity itself: only the members that src/Downloader.cs and the
// example call. The host (example/Launcher.cs) puts the scene together, sets Time.deltaTime and calls
// MonoBehaviour.RunFrame for each frame; MonoBehaviour.Click hands a button click to the next frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class GameObject
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.behaviours.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Only adds this transform to the parent's children. Unity's SetParent also removes it
        /// from its previous parent and changes its parent.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parent.children.Add(this);
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class AsyncOperation
    {
        volatile bool done;

        public bool isDone
        {
            get { return done; }
            internal set { done = value; }
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal object waitFor;
        internal int frame;
        internal bool ended, failed;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly ConcurrentQueue<Action> clicks = new ConcurrentQueue<Action>();
        static int frameCount;
        bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            Step(coroutine);
            if (!coroutine.ended)
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        // The host's part, not Unity's: a click on a button, handed to its handler in the next frame.
        public static void Click(Action handler)
        {
            clicks.Enqueue(handler);
        }

        // The host's part, not Unity's: one frame. Start before a behaviour's first frame, the clicks,
        // each Update, then the coroutines whose yield is over, as Unity calls them.
        public static void RunFrame()
        {
            frameCount++;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            }
            Action click;
            while (clicks.TryDequeue(out click))
            {
                Run(click);
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                behaviour.Call("Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                Coroutine waited = coroutine.waitFor as Coroutine;
                AsyncOperation operation = coroutine.waitFor as AsyncOperation;
                if (waited != null && waited.failed)
                {
                    coroutine.ended = coroutine.failed = true;
                }
                else if (waited != null ? waited.ended : operation != null ? operation.isDone : frameCount > coroutine.frame)
                {
                    Step(coroutine);
                }
            }
            coroutines.RemoveAll(coroutine => coroutine.ended);
        }

        void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                Run(() => info.Invoke(this, null));
            }
        }

        static void Step(Coroutine coroutine)
        {
            try
            {
                if (coroutine.routine.MoveNext())
                {
                    coroutine.waitFor = coroutine.routine.Current;
                    coroutine.frame = frameCount;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
                coroutine.failed = true;
            }
            coroutine.ended = true;
        }

        // An exception ends what threw it and is logged; the frames go on.
        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer
    }

    public static class Application
    {
        static string data;

        // As in a player, <exe folder>/<exe name>_Data; settable, so that a test gives each run its own install folder.
        public static string dataPath
        {
            get { return data ?? (dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Assembly.GetEntryAssembly().GetName().Name + "_Data")); }
            set
            {
                Directory.CreateDirectory(value);
                data = value;
            }
        }

        /// <summary>
        /// Never gives OSXEditor, which Unity reports when running in the editor.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (Directory.Exists("/System/Library/CoreServices"))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return Path.DirectorySeparatorChar == '\\' ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static void Quit()
        {
            Environment.Exit(0);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Settable here so the host can feed each frame's time. Unity's Time.deltaTime is
        /// read-only.
        /// </summary>
        public static float deltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class Slider : Component
    {
        /// <summary>
        /// A plain field with no clamping. Unity's Slider keeps value between minValue and
        /// maxValue, 0 and 1 by default.
        /// </summary>
        public float value;
    }

    /// <summary>
    /// Has no onClick event, unlike Unity's Button. A click reaches its handler only through
    /// MonoBehaviour.Click.
    /// </summary>
    public class Button : Component
    {
        public bool interactable = true;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get { return data == null ? "" : Encoding.UTF8.GetString(data); }
        }
    }

    // A real HTTP GET in the background with the framework's WebClient.
    public class UnityWebRequest
    {
        readonly string url;
        readonly AsyncOperation operation = new AsyncOperation();

        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isHttpError { get; private set; }
        public bool isNetworkError { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public float downloadProgress { get; private set; }

        public bool isDone
        {
            get { return operation.isDone; }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public AsyncOperation SendWebRequest()
        {
            WebClient client = new WebClient();
            client.DownloadProgressChanged += (sender, e) =>
            {
                downloadedBytes = (ulong)e.BytesReceived;
                downloadProgress = e.TotalBytesToReceive > 0 ? (float)e.BytesReceived / e.TotalBytesToReceive : 0;
            };
            client.DownloadDataCompleted += (sender, e) =>
            {
                // WebClient fails a status of 400 or more with the server's response; no response is a network error.
                isHttpError = (e.Error as WebException)?.Response is HttpWebResponse;
                isNetworkError = e.Error != null && !isHttpError;
                if (e.Error == null)
                {
                    downloadHandler.data = e.Result;
                    downloadedBytes = (ulong)e.Result.Length;
                    downloadProgress = 1;
                }
                operation.isDone = true;
                client.Dispose();
            };
            client.DownloadDataAsync(new Uri(url));
            return operation;
        }
    }
}
