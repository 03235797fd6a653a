// Stand-in for UnityEngine: SystemInfo with plain values (a desktop without a GPU), some read from this machine.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum DeviceType
    {
        Unknown = 0,
        Handheld = 1,
        Console = 2,
        Desktop = 3,
    }

    public static class SystemInfo
    {
        public static string deviceModel => "PC";

        public static DeviceType deviceType => DeviceType.Desktop;

        public static string graphicsDeviceName => "Null Device";

        public static int graphicsMemorySize => 0;

        public static int maxTextureSize => 16384;

        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;

        public static bool IsFormatSupported(Experimental.Rendering.GraphicsFormat format, Experimental.Rendering.GraphicsFormatUsage usage) => true;

        public static bool supportsGyroscope => false;

        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string operatingSystem => RuntimeInformation.OSDescription;
    }
}
