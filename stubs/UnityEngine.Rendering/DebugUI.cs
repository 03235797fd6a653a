// Stand-in for UnityEngine.Rendering: rendering debug UI widgets, panels and display settings held in memory; nothing is shown.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class DebugUI
    {
        public class Widget
        {
            public string displayName { get; set; }
            public Func<bool> isHiddenCallback { get; set; }
            public bool isHidden => isHiddenCallback != null && isHiddenCallback();
        }

        public class Container : Widget
        {
            public List<Widget> children { get; } = new List<Widget>();
        }

        public class Panel
        {
            public string displayName { get; set; }
            public List<Widget> children { get; } = new List<Widget>();
        }

        public class MessageBox : Widget
        {
            public enum Style { Info, Warning, Error }

            public Style style { get; set; } = Style.Info;
        }

        public class Button : Widget
        {
            public Action action { get; set; }
        }

        public class Value : Widget
        {
            public Func<object> getter { get; set; }
            public object GetValue() => getter();
        }

        public abstract class Field<T> : Widget
        {
            public Func<T> getter { get; set; }
            public Action<T> setter { get; set; }
            public T GetValue() => getter();
            public virtual void SetValue(T value) => setter?.Invoke(value);
        }

        public class IntField : Field<int>
        {
            public Func<int> min { get; set; }
            public Func<int> max { get; set; }

            public override void SetValue(int value)
            {
                if (min != null) value = Math.Max(value, min());
                if (max != null) value = Math.Min(value, max());
                base.SetValue(value);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayInfoAttribute : Attribute
    {
        public string name;
        public int order;
    }

    public interface IDebugDisplaySettingsPanel
    {
        string PanelName { get; }
        DebugUI.Widget[] Widgets { get; }
    }

    public interface IDebugDisplaySettingsPanelDisposable : IDebugDisplaySettingsPanel, IDisposable
    {
    }

    public interface IDebugDisplaySettingsData
    {
        bool AreAnySettingsActive { get; }
        IDebugDisplaySettingsPanelDisposable CreatePanel();
    }

    public interface IDebugDisplaySettings
    {
        bool AreAnySettingsActive { get; }
        void Reset();
        void ForEach(Action<IDebugDisplaySettingsData> onExecute);
    }

    public abstract class DebugDisplaySettingsPanel : IDebugDisplaySettingsPanelDisposable
    {
        private readonly List<DebugUI.Widget> widgets = new List<DebugUI.Widget>();

        public virtual string PanelName => GetType().GetCustomAttribute<DisplayInfoAttribute>()?.name ?? string.Empty;
        public DebugUI.Widget[] Widgets => widgets.ToArray();

        protected void AddWidget(DebugUI.Widget widget) => widgets.Add(widget);
        public virtual void Dispose() => widgets.Clear();
    }

    public abstract class DebugDisplaySettingsPanel<T> : DebugDisplaySettingsPanel where T : IDebugDisplaySettingsData
    {
        protected DebugDisplaySettingsPanel(T data) { this.data = data; }

        public T data { get; }
    }

    public abstract class DebugDisplaySettings<T> : IDebugDisplaySettings where T : IDebugDisplaySettings, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());
        protected readonly HashSet<IDebugDisplaySettingsData> m_Settings = new HashSet<IDebugDisplaySettingsData>();

        public static T Instance => instance.Value;

        public virtual bool AreAnySettingsActive
        {
            get
            {
                foreach (IDebugDisplaySettingsData s in m_Settings)
                {
                    if (s.AreAnySettingsActive) return true;
                }
                return false;
            }
        }

        protected TData Add<TData>(TData newData) where TData : IDebugDisplaySettingsData
        {
            m_Settings.Add(newData);
            return newData;
        }

        public void ForEach(Action<IDebugDisplaySettingsData> onExecute)
        {
            foreach (IDebugDisplaySettingsData s in m_Settings)
            {
                onExecute(s);
            }
        }

        public virtual void Reset() => m_Settings.Clear();
    }

    public sealed class DebugManager
    {
        private readonly List<DebugUI.Panel> panelList = new List<DebugUI.Panel>();

        public static DebugManager instance { get; } = new DebugManager();

        public IReadOnlyList<DebugUI.Panel> panels => panelList;

        public DebugUI.Panel GetPanel(string displayName, bool createIfNull = false, int groupIndex = 0, bool overrideIfExist = false)
        {
            DebugUI.Panel panel = panelList.Find(p => p.displayName == displayName);
            if (panel == null && createIfNull)
            {
                panel = new DebugUI.Panel { displayName = displayName };
                panelList.Add(panel);
            }
            return panel;
        }

        public void RemovePanel(string displayName) => panelList.RemoveAll(p => p.displayName == displayName);
    }

    public class DebugDisplaySettingsUI
    {
        private readonly List<IDebugDisplaySettingsPanelDisposable> panels = new List<IDebugDisplaySettingsPanelDisposable>();

        public void RegisterDebug(IDebugDisplaySettings settings)
        {
            settings.ForEach(data =>
            {
                IDebugDisplaySettingsPanelDisposable panel = data.CreatePanel();
                panels.Add(panel);
                DebugUI.Panel debugPanel = DebugManager.instance.GetPanel(panel.PanelName, true);
                debugPanel.children.Clear();
                debugPanel.children.AddRange(panel.Widgets);
            });
        }

        public void UnregisterDebug()
        {
            foreach (IDebugDisplaySettingsPanelDisposable panel in panels)
            {
                DebugManager.instance.RemovePanel(panel.PanelName);
                panel.Dispose();
            }
            panels.Clear();
        }
    }
}
