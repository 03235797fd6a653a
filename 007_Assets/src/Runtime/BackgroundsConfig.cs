using System;

// backgroundType: 0 = backgroundIndex of the scene, 1 = backgroundId of an asset, 2 = dynamic background from albedoURL/depthURL.
[Serializable]
public struct BackgroundsConfig
{
    public int backgroundType;
    public int backgroundIndex;
    public string backgroundId;
    public string albedoURL;
    public string depthURL;
    public float brightness;
    public float extrusionPower;
}
