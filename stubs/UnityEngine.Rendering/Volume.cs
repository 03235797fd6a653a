// Stand-in for UnityEngine.Rendering: volumes, profiles and parameters keep their values; the stack takes overrides by priority.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public interface IPostProcessComponent
    {
        bool IsActive();
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract void SetValue(VolumeParameter parameter);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }
        internal override void SetValue(VolumeParameter parameter) => m_Value = ((VolumeParameter<T>)parameter).m_Value;
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        private List<VolumeParameter> parameterList;

        public bool active { get; set; } = true;

        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                if (parameterList == null)
                {
                    parameterList = new List<VolumeParameter>();
                    foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter p)
                        {
                            parameterList.Add(p);
                        }
                    }
                }
                return parameterList;
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            if (overrides)
            {
                foreach (VolumeParameter p in component.parameters)
                {
                    p.overrideState = true;
                }
            }
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet(out T _);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public class Volume : MonoBehaviour
    {
        internal static readonly List<Volume> volumes = new List<Volume>();
        private VolumeProfile instanceProfile;

        public Volume()
        {
            volumes.Add(this);
        }

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        public VolumeProfile profile
        {
            get
            {
                if (instanceProfile == null && sharedProfile != null)
                {
                    instanceProfile = Object.Instantiate(sharedProfile);
                }
                return instanceProfile;
            }
            set => instanceProfile = value;
        }

        internal VolumeProfile profileRef => instanceProfile ?? sharedProfile;
    }

    public sealed class VolumeStack
    {
        public T GetComponent<T>() where T : VolumeComponent
        {
            T result = (T)Activator.CreateInstance(typeof(T), true);
            Volume.volumes.RemoveAll(v => v == null);
            List<Volume> active = Volume.volumes.FindAll(v => v.isActiveAndEnabled && v.isGlobal && v.weight > 0f && v.profileRef != null);
            active.Sort((a, b) => a.priority.CompareTo(b.priority));
            foreach (Volume v in active)
            {
                if (!v.profileRef.TryGet(out T source) || !source.active)
                {
                    continue;
                }
                for (int i = 0; i < source.parameters.Count; i++)
                {
                    if (source.parameters[i].overrideState)
                    {
                        result.parameters[i].SetValue(source.parameters[i]);
                        result.parameters[i].overrideState = true;
                    }
                }
            }
            return result;
        }
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();

        public VolumeStack stack { get; set; } = new VolumeStack();
    }
}
