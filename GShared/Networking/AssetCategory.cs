namespace GShared.Networking;

/// <summary>What an asset is used for; the server picks its folder by it.</summary>
public enum AssetCategory
{
    Image,
    LevelImage,
    Sound,
    Texture,
    Gani,
}
