public static class WardrobeNativeApi
{
    public static void SendOutfitChanged(string outfitId, int outfitType) { }

    public static void SendOutfitLoadingFailed(string outfitId, int outfitType) { }

    public static void SendOutfitBackgroundChanged(string outfitId) { }

    public static void SendOutfitBackgroundLoadingFailed(string outfitId) { }

    public static void SetChangeClothDelegate(WardrobeHostNativeApi.ChangeClothDelegate cb) { }

    public static void SetChangeHairDelegate(WardrobeHostNativeApi.ChangeHairDelegate cb) { }

    public static void SetChangeOutfitBackgroundDelegate(WardrobeHostNativeApi.ChangeOutfitBackgroundDelegate cb) { }

    public static void SetChangeHairColorDelegate(WardrobeHostNativeApi.ChangeHairColorDelegate cb) { }

    public static void SetSetCameraDistanceDelegate(WardrobeHostNativeApi.SetCameraDistanceDelegate cb) { }
}
