// Stand-in for UnityEngine.Playables: script playables running a PlayableBehaviour's ProcessFrame when the graph evaluates.
namespace UnityEngine.Playables
{
    public interface IPlayableBehaviour
    {
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
        }
    }

    public struct FrameData
    {
    }

    public struct ScriptPlayable<T> : IPlayable where T : class, IPlayableBehaviour, new()
    {
        readonly PlayableHandle m_Handle;

        ScriptPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            return new ScriptPlayable<T>(new PlayableHandle(new BehaviourNode(graph.m_Data, inputCount, new T())));
        }

        public T GetBehaviour() => (T)((BehaviourNode)m_Handle.m_Node).behaviour;

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.m_Handle);
    }

    internal sealed class BehaviourNode : PlayableNode
    {
        internal readonly IPlayableBehaviour behaviour;

        internal BehaviourNode(PlayableGraphData graph, int inputCount, IPlayableBehaviour behaviour) : base(graph, inputCount)
        {
            this.behaviour = behaviour;
        }

        internal override void Process(float deltaTime, object playerData)
        {
            behaviour.ProcessFrame(new Playable(new PlayableHandle(this)), new FrameData(), playerData);
        }
    }
}
