// Stand-in for UnityEngine: particle systems keep play state and module settings; they emit nothing.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public bool loop = true;
            public float duration = 5f;
            public bool shapeEnabled = true;
            public SkinnedMeshRenderer shapeSkinnedMeshRenderer;
        }

        private readonly Settings settings = new Settings();
        private float startTime;
        private float pausedTime;

        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public float time => isPlaying ? Time.time - startTime : pausedTime;

        public MainModule main => new MainModule(settings);
        public ShapeModule shape => new ShapeModule(settings);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            if (!isPlaying)
            {
                startTime = Time.time - (isPaused ? pausedTime : 0f);
            }
            isPlaying = true;
            isPaused = false;
            ForChildren(withChildren, p => p.Play(false));
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            isPaused = false;
            pausedTime = 0f;
            ForChildren(withChildren, p => p.Stop(false, stopBehavior));
        }

        public void Pause(bool withChildren = true)
        {
            if (isPlaying)
            {
                pausedTime = time;
                isPlaying = false;
                isPaused = true;
            }
            ForChildren(withChildren, p => p.Pause(false));
        }

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep = true)
        {
            pausedTime = (restart ? 0f : time) + t;
            isPlaying = false;
            isPaused = true;
            ForChildren(withChildren, p => p.Simulate(t, false, restart, fixedTimeStep));
        }

        public void Clear(bool withChildren = true) => ForChildren(withChildren, p => p.Clear(false));

        public bool IsAlive(bool withChildren = true)
        {
            if ((isPlaying || isPaused) && (settings.loop || time < settings.duration))
            {
                return true;
            }
            if (withChildren)
            {
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
                {
                    if (p != this && p.IsAlive(false))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void ForChildren(bool withChildren, System.Action<ParticleSystem> action)
        {
            if (!withChildren)
            {
                return;
            }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
            {
                if (p != this)
                {
                    action(p);
                }
            }
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings settings) { s = settings; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeSkinnedMeshRenderer; set => s.shapeSkinnedMeshRenderer = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
