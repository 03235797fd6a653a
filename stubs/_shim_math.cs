// TEMPORARY shim, removed at merge
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime => 0f;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }
}
