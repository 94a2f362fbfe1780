// Stand-in for the Unity engine, which is not rebuilt here: only the members that the
// launcher's scripts and the start call. What a player would see is written to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Quaternion rotation = new Quaternion(0, 0, 0, 1);
    }

    public class GameObject
    {
        public string name;
        public Transform transform;
        public bool activeSelf { get; private set; } = true;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Behaviours.Add(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (activeSelf != value) Console.WriteLine(name + (value ? ": shown" : ": hidden"));
            activeSelf = value;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which returns a Coroutine handle, this stub returns nothing.
            PlayerLoop.Step(routine);
        }
    }

    // Unity's frame loop: the start calls RunFrame once a frame.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<IEnumerator> Routines = new List<IEnumerator>();

        public static void Clear()
        {
            Behaviours.Clear();
            Routines.Clear();
        }

        public static void RunFrame()
        {
            // Start and Update run for every added behaviour, even on inactive objects; Unity
            // calls them only for active, enabled ones.
            foreach (MonoBehaviour behaviour in Behaviours.Where(b => !b.started).ToArray())
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray()) Call(behaviour, "Update");
            foreach (IEnumerator routine in Routines.ToArray())
            {
                object current = routine.Current;
                // WaitForSeconds waits on wall-clock time here, whereas Unity counts scaled game
                // time.
                if (current is WaitForSeconds wait ? wait.Until > DateTime.Now : current is AsyncOperation operation && !operation.isDone) continue;
                Routines.Remove(routine);
                Step(routine);
            }
        }

        internal static void Step(IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext()) Routines.Add(routine);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }

        private static void Call(MonoBehaviour behaviour, string name)
        {
            try
            {
                behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly DateTime Until;

        public WaitForSeconds(float seconds)
        {
            Until = DateTime.Now.AddSeconds(seconds);
        }
    }

    public class AsyncOperation
    {
        public volatile bool isDone;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            float half = MathF.PI / 360f;
            Quaternion aroundX = new Quaternion(MathF.Sin(x * half), 0, 0, MathF.Cos(x * half));
            Quaternion aroundY = new Quaternion(0, MathF.Sin(y * half), 0, MathF.Cos(y * half));
            Quaternion aroundZ = new Quaternion(0, 0, MathF.Sin(z * half), MathF.Cos(z * half));
            return aroundY * aroundX * aroundZ;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
    }

    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Console.WriteLine("Resolution: " + width + "x" + height + (fullscreen ? " fullscreen" : " windowed"));
        }
    }

    public static class Application
    {
        /// <summary>
        /// Settable in this stub; in Unity dataPath is read-only.
        /// </summary>
        public static string dataPath { get; set; } = Path.GetFullPath("RMLauncher_Data");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "RMLauncher");
        public static event Action quitting;

        public static void Quit()
        {
            Console.WriteLine("Quit");
            quitting?.Invoke();
        }

        public static void OpenURL(string url)
        {
            // Only prints the URL, where Unity opens it in the browser.
            Console.WriteLine("OpenURL: " + url);
        }
    }
}

namespace UnityEngine.UI
{
    public class Slider : Component
    {
        public float value, maxValue;
    }

    public class Text : Component
    {
        private string value;

        public string text
        {
            get => value;
            set
            {
                this.value = value;
                // Unlike Unity, setting the text also prints it, which is how the tests see what a
                // player would see.
                Console.WriteLine(gameObject.name + ": " + value);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Client = new HttpClient();
        private readonly string url;
        private readonly AsyncOperation operation = new AsyncOperation();
        public DownloadHandler downloadHandler;
        public Result result;
        public float downloadProgress;
        public bool isDone => operation.isDone;

        /// <summary>
        /// The method argument is ignored, so every request here is a GET, unlike Unity.
        /// </summary>
        public UnityWebRequest(string url, string method)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandler() };
        }

        public AsyncOperation SendWebRequest()
        {
            Task.Run(Download);
            return operation;
        }

        private async Task Download()
        {
            try
            {
                using HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                Stream body = await response.Content.ReadAsStreamAsync();
                MemoryStream received = new MemoryStream();
                byte[] buffer = new byte[8192];
                for (int count; (count = await body.ReadAsync(buffer)) > 0;)
                {
                    received.Write(buffer, 0, count);
                    downloadProgress = (float)received.Length / (response.Content.Headers.ContentLength ?? received.Length + 1);
                }
                downloadHandler?.Receive(received.ToArray());
                downloadProgress = 1f;
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            operation.isDone = true;
        }
    }

    public class DownloadHandler
    {
        private byte[] data = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] body)
        {
            data = body;
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        internal override void Receive(byte[] body)
        {
            File.WriteAllBytes(path, body);
        }
    }
}
