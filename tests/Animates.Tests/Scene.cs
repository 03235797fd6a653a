using System;
using System.Reflection;
using UnityEngine;

// Sets a component's serialized fields as a scene file would, before the object wakes.
static class Scene
{
    public static T Field<T>(this T component, string name, object value) where T : Component
    {
        for (var t = component.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null)
            {
                f.SetValue(component, value);
                return component;
            }
        }
        throw new MissingFieldException(component.GetType().Name, name);
    }
}
