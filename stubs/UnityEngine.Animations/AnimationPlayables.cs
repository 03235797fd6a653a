// Stand-in for UnityEngine.Animations: animation output, script (job) playable, mixer and controller playables of a graph.
namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        readonly PlayableOutputHandle m_Handle;

        AnimationPlayableOutput(PlayableOutputHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (target != null)
            {
                target.boundGraphs.Add(graph.m_Data);
            }
            return new AnimationPlayableOutput(new PlayableOutputHandle(new PlayableOutputData(graph.m_Data, name, target)));
        }

        public PlayableOutputHandle GetHandle() => m_Handle;
    }

    public struct AnimationScriptPlayable : IPlayable
    {
        readonly PlayableHandle m_Handle;

        AnimationScriptPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        JobNode node => (JobNode)m_Handle.m_Node;

        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob
        {
            return new AnimationScriptPlayable(new PlayableHandle(new JobNode(graph.m_Data, inputCount, jobData)));
        }

        public T GetJobData<T>() where T : struct, IAnimationJob => (T)node.job;

        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => node.job = jobData;

        public void SetProcessInputs(bool value) => node.processInputs = value;

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(AnimationScriptPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationScriptPlayable(Playable playable) => new AnimationScriptPlayable(playable.GetHandle());

        sealed class JobNode : PlayableNode
        {
            internal IAnimationJob job;
            internal bool processInputs = true;

            internal JobNode(PlayableGraphData graph, int inputCount, IAnimationJob job) : base(graph, inputCount)
            {
                this.job = job;
            }

            internal override void Process(float deltaTime, object playerData)
            {
                AnimationStream stream = new AnimationStream { m_DeltaTime = deltaTime, m_Valid = true };
                job.ProcessRootMotion(stream);
                job.ProcessAnimation(stream);
            }
        }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        readonly PlayableHandle m_Handle;

        AnimationMixerPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationMixerPlayable(new PlayableHandle(new PlayableNode(graph.m_Data, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationMixerPlayable(Playable playable) => new AnimationMixerPlayable(playable.GetHandle());
    }

    public struct AnimatorControllerPlayable : IPlayable
    {
        readonly PlayableHandle m_Handle;

        AnimatorControllerPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
        {
            return new AnimatorControllerPlayable(new PlayableHandle(new ControllerNode(graph.m_Data, controller)));
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_Handle.m_Node.controllerState.GetLayer(layerIndex).current;

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(AnimatorControllerPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimatorControllerPlayable(Playable playable) => new AnimatorControllerPlayable(playable.GetHandle());

        sealed class ControllerNode : PlayableNode
        {
            readonly AnimatorRuntimeState state;

            internal ControllerNode(PlayableGraphData graph, RuntimeAnimatorController controller) : base(graph, 0)
            {
                state = new AnimatorRuntimeState(controller);
            }

            internal override AnimatorRuntimeState controllerState => state;

            internal override void Process(float deltaTime, object playerData)
            {
                Animator animator = playerData as Animator;
                state.Update(deltaTime, animator != null ? animator.speed : 1f, animator);
                // The states' clips are blank: the bound transforms start the stream at their default pose.
                foreach ((Transform t, (Vector3 position, Quaternion rotation, Vector3 scale)) in animator != null ? animator.defaultPose : new())
                {
                    t.localPosition = position;
                    t.localRotation = rotation;
                    t.localScale = scale;
                }
            }
        }
    }
}
