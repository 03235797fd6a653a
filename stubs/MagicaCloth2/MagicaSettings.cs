// Stand-in for Magica Cloth 2: the global simulation settings component; it keeps its values.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaSettings : MonoBehaviour
    {
        public int simulationFrequency = 90;
        public int maxSimulationCountPerFrame = 3;
    }
}
