// Stand-in for UnityEngine: finds and calls script messages (Awake, Update, ...) by reflection, private ones too.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static bool IsCoreBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(ScriptableObject)
            || t == typeof(Object) || t == typeof(object);

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && !IsCoreBase(t) && found == null; t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                cache[(type, name)] = found;
                return found;
            }
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        internal static object Call(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            return m == null ? null : Invoke(target, m);
        }

        // Calls the message with these arguments on each script of the GameObject declaring it (physics and audio messages).
        internal static void Send(GameObject go, string name, params object[] args)
        {
            Type[] types = Array.ConvertAll(args, a => a.GetType());
            foreach (Component c in go.components.ToArray())
            {
                for (Type t = c.GetType(); c is MonoBehaviour && !c.destroyed && !IsCoreBase(t); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                    if (m != null)
                    {
                        Invoke(c, m, args);
                        break;
                    }
                }
            }
        }

        internal static object Invoke(Object target, MethodInfo m, object[] args = null)
        {
            try
            {
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
                return null;
            }
        }
    }
}
