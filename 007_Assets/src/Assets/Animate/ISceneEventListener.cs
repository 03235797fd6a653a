// The app object that listens to the events of a loaded scene.
public interface ISceneEventListener
{
}
