// Cloth layers from inner to outer (compared by value). The first letter of СLOTHES is Cyrillic, as at the use site.
public enum ClothLayer
{
    СLOTHES = 0,
}
