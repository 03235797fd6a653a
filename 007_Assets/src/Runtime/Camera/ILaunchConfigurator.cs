// On the character: configures the loaded scene from the launch configuration.
public interface ILaunchConfigurator
{
    void Configure(SceneData sceneData);
    bool IsConfigured { get; }
}
