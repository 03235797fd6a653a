public interface IAnimatorNodeTargetWeightController
{
    /// <summary>Target 0..1 weight of the Animator controller node.</summary>
    float GetTargetWeight(CharacterData characterData);
}
