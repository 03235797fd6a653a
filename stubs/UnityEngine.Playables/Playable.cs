// Stand-in for UnityEngine.Playables: playable handles, graph nodes with inputs and weights, and their extension methods.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct PlayableHandle
    {
        internal PlayableNode m_Node;

        internal PlayableHandle(PlayableNode node)
        {
            m_Node = node;
        }

        internal bool IsValid() => m_Node != null && m_Node.valid;
    }

    public struct Playable : IPlayable
    {
        readonly PlayableHandle m_Handle;

        internal Playable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static Playable Null => default;

        public PlayableHandle GetHandle() => m_Handle;
    }

    internal class PlayableNode
    {
        internal readonly PlayableGraphData graph;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal double time;
        internal double speed = 1.0;
        internal bool valid = true;

        internal PlayableNode(PlayableGraphData graph, int inputCount)
        {
            this.graph = graph;
            graph.nodes.Add(this);
            SetInputCount(inputCount);
        }

        internal void SetInputCount(int count)
        {
            while (inputs.Count < count)
            {
                inputs.Add(null);
                weights.Add(0f);
            }
        }

        internal void Connect(int port, PlayableNode source, float weight)
        {
            SetInputCount(port + 1);
            inputs[port] = source;
            weights[port] = weight;
        }

        internal virtual AnimatorRuntimeState controllerState => null;

        internal virtual void Process(float deltaTime, object playerData)
        {
        }
    }

    public static class PlayableExtensions
    {
        static PlayableNode Node<U>(U playable) where U : struct, IPlayable => playable.GetHandle().m_Node;

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.valid = false;
                node.graph.nodes.Remove(node);
            }
        }

        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            int port = node.inputs.Count;
            node.Connect(port, Node(sourcePlayable), weight);
            return port;
        }

        public static bool ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            Node(playable).Connect(inputIndex, Node(sourcePlayable), weight);
            return true;
        }

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            return new Playable(new PlayableHandle(inputPort < node.inputs.Count ? node.inputs[inputPort] : null));
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            node.SetInputCount(inputIndex + 1);
            node.weights[inputIndex] = weight;
        }

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).time = value;

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).speed = value;
    }
}
