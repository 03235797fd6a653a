// Stand-in for UnityEngine: finds and calls script messages (Awake, Update, ...) and animation events' functions by
// reflection, private ones too.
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

        // An animation event's function, on each script of the GameObject declaring it with no parameter or one the event
        // fills (string, float, int, an Object, the event); Unity's error when none has it.
        internal static void Send(GameObject go, AnimationEvent e)
        {
            bool received = false;
            foreach (Component c in go.components.ToArray())
            {
                for (Type t = c.GetType(); c is MonoBehaviour && !c.destroyed && !IsCoreBase(t); t = t.BaseType)
                {
                    MethodInfo m = Array.Find(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                        x => x.Name == e.functionName && Arguments(x, e) != null);
                    if (m != null)
                    {
                        Invoke(c, m, Arguments(m, e));
                        received = true;
                        break;
                    }
                }
            }
            if (!received)
            {
                Debug.LogError("'" + go.name + "' AnimationEvent '" + e.functionName + "' has no receiver! Are you missing a component?");
            }
        }

        // What an animation event passes to `m`: nothing, or the one parameter it fills; null when `m` takes other parameters.
        static object[] Arguments(MethodInfo m, AnimationEvent e)
        {
            ParameterInfo[] p = m.GetParameters();
            Type type = p.Length == 1 ? p[0].ParameterType : typeof(void);
            if (p.Length == 0)
            {
                return Array.Empty<object>();
            }
            if (type == typeof(string))
            {
                return new object[] { e.stringParameter };
            }
            if (type == typeof(float))
            {
                return new object[] { e.floatParameter };
            }
            if (type == typeof(int))
            {
                return new object[] { e.intParameter };
            }
            if (type == typeof(AnimationEvent))
            {
                return new object[] { e };
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return new object[] { type.IsInstanceOfType(e.objectReferenceParameter) ? e.objectReferenceParameter : null };
            }
            return null;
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
