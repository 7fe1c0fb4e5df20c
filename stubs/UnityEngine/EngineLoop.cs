// Stand-in for the Unity engine's player loop and coroutines (UnityEngine.dll). In the game the
// engine runs frames by itself; here the host steps them with EngineLoop.Step. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static int frame;
        internal static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // One frame: the clock moves on, behaviours added since the last frame get their Start,
        // then every coroutine whose wait is over runs to its next yield.
        public static void Step(float deltaTime)
        {
            frame++;
            Time.unscaledTime += deltaTime;
            MonoBehaviour[] starting = pendingStart.ToArray();
            pendingStart.Clear();
            foreach (MonoBehaviour behaviour in starting)
            {
                if (behaviour != null)
                {
                    behaviour.SendMessage("Start");
                }
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.finished && coroutine.resumeFrame <= frame && coroutine.resumeTime <= Time.unscaledTime)
                {
                    Resume(coroutine);
                }
            }
            coroutines.RemoveAll(c => c.finished);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in coroutines)
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.finished = true;
                }
            }
        }

        // `yield return null` waits for the next frame, WaitForSeconds until that much time has
        // passed; an exception ends the coroutine and is logged.
        private static void Resume(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
                more = false;
            }
            if (!more)
            {
                coroutine.finished = true;
                return;
            }
            coroutine.resumeFrame = frame + 1;
            coroutine.resumeTime = coroutine.routine.Current is WaitForSeconds wait ? Time.unscaledTime + wait.seconds : 0f;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool finished;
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
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static int Min(int a, int b) => a < b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static int FloorToInt(float value) => (int)Math.Floor(value);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
