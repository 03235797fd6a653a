using System;

[Serializable]
public struct OutfitConfig
{
    public string clothId;
    public string hairId;
}
