using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GShared.Networking.Packets;

namespace GClient.Scripting;

/// <summary>
/// The hash-addressed local store for compiled Weapon scripts: one
/// entry per Weapon name, checked against the granted content hash, so joining a server whose
/// grant set is unchanged skips the compile round-trip. Kept under the content root's
/// scripts/weapons/.
///
/// Each entry is AES-GCM sealed under a per-machine key: this is tamper-evidence, so a
/// casual reader of the install folder cannot edit an entry while believing the client trusts it.
/// </summary>
public sealed class WeaponCache
{
    private static readonly byte[] Magic = "GWPN"u8.ToArray();
    private const byte Version = 1;
    private const int HashSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The layout is magic(4) + version(1) + hash(32) + nonce(12) + tag(16) = 65 header bytes, so
    /// the nonce starts at 37, the tag at 49 and the ciphertext at 65.
    /// </summary>
    private const int HeaderSize = 4 + 1 + HashSize + NonceSize + TagSize;
    private const string Extension = ".gw";

    private readonly string _root;
    private readonly byte[] _key;

    public WeaponCache(string cacheRoot)
    {
        _root = Path.Join(cacheRoot, "scripts", "weapons");
        Directory.CreateDirectory(_root);
        // Tamper-evidence, not confidentiality: the key is derived from the machine name,
        // which any local observer can learn. MachineName is ComputerName on Windows and the
        // kernel's nodename (gethostname) on Unix, so one expression covers both.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"galmevan-weapon-cache-v1{Environment.MachineName}"));
    }

    /// The cached script for this Weapon's name, but only while the bytes still hash to the
    /// granted content hash — the identity the server computed, never re-derived here. An
    /// unreadable entry is treated as absent rather than as an error: the compile path fixes it.
    public bool TryRead(string name, byte[] expectedHash, out string js)
    {
        js = "";
        var path = PathFor(name);
        if (path == null || !File.Exists(path))
            return false;
        try
        {
            var f = File.ReadAllBytes(path);
            // The header hash is checked before decrypting, so an entry for an older grant is
            // rejected cheaply without any crypto work.
            if (f.Length < HeaderSize
                || !((ReadOnlySpan<byte>)f).Slice(0, 4).SequenceEqual(Magic)
                || f[4] != Version
                || !((ReadOnlySpan<byte>)f).Slice(5, HashSize).SequenceEqual(expectedHash))
                return false;

            var nonce = f.AsSpan(37, NonceSize);
            var tag = f.AsSpan(49, TagSize);
            var ciphertext = f.AsSpan(HeaderSize);
            var plain = new byte[ciphertext.Length];
            using var gcm = new AesGcm(_key, TagSize);
            gcm.Decrypt(nonce, ciphertext, tag, plain);
            // The decrypted bytes are hashed again, so a valid entry stored under the wrong header
            // hash is still refused.
            if (!((ReadOnlySpan<byte>)SHA256.HashData(plain)).SequenceEqual(expectedHash))
                return false;
            js = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception)
        {
            return false; // tampered with, or written when the platform's crypto didn't match
        }
    }

    public void Write(string name, byte[] hash, string js)
    {
        var path = PathFor(name);
        if (path == null)
            return;
        var plain = Encoding.UTF8.GetBytes(js);
        // A fresh random nonce is used for every write, because reusing a nonce under the same key
        // breaks AES-GCM.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[plain.Length];
        using (var gcm = new AesGcm(_key, TagSize))
            gcm.Encrypt(nonce, plain, ciphertext, tag);

        var file = new byte[HeaderSize + ciphertext.Length];
        Magic.CopyTo(file, 0);
        file[4] = Version;
        hash.CopyTo(file, 5);
        nonce.CopyTo(file, 37);
        tag.CopyTo(file, 49);
        ciphertext.CopyTo(file, HeaderSize);

        // Write-then-rename so a half-written file never survives a crash.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, file);
        // The rename replaces any existing entry in one step, so a reader sees either the old file
        // or the new one and never a partial file.
        File.Move(tmp, path, overwrite: true);
    }

    /// Removes a cached script. Absent or unsafe names are ignored.
    public void Delete(string name)
    {
        var path = PathFor(name);
        if (path != null && File.Exists(path))
            File.Delete(path);
    }

    /// Every cached Weapon name — the view of what the local cache holds.
    public IEnumerable<string> CachedNames()
    {
        foreach (string file in Directory.GetFiles(_root, "*" + Extension))
            yield return Path.GetFileNameWithoutExtension(file);
    }

    /// A name only ever becomes a path when it matches the constrained shape Weapon ids must
    /// have; nothing a malicious server sends can walk out of the cache directory.
    private string? PathFor(string name)
    {
        // Only non-empty names of ASCII letters, digits, '-' and '_' map to a path, which rules
        // out separators, dots and "..".
        if (name.Length == 0)
            return null;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))
                return null;
        return Path.Join(_root, name + Extension);
    }
}
