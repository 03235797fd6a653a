/// <summary>
/// Where animation inference runs: on the server, or locally with the given execution provider
/// ("auto", "cpu", "dml"; null = the plugin default).
/// </summary>
public struct InferenceRoute
{
    public bool runOnServer;
    public string acceleration;
}
