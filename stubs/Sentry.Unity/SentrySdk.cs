// Stand-in for Sentry Unity SDK: SentrySdk calls handed on to the Sentry .NET SDK (NuGet package Sentry).
namespace Sentry.Unity
{
    public static class SentrySdk
    {
        public static void AddBreadcrumb(string message, string category = null)
        {
            global::Sentry.SentrySdk.AddBreadcrumb(message, category);
        }
    }
}
