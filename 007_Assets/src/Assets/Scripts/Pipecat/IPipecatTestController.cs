using System.Threading.Tasks;

/// <summary>What an integration test drives on the conversation controller: a direct socket to a test server.</summary>
public interface IPipecatTestController
{
    bool IsConnected { get; }
    bool IsSessionReady { get; }
    Task ConnectDirect(string wsUrlOverride, string voiceTokenOverride);
}
