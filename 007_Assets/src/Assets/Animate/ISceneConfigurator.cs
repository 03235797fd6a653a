// SceneLoop waits until every one in its children is configured.
public interface ISceneConfigurator
{
    bool IsConfigured { get; }
}
