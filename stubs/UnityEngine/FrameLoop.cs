// Stand-in for the Unity engine, not Unity itself. This file: the frame loop that Unity's player
// runs, and the console device that stands in for keyboard, mouse and screen. It reads one input
// line a frame:
//   type N TEXT | click TEXT | key NAME | hover NAME | press NAME | mouse X Y | axis NAME VALUE
//   wait N | show | quit
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class FrameLoop
    {
        class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int ResumeFrame;
            public float ResumeTime;
        }

        static readonly List<Routine> routines = new List<Routine>();
        internal static bool quit;

        /// <summary>
        /// Runs frames, one input line each, until the input ends or Application.Quit is called.
        /// </summary>
        public static void Run(TextReader input)
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    lines.Add(line.Trim());
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            quit = false;
            int idle = 0;
            while (!quit)
            {
                string line = null;
                if (idle > 0)
                    idle--;
                else if (lines.IsCompleted)
                    break;
                else if (lines.TryTake(out line) && line.StartsWith("wait "))
                {
                    idle = int.Parse(line.Substring(5)) - 1;
                    line = null;
                }
                Frame(line);
            }
        }

        /// <summary>
        /// One frame: the input line, mouse messages, Update, OnGUI, then coroutines; paced in
        /// real time so that socket replies arrive between frames.
        /// </summary>
        public static void Frame(string line = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Input.Read(line);

            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (!Alive(behaviour))
                    continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
            }

            GUILayout.Begin();
            foreach (MonoBehaviour behaviour in Behaviours())
                if (Alive(behaviour))
                    Send(behaviour, "OnGUI");
            GUILayout.End();

            foreach (Routine routine in routines.ToArray())
            {
                // A routine is dropped only once its owner is destroyed; Unity also stops a
                // behaviour's coroutines when its GameObject is deactivated.
                if (!routine.Owner)
                    routines.Remove(routine);
                else if (routine.ResumeFrame <= Time.frameCount && routine.ResumeTime <= Time.time && !Advance(routine))
                    routines.Remove(routine);
            }

            Time.time += Time.deltaTime;
            Time.frameCount++;
            int rest = (int)(Time.deltaTime * 1000 - clock.ElapsedMilliseconds);
            if (rest > 0)
                Thread.Sleep(rest);
        }

        /// <summary>
        /// Destroys every object and stops every coroutine, as closing the program would.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in GameObject.All.ToArray())
                Object.Destroy(gameObject);
            routines.Clear();
            Input.Reset();
            GUILayout.shown = null;
        }

        static List<MonoBehaviour> Behaviours()
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
        }

        static bool Alive(MonoBehaviour behaviour)
        {
            return behaviour && behaviour.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Calls the component's message method, of any access, if it has one; an exception is
        /// logged and the frame goes on.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            for (Type type = target.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException);
                }
                return;
            }
        }

        internal static void Send(GameObject target, string message)
        {
            if (target && target.activeInHierarchy)
                foreach (Component component in target.components.ToArray())
                    Send(component, message);
        }

        /// <summary>
        /// Runs the coroutine to its first yield at once; yield null resumes it next frame and
        /// WaitForSeconds once that much game time has passed.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { Owner = owner, Body = body };
            if (Advance(routine))
                routines.Add(routine);
            return new Coroutine();
        }

        static bool Advance(Routine routine)
        {
            try
            {
                if (!routine.Body.MoveNext())
                    return false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
            // Any other yielded value, such as another coroutine, resumes the routine next frame;
            // Unity waits for a yielded coroutine to finish.
            WaitForSeconds wait = routine.Body.Current as WaitForSeconds;
            routine.ResumeFrame = Time.frameCount + 1;
            routine.ResumeTime = wait != null ? Time.time + wait.seconds : 0;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at 0.02 seconds, so game time gains that much each frame however long the frame
        /// really takes; Unity measures the last frame instead.
        /// </summary>
        public static float deltaTime
        {
            get { return 0.02f; }
        }

        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static string dataPath
        {
            get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); }
        }

        public static string persistentDataPath
        {
            // A Game folder under local application data; Unity builds this path from the company
            // and product names.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Game"); }
        }

        public static void Quit()
        {
            // Only ends FrameLoop.Run after the current frame; Unity's player closes the
            // application.
            FrameLoop.quit = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    /// <summary>
    /// Only these keys exist, and their numbers differ from Unity's KeyCode values.
    /// </summary>
    public enum KeyCode
    {
        None,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static bool button;
        static GameObject lastHovered;
        internal static GameObject hovered;

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return up.Contains(key);
        }

        public static float GetAxis(string axisName)
        {
            float value;
            return axes.TryGetValue(axisName, out value) ? value : 0;
        }

        public static bool GetMouseButton(int button)
        {
            // Buttons other than 0 always read false here, unlike Unity.
            return button == 0 && Input.button;
        }

        internal static void Reset()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            axes.Clear();
            hovered = lastHovered = null;
            mousePosition = Vector3.zero;
        }

        /// <summary>
        /// Takes this frame's input line; a key held last frame goes up now. Then sends the
        /// pointer's OnMouseExit, OnMouseEnter, OnMouseOver and OnMouseDown.
        /// </summary>
        internal static void Read(string line)
        {
            // A key is held only on the frame of its key line and reads as up on the next, unlike
            // Unity, where it stays held until released.
            up.Clear();
            up.UnionWith(held);
            held.Clear();
            down.Clear();
            button = false;

            string[] words = (line ?? "").Split(' ', 2);
            string argument = words.Length > 1 ? words[1] : "";
            string[] values = argument.Split(' ', 2);
            switch (words[0])
            {
                case "":
                    break;
                case "type":
                    GUILayout.typedField = int.Parse(values[0]);
                    GUILayout.typedText = values.Length > 1 ? values[1] : "";
                    break;
                case "click":
                    GUILayout.clicked = argument;
                    break;
                case "key":
                    KeyCode key = Enum.Parse<KeyCode>(argument, true);
                    held.Add(key);
                    down.Add(key);
                    up.Remove(key);
                    break;
                case "hover":
                case "press":
                    // The object is found by name and gets mouse messages with or without a
                    // collider; Unity picks it by a raycast against colliders.
                    hovered = argument.Length > 0 ? GameObject.Find(argument) : null;
                    button = words[0] == "press";
                    if (argument.Length > 0 && hovered == null)
                        Console.WriteLine("nothing named " + argument);
                    break;
                case "mouse":
                    mousePosition = new Vector3(float.Parse(values[0], CultureInfo.InvariantCulture), float.Parse(values[1], CultureInfo.InvariantCulture), 0);
                    break;
                case "axis":
                    axes[values[0]] = float.Parse(values[1], CultureInfo.InvariantCulture);
                    break;
                case "show":
                    foreach (GameObject gameObject in GameObject.All.Where(g => g.activeInHierarchy))
                        Console.WriteLine(gameObject.name + " " + gameObject.transform.position);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("unknown input: " + line);
                    break;
            }

            if (lastHovered != hovered)
                FrameLoop.Send(lastHovered, "OnMouseExit");
            if (hovered && lastHovered != hovered)
                FrameLoop.Send(hovered, "OnMouseEnter");
            FrameLoop.Send(hovered, "OnMouseOver");
            if (button)
                FrameLoop.Send(hovered, "OnMouseDown");
            lastHovered = hovered;
        }
    }

    public class GUILayoutOption
    {
    }

    /// <summary>
    /// The stand-in screen: prints what OnGUI draws whenever it changes, a horizontal group on one
    /// line, each text field as [N: text] and each button as &lt;text&gt;.
    /// </summary>
    public static class GUILayout
    {
        internal static int typedField;
        internal static string typedText, clicked, shown;
        static readonly List<string> lines = new List<string>();
        static string row;
        static int fields;

        /// <summary>
        /// Layout options have no effect in this stub; Unity's Width fixes the element's width.
        /// </summary>
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            row = "";
        }

        public static void EndHorizontal()
        {
            lines.Add(row);
            row = null;
        }

        public static void Label(string text)
        {
            Add(text);
        }

        public static string TextField(string text)
        {
            fields++;
            if (fields == typedField && typedText != null)
                text = typedText;
            Add("[" + fields + ": " + text + "]");
            return text;
        }

        public static bool Button(string text)
        {
            Add("<" + text + ">");
            return text == clicked;
        }

        static void Add(string item)
        {
            if (row == null)
                lines.Add(item);
            else
                row += (row.Length > 0 ? " " : "") + item;
        }

        internal static void Begin()
        {
            lines.Clear();
            fields = 0;
        }

        internal static void End()
        {
            string screen = string.Join(Environment.NewLine, lines);
            if (screen != (shown ?? ""))
                Console.WriteLine("--- screen ---" + Environment.NewLine + screen);
            shown = screen;
            typedText = clicked = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        /// <summary>
        /// Engine scenes are not written here: loading one makes the scene's root object, named
        /// after the scene.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Makes the root object at once and ignores mode; Unity loads the scene on the next
            // frame and, in Single mode, unloads the scenes already open.
            new GameObject(sceneName);
        }
    }
}
