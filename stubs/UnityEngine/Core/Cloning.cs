// Stand-in for UnityEngine: the copying behind Object.Instantiate (serialized fields, references re-pointed into the copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloning
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        internal static Object NewInstance(Object original)
        {
            Type type = original.GetType();
            Object copy;
            if (IsEngineType(type))
            {
                copy = original.MemberwiseCopy();
                copy.instanceId = Object.NewInstanceId();
                copy.destroyed = false;
                copy.StandInCloned();
            }
            else
            {
                copy = (Object)Activator.CreateInstance(type, true);
            }
            copy.objectName = original.objectName;
            return copy;
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.objectName);
            go.activeSelfField = false;
            go.layer = source.layer;
            map[source] = go;
            Transform st = source.transform;
            if (st.GetType() != typeof(Transform))
            {
                go.ReplaceTransform((Transform)NewInstance(st));
            }
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            map[st] = go.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component cc = (Component)NewInstance(c);
                if (c is Behaviour b)
                {
                    ((Behaviour)cc).enabledField = b.enabledField;
                }
                cc.ownerObject = go;
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.children)
            {
                GameObject cg = CloneHierarchy(child.gameObject, map);
                cg.activeSelfField = child.gameObject.activeSelf;
                cg.transform.parentT = go.transform;
                go.transform.children.Add(cg.transform);
            }
            return go;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            bool memberwise = IsEngineType(source.GetType());
            for (Type t = source.GetType(); t != null && !Messages.IsCoreBase(t); t = t.BaseType)
            {
                bool engineLevel = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (engineLevel ? f.IsInitOnly || f.IsNotSerialized : !IsSerialized(f))
                    {
                        continue;
                    }
                    object value = f.GetValue(source);
                    bool plain = !(value is Object) && !(value is IList);
                    if (memberwise && plain)
                    {
                        continue;
                    }
                    f.SetValue(target, engineLevel && plain ? value : Copy(value, map, 0));
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized || !IsSerializableType(f.FieldType))
            {
                return false;
            }
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition)
            {
                return false;
            }
            return (t.IsValueType && IsEngineType(t)) || t.IsSerializable;
        }

        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string:
                    return value;
                case Array array:
                {
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(Copy(array.GetValue(i), map, depth), i);
                    }
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        copy.Add(Copy(item, map, depth));
                    }
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsValueType || IsEngineType(type) || depth >= 10 || !type.IsSerializable)
            {
                return value;
            }
            object clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (IsSerialized(f))
                    {
                        f.SetValue(clone, Copy(f.GetValue(value), map, depth + 1));
                    }
                }
            }
            return clone;
        }
    }
}
