/// <summary>Blittable twin of PostProcessBlendShapesSettings.Mode.</summary>
public enum PostProcessBlendShapeMode
{
    Steps,
    Curve,
}
