// Stand-in for UnityEngine.Playables: playable graph whose Evaluate walks each output's source through its inputs; played graphs tick after Update.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }

    public struct PlayableGraph
    {
        internal PlayableGraphData m_Data;

        public static PlayableGraph Create() => Create(null);

        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new PlayableGraphData(name) };

        public bool IsValid() => m_Data != null && !m_Data.destroyed;

        public bool IsPlaying() => IsValid() && m_Data.playing;

        public void Play()
        {
            m_Data.playing = true;
            PlayableGraphData.Register(m_Data);
        }

        public void Stop()
        {
            m_Data.playing = false;
        }

        public void Destroy()
        {
            m_Data.Destroy();
        }

        public void Evaluate(float deltaTime = 0f)
        {
            m_Data.Evaluate(deltaTime);
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            m_Data.updateMode = value;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            destination.GetHandle().m_Node.Connect(destinationInputPort, source.GetHandle().m_Node, 0f);
            return true;
        }
    }

    internal sealed class PlayableGraphData
    {
        static readonly List<PlayableGraphData> played = new List<PlayableGraphData>();

        internal readonly string name;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<PlayableOutputData> outputs = new List<PlayableOutputData>();
        internal bool playing;
        internal bool destroyed;
        internal DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;

        internal PlayableGraphData(string name)
        {
            this.name = name;
        }

        internal static void Register(PlayableGraphData graph)
        {
            StandIn.Player.AfterUpdate -= TickPlayed;
            StandIn.Player.AfterUpdate += TickPlayed;
            if (!played.Contains(graph))
            {
                played.Add(graph);
            }
        }

        static void TickPlayed()
        {
            played.RemoveAll(g => g.destroyed);
            foreach (PlayableGraphData graph in played.ToArray())
            {
                if (graph.playing && graph.updateMode != DirectorUpdateMode.Manual)
                {
                    graph.Evaluate(graph.updateMode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime);
                }
            }
        }

        internal void Evaluate(float deltaTime)
        {
            HashSet<PlayableNode> visited = new HashSet<PlayableNode>();
            foreach (PlayableOutputData output in outputs.ToArray())
            {
                Walk(output.source, deltaTime, output.target, visited);
            }
        }

        static void Walk(PlayableNode node, float deltaTime, object playerData, HashSet<PlayableNode> visited)
        {
            if (node == null || !node.valid || !visited.Add(node))
            {
                return;
            }
            for (int i = 0; i < node.inputs.Count; i++)
            {
                if (node.weights[i] > 0f)
                {
                    Walk(node.inputs[i], deltaTime, playerData, visited);
                }
            }
            float dt = (float)(deltaTime * node.speed);
            node.time += dt;
            node.Process(dt, playerData);
        }

        internal AnimatorRuntimeState FindControllerState()
        {
            if (destroyed)
            {
                return null;
            }
            foreach (PlayableNode node in nodes)
            {
                if (node.valid && node.controllerState != null)
                {
                    return node.controllerState;
                }
            }
            return null;
        }

        internal void Destroy()
        {
            destroyed = true;
            playing = false;
            foreach (PlayableNode node in nodes)
            {
                node.valid = false;
            }
            foreach (PlayableOutputData output in outputs)
            {
                if (output.target is Animator animator)
                {
                    animator.boundGraphs.Remove(this);
                }
            }
        }
    }
}
