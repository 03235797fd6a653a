/*
 * Returns no cached token and a null browser authorization result; ClearToken does nothing.
 */
using System.Threading.Tasks;

public static class AppleMusicUserAuth
{
    public static string LoadCachedToken() => null;

    public static Task<string> AuthorizeInBrowser(string developerToken) => Task.FromResult<string>(null);

    public static void ClearToken() { }
}
