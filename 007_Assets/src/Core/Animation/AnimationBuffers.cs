/// <summary>
/// Plain holder for two flat float arrays, positions and rotations, with no behaviour.
/// </summary>
public class AnimationBuffers
{
    public float[] positions;
    public float[] rotations;
}
