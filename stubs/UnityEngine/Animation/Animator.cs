// Stand-in for UnityEngine: Animator holding controller parameters, layer weights and states in memory; plays its controller's states after Update.
using System.Collections.Generic;
using System.Text;
using UnityEngine.Playables;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        static readonly List<Animator> all = new List<Animator>();
        static readonly uint[] crcTable = BuildCrcTable();

        RuntimeAnimatorController m_Controller;
        AnimatorRuntimeState m_State = new AnimatorRuntimeState(null);
        PlayableGraph m_Graph;
        bool m_WasActive;
        [System.NonSerialized] internal List<PlayableGraphData> boundGraphs = new List<PlayableGraphData>();
        // The local pose each stream-bound transform had when bound: what the controller writes where no clip animates it.
        internal Dictionary<Transform, (Vector3, Quaternion, Vector3)> defaultPose = new Dictionary<Transform, (Vector3, Quaternion, Vector3)>();

        public Animator()
        {
            StandIn.Player.AfterUpdate -= TickAll;
            StandIn.Player.AfterUpdate += TickAll;
            all.Add(this);
        }

        // A copy made by Instantiate keeps the controller and settings, and plays its own state, graphs and bindings.
        internal override void StandInCloned()
        {
            m_Graph = default;
            runtimeAnimatorController = m_Controller;
            boundGraphs = new List<PlayableGraphData>();
            defaultPose = new Dictionary<Transform, (Vector3, Quaternion, Vector3)>();
            all.Add(this);
        }

        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_State = new AnimatorRuntimeState(value);
                if (m_Graph.IsValid())
                {
                    m_Graph.Destroy();
                }
                if (value != null)
                {
                    m_Graph = PlayableGraph.Create(name);
                }
            }
        }

        public PlayableGraph playableGraph
        {
            get
            {
                if (m_Graph.IsValid())
                {
                    m_Graph.m_Data.playing = isActiveAndEnabled;
                }
                return m_Graph;
            }
        }

        internal AnimatorRuntimeState state
        {
            get
            {
                if (m_Controller == null)
                {
                    foreach (PlayableGraphData graph in boundGraphs)
                    {
                        AnimatorRuntimeState bound = graph.FindControllerState();
                        if (bound != null)
                        {
                            return bound;
                        }
                    }
                }
                return m_State;
            }
        }

        public AnimatorControllerParameter[] parameters => state.parameters;

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        public void SetFloat(int id, float value) => state.SetFloat(id, value);
        public void SetFloat(string name, float value) => state.SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => state.GetFloat(id);
        public float GetFloat(string name) => state.GetFloat(StringToHash(name));
        public void SetInteger(int id, int value) => state.SetInteger(id, value);
        public void SetInteger(string name, int value) => state.SetInteger(StringToHash(name), value);
        public int GetInteger(int id) => state.GetInteger(id);
        public int GetInteger(string name) => state.GetInteger(StringToHash(name));
        public void SetBool(int id, bool value) => state.SetBool(id, value);
        public void SetBool(string name, bool value) => state.SetBool(StringToHash(name), value);
        public bool GetBool(int id) => state.GetBool(id);
        public bool GetBool(string name) => state.GetBool(StringToHash(name));
        public void SetTrigger(string name) => state.SetBool(StringToHash(name), true);
        public void SetTrigger(int id) => state.SetBool(id, true);

        public void SetLayerWeight(int layerIndex, float weight) => state.GetLayer(layerIndex).weight = weight;
        public float GetLayerWeight(int layerIndex) => state.GetLayer(layerIndex).weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state.GetLayer(layerIndex).current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            AnimatorRuntimeState.Layer layer = state.GetLayer(layerIndex);
            return layer.inTransition ? layer.next : default;
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => state.GetTransition(layerIndex);
        public bool IsInTransition(int layerIndex) => state.GetLayer(layerIndex).inTransition;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            state.Play(stateName, layer, normalizedTime);
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            state.CrossFade(stateName, normalizedTransitionDuration, layer, normalizedTimeOffset);
        }

        public void Rebind()
        {
            state.Reset();
        }

        public void Update(float deltaTime)
        {
            state.Update(deltaTime, speed, this);
        }

        static void TickAll()
        {
            all.RemoveAll(a => a == null || a.gameObject == null);
            foreach (Animator animator in all.ToArray())
            {
                bool active = animator.isActiveAndEnabled;
                if (!active && animator.m_WasActive && !animator.keepAnimatorStateOnDisable)
                {
                    animator.m_State.Reset();
                }
                animator.m_WasActive = active;
                if (active && animator.m_Controller != null)
                {
                    animator.Update(Time.deltaTime);
                }
            }
        }
    }
}
