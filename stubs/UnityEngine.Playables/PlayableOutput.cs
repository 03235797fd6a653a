// Stand-in for UnityEngine.Playables: graph outputs holding their source playable and target.
namespace UnityEngine.Playables
{
    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    public struct PlayableOutputHandle
    {
        internal PlayableOutputData m_Data;

        internal PlayableOutputHandle(PlayableOutputData data)
        {
            m_Data = data;
        }
    }

    internal sealed class PlayableOutputData
    {
        internal readonly PlayableGraphData graph;
        internal readonly string name;
        internal readonly Object target;
        internal PlayableNode source;

        internal PlayableOutputData(PlayableGraphData graph, string name, Object target)
        {
            this.graph = graph;
            this.name = name;
            this.target = target;
            graph.outputs.Add(this);
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
            output.GetHandle().m_Data.source = value.GetHandle().m_Node;
        }
    }
}
