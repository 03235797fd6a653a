using System;

[Serializable]
public class BaseLaunchConfig
{
    public int cameraIndex;
    public float backgroundAlpha;
    public string clothId;
    public string hairId;
    public BackgroundsConfig? backgroundsConfig;
}
