public interface IHasOutfitID
{
    string GetId();
}
