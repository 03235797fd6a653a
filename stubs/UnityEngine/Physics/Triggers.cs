// Stand-in for UnityEngine: the physics step's trigger messages; each fixed step, a trigger collider whose bounds start
// or stop overlapping another collider's sends OnTriggerEnter/OnTriggerExit to the scripts of both GameObjects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    internal static class Triggers
    {
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Step()
        {
            var colliders = new List<Collider>();
            foreach (GameObject go in Player.gameObjects)
            {
                if (!go.destroyed && go.activeInHierarchy)
                {
                    colliders.AddRange(go.GetComponents<Collider>().Where(c => c.enabled));
                }
            }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if ((a.isTrigger || b.isTrigger) && Overlap(a.bounds, b.bounds))
                    {
                        now.Add((a, b));
                    }
                }
            }
            foreach ((Collider a, Collider b) in now)
            {
                if (!touching.Contains((a, b)))
                {
                    Send(a, b, "OnTriggerEnter");
                }
            }
            foreach ((Collider a, Collider b) in touching)
            {
                if (!now.Contains((a, b)))
                {
                    Send(a, b, "OnTriggerExit");
                }
            }
            touching = now;
        }

        internal static void Reset() => touching.Clear();

        static bool Overlap(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z;

        static void Send(Collider a, Collider b, string message)
        {
            Messages.Send(a.gameObject, message, b);
            Messages.Send(b.gameObject, message, a);
        }
    }
}
