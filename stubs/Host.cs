// Stand-in for the engine's player loop (headless, no engine available): EngineHost runs frames on
// demand, one fixed step of 0.02 s each, sending the script messages found by reflection and
// resuming coroutines; also Time, Input (with host methods to press keys), KeyCode and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the headless scene frame by frame. A frame: Start for behaviours not started yet,
    /// FixedUpdate, trigger events, coroutines waiting on WaitForFixedUpdate, Update, coroutines
    /// waiting on null, then the frame's destroys.
    /// </summary>
    public static class EngineHost
    {
        internal const float FixedStep = 0.02f;

        /// <summary>Number of the running frame, or of the last one between frames.</summary>
        internal static long s_Frame;
        /// <summary>Fixed steps since the last Reset; Time.time is this times 0.02.</summary>
        internal static long s_Steps;
        internal static float s_TimeScale = 1f;

        internal static readonly LinkedList<Transform> s_Roots = new LinkedList<Transform>();
        private static List<MonoBehaviour> s_Unstarted = new List<MonoBehaviour>();
        private static List<MonoBehaviour> s_StillUnstarted = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_FixedUpdaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_Updaters = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            s_Frame++;
            s_Steps++;
            RunStarts();
            // Each frame runs exactly one FixedUpdate pass, so FixedUpdate and Update always run
            // equally often, unlike Unity, where a frame may run no fixed steps or several,
            // depending on how much time has passed.
            int count = s_FixedUpdaters.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = s_FixedUpdaters[i];
                if (b.Started && CanReceive(b))
                {
                    CallSafely(b.FixedUpdateCall);
                }
            }
            TriggerWorld.Simulate();
            ResumeCoroutines(true);
            count = s_Updaters.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = s_Updaters[i];
                if (b.Started && CanReceive(b))
                {
                    CallSafely(b.UpdateCall);
                }
            }
            ResumeCoroutines(false);
            ProcessDestroys();
        }

        /// <summary>Runs round(seconds / 0.02) frames.</summary>
        public static void Run(float seconds)
        {
            long frames = Frames(seconds);
            for (long i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>Runs frames until done() holds (checked before each frame) or maxSeconds pass.</summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            long frames = Frames(maxSeconds);
            for (long i = 0; i < frames; i++)
            {
                if (done())
                {
                    return true;
                }
                Step();
            }
            return done();
        }

        /// <summary>round(seconds / 0.02), without limit for huge or infinite values.</summary>
        private static long Frames(float seconds)
        {
            double frames = Math.Round(seconds / 0.02);
            return double.IsNaN(frames) || frames <= 0 ? 0 : frames >= long.MaxValue ? long.MaxValue : (long)frames;
        }

        /// <summary>Takes go and its children out of the running scene for good: a prefab asset.</summary>
        public static void MakePrefab(GameObject go)
        {
            if (go is null)
            {
                throw new ArgumentNullException(nameof(go));
            }
            go.m_Transform.Detach();
            MarkPrefab(go);
            s_Unstarted.RemoveAll(b => b.Owner.InPrefab);
            s_FixedUpdaters.RemoveAll(b => b.Owner.InPrefab);
            s_Updaters.RemoveAll(b => b.Owner.InPrefab);
            TriggerWorld.s_Colliders.RemoveAll(c => c.Owner.InPrefab);
            Camera.s_All.RemoveAll(c => c.Owner.InPrefab);
        }

        private static void MarkPrefab(GameObject go)
        {
            go.m_IsPrefab = true;
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                MarkPrefab(child.Owner);
            }
        }

        /// <summary>
        /// For tests: destroys the whole scene at once, drops all coroutines, sets the time to 0 and
        /// timeScale to 1, and releases all keys and mouse buttons. Prefab assets are kept.
        /// </summary>
        public static void Reset()
        {
            ProcessDestroys();
            foreach (Transform root in new List<Transform>(s_Roots))
            {
                MarkDestroyed(root.Owner);
                root.m_RootNode = null;
            }
            s_Roots.Clear();
            foreach (Coroutine co in s_Coroutines)
            {
                co.m_Done = true;
            }
            s_Coroutines.Clear();
            s_Unstarted.Clear();
            s_FixedUpdaters.Clear();
            s_Updaters.Clear();
            TriggerWorld.Clear();
            Camera.s_All.Clear();
            s_Steps = 0;
            s_TimeScale = 1f;
            Input.ReleaseAll();
        }

        internal static void Register(Component component)
        {
            switch (component)
            {
                case MonoBehaviour b:
                    Messages messages = Messages.For(b.GetType());
                    s_Unstarted.Add(b);
                    if (messages.FixedUpdate != null)
                    {
                        b.FixedUpdateCall = Messages.Bind(b, messages.FixedUpdate);
                        s_FixedUpdaters.Add(b);
                    }
                    if (messages.Update != null)
                    {
                        b.UpdateCall = Messages.Bind(b, messages.Update);
                        s_Updaters.Add(b);
                    }
                    break;
                case BoxCollider box:
                    TriggerWorld.s_Colliders.Add(box);
                    break;
                case Camera camera:
                    Camera.s_All.Add(camera);
                    break;
            }
        }

        /// <summary>A fresh clone: its components join the loop, and OnEnable goes to the active ones.</summary>
        internal static void Adopt(GameObject root)
        {
            if (root.InPrefab)
            {
                return;
            }
            RegisterTree(root);
            if (root.IsLive)
            {
                Activated(root);
            }
        }

        private static void RegisterTree(GameObject go)
        {
            foreach (Component c in go.m_Components)
            {
                Register(c);
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                RegisterTree(child.Owner);
            }
        }

        private static bool CanReceive(MonoBehaviour b) => !b.DestroyRequested && b.enabled && b.Owner.IsLive;

        internal static void SendOnEnable(MonoBehaviour b)
        {
            MethodInfo onEnable = Messages.For(b.GetType()).OnEnable;
            if (onEnable != null)
            {
                Call(b, onEnable, null);
            }
        }

        /// <summary>go became active in the hierarchy: OnEnable for its enabled behaviours, and its children's.</summary>
        internal static void Activated(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour b && CanReceive(b))
                {
                    SendOnEnable(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.Owner.m_ActiveSelf)
                {
                    Activated(child.Owner);
                }
            }
        }

        /// <summary>go became inactive in the hierarchy: the coroutines under it stop.</summary>
        internal static void Deactivated(GameObject go)
        {
            // Deactivation sends no OnDisable here and only stops coroutines, unlike Unity, which
            // calls OnDisable on each enabled behaviour of an object that becomes inactive.
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                if (child.Owner.m_ActiveSelf)
                {
                    Deactivated(child.Owner);
                }
            }
        }

        /// <summary>Sends a message; an exception out of it is written to standard error.</summary>
        internal static void Call(MonoBehaviour b, MethodInfo method, object argument)
        {
            try
            {
                object[] args = method.GetParameters().Length == 0 ? null : new[] { argument };
                object result = method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null);
                if (result is IEnumerator routine)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        private static void CallSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        internal static void LogException(Exception e)
        {
            if (e is TargetInvocationException wrapped && wrapped.InnerException != null)
            {
                e = wrapped.InnerException;
            }
            Console.Error.WriteLine(e);
        }

        private static void RunStarts()
        {
            // Behaviours added by a Start join this same loop (the list grows while it runs).
            List<MonoBehaviour> list = s_Unstarted;
            List<MonoBehaviour> keep = s_StillUnstarted;
            keep.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                MonoBehaviour b = list[i];
                if (b.Started || b.DestroyRequested)
                {
                    continue;
                }
                if (!CanReceive(b))
                {
                    keep.Add(b);
                    continue;
                }
                b.Started = true;
                MethodInfo start = Messages.For(b.GetType()).Start;
                if (start != null)
                {
                    Call(b, start, null);
                }
            }
            s_Unstarted = keep;
            s_StillUnstarted = list;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour behaviour, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            if (behaviour.DestroyRequested || !behaviour.Owner.IsLive)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + behaviour.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(behaviour);
            co.m_Stack.Push(routine);
            behaviour.Coroutines.Add(co);
            Advance(co);
            if (!co.m_Done)
            {
                s_Coroutines.Add(co);
            }
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in owner.Coroutines)
            {
                co.m_Done = true;
            }
            owner.Coroutines.Clear();
        }

        /// <summary>Runs the coroutine to its next yield; a yielded IEnumerator runs nested at once.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                // Any yielded object other than WaitForFixedUpdate resumes after Update in the
                // next frame, including a WaitForSeconds or a Coroutine. In Unity, a
                // WaitForSeconds waits for its time and a Coroutine waits for that coroutine to
                // finish.
                co.m_WaitsForFixedUpdate = yielded is WaitForFixedUpdate;
                co.m_YieldFrame = s_Frame;
                return;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Behaviour.Coroutines.Remove(co);
        }

        private static void ResumeCoroutines(bool fixedPhase)
        {
            // Coroutines started meanwhile yielded in this frame, so they wait for the next one.
            for (int i = 0; i < s_Coroutines.Count; i++)
            {
                Coroutine co = s_Coroutines[i];
                if (co.m_Done || co.m_WaitsForFixedUpdate != fixedPhase || co.m_YieldFrame >= s_Frame)
                {
                    continue;
                }
                if (co.m_Behaviour.DestroyRequested || !co.m_Behaviour.Owner.IsLive)
                {
                    Finish(co);
                    continue;
                }
                Advance(co);
            }
            s_Coroutines.RemoveAll(co => co.m_Done);
        }

        internal static void RequestDestroy(Object obj)
        {
            if (obj is null || obj.Destroyed || obj.DestroyRequested)
            {
                return;
            }
            if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (obj is GameObject go)
            {
                MarkDestroyRequested(go);
            }
            else
            {
                obj.DestroyRequested = true;
                if (obj is MonoBehaviour b)
                {
                    StopCoroutines(b);
                }
            }
            s_PendingDestroy.Add(obj);
        }

        private static void MarkDestroyRequested(GameObject go)
        {
            go.DestroyRequested = true;
            foreach (Component c in go.m_Components)
            {
                c.DestroyRequested = true;
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                MarkDestroyRequested(child.Owner);
            }
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.Destroyed = go.DestroyRequested = true;
            foreach (Component c in go.m_Components)
            {
                c.Destroyed = c.DestroyRequested = true;
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                MarkDestroyed(child.Owner);
            }
        }

        private static void ProcessDestroys()
        {
            if (s_PendingDestroy.Count == 0)
            {
                return;
            }
            foreach (Object obj in s_PendingDestroy)
            {
                if (obj.Destroyed)
                {
                    continue;
                }
                if (obj is GameObject go)
                {
                    go.m_Transform.Detach();
                    MarkDestroyed(go);
                }
                else if (obj is Component c)
                {
                    c.Owner?.m_Components.Remove(c);
                    c.Destroyed = true;
                }
                else
                {
                    obj.Destroyed = true;
                }
            }
            s_PendingDestroy.Clear();
            s_Unstarted.RemoveAll(b => b.Destroyed);
            s_FixedUpdaters.RemoveAll(b => b.Destroyed);
            s_Updaters.RemoveAll(b => b.Destroyed);
            TriggerWorld.s_Colliders.RemoveAll(c => c.Destroyed);
            Camera.s_All.RemoveAll(c => c.Destroyed);
        }
    }

    /// <summary>The script messages of one type, found by name (private and inherited ones too).</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        /// <summary>
        /// Only these five messages are found and sent. Unity also sends Awake, LateUpdate,
        /// OnDisable, OnDestroy and other messages, and none of them is ever called here, not even
        /// on destroy.
        /// </summary>
        public MethodInfo Start;
        public MethodInfo OnEnable;
        public MethodInfo FixedUpdate;
        public MethodInfo Update;
        public MethodInfo OnTriggerEnter;

        public static Messages For(Type type)
        {
            if (!s_Cache.TryGetValue(type, out Messages messages))
            {
                messages = new Messages
                {
                    Start = Find(type, "Start", 0),
                    OnEnable = Find(type, "OnEnable", 0),
                    FixedUpdate = Find(type, "FixedUpdate", 0),
                    Update = Find(type, "Update", 0),
                    OnTriggerEnter = Find(type, "OnTriggerEnter", 1),
                };
                s_Cache[type] = messages;
            }
            return messages;
        }

        private static MethodInfo Find(Type type, string name, int parameterCount)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == parameterCount)
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        /// <summary>A fast call for a parameterless message on one behaviour.</summary>
        public static Action Bind(MonoBehaviour b, MethodInfo method)
        {
            if (method.ReturnType == typeof(void))
            {
                return (Action)method.CreateDelegate(typeof(Action), b);
            }
            return () => method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        /// <summary>Seconds of simulated time: 0.02 per frame since the last EngineHost.Reset.</summary>
        public static float time => (float)(EngineHost.s_Steps * 0.02);
        public static float fixedTime => time;
        /// <summary>
        /// This is always 0.02, even inside Update and whatever timeScale is, unlike Unity, where
        /// deltaTime in Update is the measured frame time scaled by timeScale.
        /// </summary>
        public static float deltaTime => EngineHost.FixedStep;
        public static float fixedDeltaTime => EngineHost.FixedStep;
        public static float unscaledDeltaTime => EngineHost.FixedStep;

        /// <summary>Kept, but a headless frame always advances one fixed step.</summary>
        public static float timeScale
        {
            get => EngineHost.s_TimeScale;
            set => EngineHost.s_TimeScale = value;
        }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Space, Return, Escape, Tab, Backspace,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    /// <summary>Keyboard and mouse state, set by the host between frames.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, long> s_Keys = new Dictionary<KeyCode, long>();
        private static readonly Dictionary<int, long> s_MouseButtons = new Dictionary<int, long>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => s_Keys.ContainsKey(key);

        public static bool GetMouseButton(int button) => s_MouseButtons.ContainsKey(button);

        /// <summary>True only in the first frame after the press.</summary>
        public static bool GetMouseButtonDown(int button)
        {
            return s_MouseButtons.TryGetValue(button, out long frame) && frame == EngineHost.s_Frame;
        }

        public static void PressKey(KeyCode key)
        {
            if (!s_Keys.ContainsKey(key))
            {
                s_Keys[key] = EngineHost.s_Frame + 1;
            }
        }

        public static void ReleaseKey(KeyCode key) => s_Keys.Remove(key);

        public static void PressMouseButton(int button)
        {
            if (!s_MouseButtons.ContainsKey(button))
            {
                s_MouseButtons[button] = EngineHost.s_Frame + 1;
            }
        }

        public static void ReleaseMouseButton(int button) => s_MouseButtons.Remove(button);

        internal static void ReleaseAll()
        {
            s_Keys.Clear();
            s_MouseButtons.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public static class Application
    {
        /// <summary>The StreamingAssets folder next to the program.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static event Action quitting;

        /// <summary>Headless: only raises quitting; the host decides whether to stop.</summary>
        public static void Quit() => quitting?.Invoke();
    }
}
