/// <summary>
/// Names the model version; its only member, MODEL_3_0, has the value 0.
/// </summary>
public enum ModelType
{
    MODEL_3_0,
}
