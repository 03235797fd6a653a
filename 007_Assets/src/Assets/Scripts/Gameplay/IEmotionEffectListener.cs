public interface IEmotionEffectListener
{
    void Activate();
    void Deactivate();
}
