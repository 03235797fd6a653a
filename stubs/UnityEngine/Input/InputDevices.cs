// Stand-in for UnityEngine: the keyboard, mouse and touch screen the host drives; Input reads them as they were at the frame's start.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class InputDevices
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        static readonly SortedDictionary<int, Vector2> fingers = new SortedDictionary<int, Vector2>();
        static Vector3 mouse;
        internal static HashSet<KeyCode> frameHeld = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> frameDown = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> frameUp = new HashSet<KeyCode>();
        internal static List<Touch> frameTouches = new List<Touch>();
        internal static Vector3 frameMouse;
        internal static Vector3 frameMouseDelta;
        internal static bool touchScreen;

        // A key (or mouse button, KeyCode.Mouse0…) goes down or up; the next frame sees it held and its edge.
        public static void Key(KeyCode key, bool down)
        {
            if (down ? held.Add(key) : held.Remove(key))
            {
                (down ? pressed : released).Add(key);
            }
        }

        // The mouse moves to (x, y) in screen pixels, origin at the bottom left.
        public static void Mouse(float x, float y) => mouse = new Vector3(x, y, 0f);

        // A finger touches (or moves to) a screen point; null lifts it. The host then has a touch screen.
        public static void Touch(int fingerId, Vector2? position)
        {
            touchScreen = true;
            if (position == null)
            {
                fingers.Remove(fingerId);
            }
            else
            {
                fingers[fingerId] = position.Value;
            }
        }

        // At the start of each frame: the state Input answers with during the frame.
        internal static void NextFrame()
        {
            frameHeld = new HashSet<KeyCode>(held.Concat(pressed));
            frameDown = new HashSet<KeyCode>(pressed);
            frameUp = new HashSet<KeyCode>(released);
            pressed.Clear();
            released.Clear();
            frameMouseDelta = mouse - frameMouse;
            frameMouse = mouse;
            var touches = new List<Touch>();
            foreach (Touch last in frameTouches)
            {
                if (last.phase != TouchPhase.Ended && !fingers.ContainsKey(last.fingerId))
                {
                    touches.Add(new Touch { fingerId = last.fingerId, position = last.position, phase = TouchPhase.Ended });
                }
            }
            foreach ((int id, Vector2 position) in fingers)
            {
                int i = frameTouches.FindIndex(t => t.fingerId == id && t.phase != TouchPhase.Ended);
                Vector2 delta = i < 0 ? Vector2.zero : position - frameTouches[i].position;
                TouchPhase phase = i < 0 ? TouchPhase.Began : delta.sqrMagnitude == 0f ? TouchPhase.Stationary : TouchPhase.Moved;
                touches.Add(new Touch { fingerId = id, position = position, phase = phase, deltaPosition = delta });
            }
            frameTouches = touches;
        }

        internal static void Reset()
        {
            held.Clear();
            fingers.Clear();
            mouse = Vector3.zero;
            touchScreen = false;
            NextFrame();
            NextFrame();
        }
    }
}
