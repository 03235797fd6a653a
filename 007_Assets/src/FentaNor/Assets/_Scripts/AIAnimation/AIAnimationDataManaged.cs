/// <summary>
/// Holds one animation's position and rotation float arrays plus a frame count; EMPTY has empty
/// arrays and a frame count of -1.
/// </summary>
public class AIAnimationDataManaged
{
    public static AIAnimationDataManaged EMPTY = new AIAnimationDataManaged(new float[0], new float[0], -1);

    public float[] positions;
    public float[] rotations;
    public int framesCount;

    public AIAnimationDataManaged(float[] positions, float[] rotations, int framesCount)
    {
        this.positions = positions;
        this.rotations = rotations;
        this.framesCount = framesCount;
    }
}
