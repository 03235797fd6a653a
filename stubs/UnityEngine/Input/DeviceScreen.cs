// Stand-in for UnityEngine (Device): the device Screen, handing on to UnityEngine.Screen.
namespace UnityEngine.Device
{
    public static class Screen
    {
        public static Resolution currentResolution => UnityEngine.Screen.currentResolution;
    }
}
