using System.Security.Cryptography;
using System.Text;

namespace GShared.Networking;

/// <summary>
/// A server's identity key (ECDSA P-256). The server signs each client's handshake nonce with it;
/// clients pin the fingerprint, the hex SHA-256 of the public key.
/// </summary>
public sealed class ServerIdentity
{
    private readonly ECDsa _key;

    private ServerIdentity(ECDsa key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Fingerprint = FingerprintOf(PublicKey);
    }

    /// <summary>The public key as DER SubjectPublicKeyInfo, as sent in the handshake.</summary>
    public byte[] PublicKey { get; }

    public string Fingerprint { get; }

    /// <summary>A fresh key, kept in memory only.</summary>
    public static ServerIdentity Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Reads the key from a PEM file, or generates one and writes it there, so a server keeps its
    /// identity across restarts.
    /// </summary>
    public static ServerIdentity LoadOrCreate(string keyPath)
    {
        if (File.Exists(keyPath))
        {
            var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(keyPath));
            return new ServerIdentity(key);
        }
        var identity = Generate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyPath))!);
        File.WriteAllText(keyPath, identity._key.ExportPkcs8PrivateKeyPem());
        return identity;
    }

    public byte[] Sign(byte[] nonce) => _key.SignData(nonce, HashAlgorithmName.SHA256);

    /// <summary>False for a signature that doesn't match, and for a key that can't be read.</summary>
    public static bool Verify(byte[] publicKey, byte[] nonce, byte[] signature)
    {
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
        }
        catch (CryptographicException)
        {
            return false;
        }
        return key.VerifyData(nonce, signature, HashAlgorithmName.SHA256);
    }

    public static string FingerprintOf(byte[] publicKey) => Convert.ToHexStringLower(SHA256.HashData(publicKey));

    /// <summary>
    /// Compares two fingerprints ignoring case, spaces and ':' separators, in constant time.
    /// </summary>
    public static bool FingerprintEquals(string pin, string remote)
    {
        var a = Encoding.ASCII.GetBytes(Normalize(pin));
        var b = Encoding.ASCII.GetBytes(Normalize(remote));
        return a.Length > 0 && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static string Normalize(string fingerprint) =>
        string.Concat(fingerprint.Where(c => c != ':' && !char.IsWhiteSpace(c))).ToLowerInvariant();
}
