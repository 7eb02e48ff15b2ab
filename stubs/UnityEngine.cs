// Stand-in for the Unity engine: only what the plug-in calls, plus the host's side (RunFrame) that
// the start and the tests use to run frames. It renders nothing; it keeps the live objects, calls
// Awake and Update and moves coroutines on as the engine does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Unity objects are compared by reference, except that a destroyed one equals null.
#pragma warning disable CS0660, CS0661
    public class Object
#pragma warning restore CS0660, CS0661
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            live.Remove(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return live.OfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().ToArray();
        }

        private static bool IsNull(Object obj)
        {
            return obj is null || obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class GameObject : Object
    {
        // Makes the component and calls its Awake, private or not, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Call(component, "Awake");
            return component;
        }

        internal static void Call(Object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        // Runs the coroutine to its first yield at once, as the engine does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
                running.Add(coroutine);
            return coroutine;
        }

        // Host's side: one frame. Update on each live enabled behaviour, then each coroutine whose
        // wait is over moves on; those of a disabled behaviour go on, those of a destroyed one stop.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
                if (behaviour.enabled && behaviour != null)
                    GameObject.Call(behaviour, "Update");
            foreach (var coroutine in running.ToList())
            {
                coroutine.wait -= deltaTime;
                if (coroutine.owner == null || (coroutine.wait <= 0f && !coroutine.Step()))
                    running.Remove(coroutine);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // False once the routine has ended; `yield return null` waits one frame.
        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            wait = routine.Current is WaitForSeconds delay ? delay.seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            isFocused = true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call)
        {
            listeners += call;
        }

        public void Invoke()
        {
            listeners?.Invoke();
        }
    }
}
