using GShared.Animations;
using GShared.Networking;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Animations;

/// <summary>
/// Animations and images by name, fetched through the asset resolver on first use and kept. An
/// animation NAME is the file NAME.gani (AssetCategory.Gani). Nothing here waits: a name not in
/// yet reads as null and is asked for once; one that failed stays null. Textures are made once the
/// graphics device is known, which the first animation draw hands over.
/// </summary>
public sealed class GanManager
{
    private readonly Action<string, AssetCategory, Action<string?>> _request;
    private readonly Dictionary<string, Gani?> _ganis = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Action<Gani?>>> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string, AssetCategory), Texture2D?> _textures = new();
    private readonly Dictionary<(string, AssetCategory), string> _arrived = new();
    private readonly Dictionary<(string, PlayerColors), Texture2D> _recolored = new();

    /// <summary><paramref name="request"/> resolves an asset to a local file path (null when the
    /// server has none), possibly later.</summary>
    public GanManager(Action<string, AssetCategory, Action<string?>> request) => _request = request;

    /// <summary>The device textures are made on; set by the first animation draw.</summary>
    internal GraphicsDevice? Device { get; set; }

    /// <summary>Hands the animation to <paramref name="onReady"/>, at once when it is in, else
    /// when it arrives; null when it is missing or broken.</summary>
    public void Request(string aniName, Action<Gani?> onReady)
    {
        if (_ganis.TryGetValue(aniName, out Gani? gani))
        {
            onReady(gani);
            return;
        }
        if (_waiting.TryGetValue(aniName, out List<Action<Gani?>>? waiting))
        {
            waiting.Add(onReady);
            return;
        }
        _waiting[aniName] = [onReady];
        _request(aniName + ".gani", AssetCategory.Gani, path =>
        {
            Gani? loaded = null;
            try { if (path is not null) loaded = GaniParser.Parse(File.ReadAllText(path)); }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                Console.WriteLine($"[gani] '{aniName}' failed to load: {e.Message}");
            }
            _ganis[aniName] = loaded;
            if (_waiting.Remove(aniName, out List<Action<Gani?>>? callbacks))
                foreach (Action<Gani?> callback in callbacks) callback(loaded);
        });
    }

    /// <summary>The animation if it is in; otherwise null, asking for it the first time.</summary>
    internal Gani? Find(string aniName)
    {
        if (!_ganis.ContainsKey(aniName) && !_waiting.ContainsKey(aniName)) Request(aniName, _ => { });
        return _ganis.GetValueOrDefault(aniName);
    }

    /// <summary>The texture of an image if it is in; otherwise null, asking for it the first time.</summary>
    public Texture2D? GetTexture(string name, AssetCategory category)
    {
        var key = (name, category);
        if (name.Length == 0) return null;
        if (_textures.TryGetValue(key, out Texture2D? texture))
        {
            if (texture is not null || Device is null || !_arrived.Remove(key, out string? path)) return texture;
            try { return _textures[key] = Texture2D.FromFile(Device, path); }
            catch (Exception e) { Console.WriteLine($"[gani] Image '{name}' failed to load: {e.Message}"); }
            return null;
        }
        _textures[key] = null;
        _request(name, category, path =>
        {
            if (path is null) Console.WriteLine($"[gani] Image '{name}' unavailable.");
            else _arrived[key] = path;
        });
        return null;
    }

    /// <summary>
    /// A head or body image dressed in a color set: pixels painted in a slot's default color take
    /// the set's color for that slot, so art drawn in the default colors can be recolored.
    /// </summary>
    internal Texture2D? GetTexture(string name, PlayerColors colors)
    {
        Texture2D? texture = GetTexture(name, AssetCategory.Image);
        if (texture is null || colors == PlayerColors.Default) return texture;
        if (_recolored.TryGetValue((name, colors), out Texture2D? recolored)) return recolored;
        Color[] from = Slots(PlayerColors.Default), to = Slots(colors);
        var pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        for (int i = 0; i < pixels.Length; i++)
        {
            int slot = Array.IndexOf(from, new Color(pixels[i], 255));
            if (slot >= 0 && pixels[i].A > 0) pixels[i] = new Color(to[slot], pixels[i].A);
        }
        recolored = new Texture2D(texture.GraphicsDevice, texture.Width, texture.Height);
        recolored.SetData(pixels);
        return _recolored[(name, colors)] = recolored;
    }

    private static Color[] Slots(PlayerColors c)
        => [.. new[] { c.Skin, c.Coat, c.Sleeves, c.Shoes, c.Belt }.Select(rgb => new Color(rgb.R, rgb.G, rgb.B))];
}
