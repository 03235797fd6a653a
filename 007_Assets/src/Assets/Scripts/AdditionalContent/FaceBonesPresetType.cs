public enum FaceBonesPresetType
{
    DEFAULT,
    NOSE,
    MOUTH,
    EYES,
    BROWS,
    CHEEKS,
    CHIN,
    EARS
}
