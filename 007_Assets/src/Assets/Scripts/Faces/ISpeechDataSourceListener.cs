/// <summary>Receives the speech data an <see cref="ISpeechDataSource"/> publishes.</summary>
public interface ISpeechDataSourceListener
{
    void OnSpeechDataUpdated(AISpeechData data);
}
