/// <summary>
/// Sends wardrobe events from Unity to the host and installs host-side wardrobe handlers. Each Send
/// method forwards its own name plus its arguments to NativeApi.SendToHost, and each Set method
/// hands its delegate to NativeApi.SetHostDelegate.
/// </summary>
public static class WardrobeNativeApi
{
    /// <summary>
    /// nameof yields the literal method name, so renaming a Send method changes the message name
    /// the host receives.
    /// </summary>
    public static void SendOutfitChanged(string outfitId, int outfitType) { NativeApi.SendToHost(nameof(SendOutfitChanged), outfitId, outfitType); }

    public static void SendOutfitLoadingFailed(string outfitId, int outfitType) { NativeApi.SendToHost(nameof(SendOutfitLoadingFailed), outfitId, outfitType); }

    public static void SendOutfitBackgroundChanged(string outfitId) { NativeApi.SendToHost(nameof(SendOutfitBackgroundChanged), outfitId); }

    public static void SendOutfitBackgroundLoadingFailed(string outfitId) { NativeApi.SendToHost(nameof(SendOutfitBackgroundLoadingFailed), outfitId); }

    public static void SetChangeClothDelegate(WardrobeHostNativeApi.ChangeClothDelegate cb) { NativeApi.SetHostDelegate(cb); }

    public static void SetChangeHairDelegate(WardrobeHostNativeApi.ChangeHairDelegate cb) { NativeApi.SetHostDelegate(cb); }

    public static void SetChangeOutfitBackgroundDelegate(WardrobeHostNativeApi.ChangeOutfitBackgroundDelegate cb) { NativeApi.SetHostDelegate(cb); }

    public static void SetChangeHairColorDelegate(WardrobeHostNativeApi.ChangeHairColorDelegate cb) { NativeApi.SetHostDelegate(cb); }

    public static void SetSetCameraDistanceDelegate(WardrobeHostNativeApi.SetCameraDistanceDelegate cb) { NativeApi.SetHostDelegate(cb); }
}
