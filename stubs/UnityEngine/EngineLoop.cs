// Stand-in for Unity's player loop: runs Update, coroutines and OnGUI on every live component
// frame by frame, takes queued input events and keeps the texts the last frame drew. Not Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct DrawnText
    {
        public Rect Rect;
        public string Text;
    }

    public static class EngineLoop
    {
        private static readonly List<Event> Queued = new List<Event>();

        // Messages are looked up by reflection once a type, not every frame.
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Texts drawn (GUI.Label, text fields) in the last frame's Repaint, in screen pixels.</summary>
        public static List<DrawnText> LastFrameTexts { get; private set; } = new List<DrawnText>();

        /// <summary>Where the mouse is, in screen pixels; queued mouse events move it.</summary>
        public static Vector2 MousePosition { get; internal set; } = new Vector2(-1000f, -1000f);

        public static void Queue(Event e)
        {
            Queued.Add(e);
        }

        /// <summary>One frame: time moves by deltaTime, then Update, coroutines and OnGUI.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (Component c in Live()) if (!c.destroyed) Call(c, "Update");
            foreach (Component c in Live())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                    foreach (Coroutine co in mb.coroutines.ToArray()) Step(mb, co);
            }

            var events = new List<Event>(Queued);
            Queued.Clear();
            GUI.RunFrame(Live().FindAll(c => c is MonoBehaviour && Find(c.GetType(), "OnGUI") != null), events);
        }

        /// <summary>Quitting: OnApplicationQuit on every component, then every object destroyed.</summary>
        public static void Quit()
        {
            foreach (Component c in Live()) Call(c, "OnApplicationQuit");
            foreach (GameObject go in GameObject.live.ToArray()) Object.Destroy(go);
            Queued.Clear();
            LastFrameTexts = new List<DrawnText>();
            GUIUtility.keyboardControl = 0;
        }

        internal static void SetDrawn(List<DrawnText> texts)
        {
            LastFrameTexts = texts;
        }

        internal static List<Component> Live()
        {
            var all = new List<Component>();
            foreach (GameObject go in GameObject.live.ToArray()) all.AddRange(go.components);
            return all;
        }

        internal static void Step(MonoBehaviour owner, Coroutine co)
        {
            if (!owner.coroutines.Contains(co)) return;
            if (!co.routine.MoveNext()) owner.coroutines.Remove(co);
        }

        internal static void Call(Component c, string method)
        {
            MethodInfo m = Find(c.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception from a message and goes on with the next one.
                Console.WriteLine("[Unity] " + c.GetType().Name + "." + method + ": " + e.InnerException);
            }
        }

        internal static MethodInfo Find(Type type, string method)
        {
            MethodInfo found;
            if (Messages.TryGetValue((type, method), out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, method)] = found;
            return found;
        }
    }
}
