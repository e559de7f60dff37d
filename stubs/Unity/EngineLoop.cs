// Stand-in only (no Unity type of this name): the engine's frame loop, which the host (example, tests) drives.
// Step(dt) runs one frame the way the engine orders it: the clock, Start once, Update, animators with root
// motion (OnAnimatorMove), trigger overlaps (OnTriggerEnter), LateUpdate, then the frame's Destroy calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Runs engine frames over the live objects; messages are called by reflection, so Harmony
    /// patches on them fire.</summary>
    public static class EngineLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by message methods, as the engine logs them (the frame goes on).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;

            foreach (var mb in Running())
                if (!mb._started && mb.isActiveAndEnabled)
                {
                    mb._started = true;
                    Send(mb, "Start");
                }
            foreach (var mb in Running())
                if (mb._started && mb.isActiveAndEnabled) Send(mb, "Update");

            foreach (var animator in Object.Live().OfType<Animator>().Where(a => a.IsAlive && a.InActiveScene && a.enabled).ToArray())
            {
                animator.Advance(dt);
                var movers = animator.gameObject.GetComponents<MonoBehaviour>().Where(m => m.isActiveAndEnabled && Message(m.GetType(), "OnAnimatorMove") != null).ToArray();
                // A script with OnAnimatorMove takes the root motion over; otherwise the animator applies it.
                if (movers.Length == 0) animator.ApplyRootMotion();
                foreach (var mb in movers) Send(mb, "OnAnimatorMove");
            }

            Physics.StepTriggers();

            foreach (var mb in Running())
                if (mb._started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");

            Object.FlushDestroyed();
        }

        static MonoBehaviour[] Running()
            => Object.Live().OfType<MonoBehaviour>().Where(mb => mb.IsAlive && mb.InActiveScene && mb.enabled).ToArray();

        /// <summary>The message <paramref name="name"/> taking <paramref name="parameters"/> (any visibility, declared on the type or a base), or null.</summary>
        static MethodInfo Message(Type type, string name, params Type[] parameters)
        {
            if (s_messages.TryGetValue((type, name), out var found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
            s_messages[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the parameterless message <paramref name="name"/> on <paramref name="target"/> if its type has it.</summary>
        internal static void Send(MonoBehaviour target, string name) => Invoke(target, Message(target.GetType(), name), Array.Empty<object>());

        /// <summary>Calls the message <paramref name="name"/>(Collider) on <paramref name="target"/> if its type has it.</summary>
        internal static void Send(MonoBehaviour target, string name, Collider other)
            => Invoke(target, Message(target.GetType(), name, typeof(Collider)), new object[] { other });

        // An exception is printed and kept, as the engine logs it, and the frame goes on.
        static void Invoke(MonoBehaviour target, MethodInfo method, object[] args)
        {
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.WriteLine($"[unity] {e.InnerException}");
            }
        }
    }
}
