// Extra logic on an outfit prefab, run when the outfit is put on and taken off.
public interface IOutfitCustomLogic
{
    void PutOn(CharacterOutfitData data, Outfit outfit, DressedOutfit dressed);
    void TakeOff(CharacterOutfitData data, Outfit outfit, DressedOutfit dressed);
}
