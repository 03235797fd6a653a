/// <summary>Publishes generated speech data (audio, body and face animation) to its listeners.</summary>
public interface ISpeechDataSource
{
    void AddListener(ISpeechDataSourceListener listener);
    AISpeechData GetSpeechData();
}
