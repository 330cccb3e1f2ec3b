// Stand-in for the Unity engine: vectors, rounding, components on game objects, and one clock
// that runs the calls of Invoke and InvokeRepeating as the host lets time pass.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector3(float x, float y, float z);

    public static class Mathf
    {
        // Math.Round takes a half to the even integer, as the engine does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component
    {
        public Transform transform = new Transform();
    }

    public class GameObject
    {
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Creates the component, then calls its Awake and its Start, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "Start" })
                MonoBehaviour.Method(type, message)?.Invoke(component, null);
            return component;
        }
    }

    public class MonoBehaviour : Component
    {
        private static float s_time;
        private static readonly List<(float due, MonoBehaviour target, string method, float rate)> s_calls = new();

        internal static MethodInfo Method(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public void Invoke(string methodName, float time) => s_calls.Add((s_time + time, this, methodName, 0f));

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            s_calls.Add((s_time + time, this, methodName, repeatRate));

        public void CancelInvoke() => s_calls.RemoveAll(call => call.target == this);

        // Lets this many seconds pass on the clock and runs each call that falls due, in time order.
        public static void PassTime(float seconds)
        {
            float end = s_time + seconds;
            while (true)
            {
                int next = -1;
                for (int i = 0; i < s_calls.Count; i++)
                    if (s_calls[i].due <= end && (next < 0 || s_calls[i].due < s_calls[next].due)) next = i;
                if (next < 0) break;
                var call = s_calls[next];
                s_calls.RemoveAt(next);
                s_time = call.due;
                if (call.rate > 0) s_calls.Add((call.due + call.rate, call.target, call.method, call.rate));
                Method(call.target.GetType(), call.method).Invoke(call.target, null);
            }
            s_time = end;
        }
    }
}
