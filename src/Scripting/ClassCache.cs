using System.Security.Cryptography;
using System.Text;

namespace GClient.Scripting;

/// <summary>
/// An encrypted on-disk store for class scripts downloaded from the map server. Every entry
/// is stored together with its hash: <see cref="TryRead"/> only returns a script whose stored
/// hash and decrypted content both match the hash the caller expects, so a stale entry is
/// invisible to callers rather than being trusted.
///
/// This is a speed-bump, not a vault: AES-GCM checks an authentication tag, so an entry that
/// has been tampered with simply fails to decrypt and is treated as a miss. Since the key is
/// derived from this machine's name (see the constructor), cached classes stay local to their
/// machine.
/// </summary>
public sealed class ClassCache
{
	private static readonly byte[] Magic = "GCLS"u8.ToArray();
	private const byte Version = 1;
	private const int HashSize = 32; // SHA-256
	private const int NonceSize = 12; // AesGcm's standard nonce size
	private const int TagSize = 16; // AesGcm's standard tag size
	/// <summary>
	/// Layout is magic (4), version (1), hash (32), nonce (12), tag (16): 65 bytes before the
	/// ciphertext.
	/// </summary>
	private const int HeaderSize = 4 + 1 + HashSize + NonceSize + TagSize;
	private const string Extension = ".gc";

	private readonly string _root;
	private readonly byte[] _key;

	/// <param name="cacheRoot">The resolved cache directory.</param>
	public ClassCache(string cacheRoot)
	{
		_root = Path.Join(cacheRoot, "scripts", "classes");
		Directory.CreateDirectory(_root);
		// Same machine name gives the same key, so files written on one machine do not decrypt on
		// another.
		_key = SHA256.HashData(Encoding.UTF8.GetBytes("graal-class-cache-v1" + Environment.MachineName));
	}

	/// <summary>
	/// Returns the cached script for <paramref name="name"/> only if it was written under
	/// <paramref name="expectedHash"/>; a mismatch counts as a miss. A missing, undecryptable,
	/// or truncated entry is an ordinary miss too, not an exception — any I/O or validation
	/// problem reads as "nothing cached."
	/// </summary>
	public bool TryRead(string name, byte[] expectedHash, out string js)
	{
		js = "";
		var path = PathFor(name);
		if (path is null || !File.Exists(path)) return false;

		try
		{
			var bytes = File.ReadAllBytes(path);
			// A file shorter than the header cannot hold every field, so it is a miss before any
			// span is sliced.
			if (bytes.Length < HeaderSize) return false;
			if (!bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return false;
			if (bytes[Magic.Length] != Version) return false;

			var cachedHash = bytes.AsSpan(Magic.Length + 1, HashSize);
			// Checked before decrypting, so an entry written under an older hash costs no AES
			// work.
			if (!cachedHash.SequenceEqual(expectedHash)) return false;

			var nonce = bytes.AsSpan(Magic.Length + 1 + HashSize, NonceSize);
			var tag = bytes.AsSpan(Magic.Length + 1 + HashSize + NonceSize, TagSize);
			var cipher = bytes.AsSpan(HeaderSize);

			// GCM ciphertext is the same length as the plaintext, so the buffer matches the cipher
			// span exactly.
			var plain = new byte[cipher.Length];
			using var gcm = new AesGcm(_key, TagSize);
			// Throws on a tag mismatch; the catch below turns that into a miss.
			gcm.Decrypt(nonce, cipher, tag, plain);

			// Belt and braces over the GCM tag (which already rejects corruption): the decrypted
			// plaintext itself must still hash to the key we looked up under.
			if (!SHA256.HashData(plain).AsSpan().SequenceEqual(expectedHash)) return false;

			js = Encoding.UTF8.GetString(plain);
			return true;
		}
		catch (Exception)
		{
			// Anything unexpected here means "no usable cache entry" — let the caller download
			// fresh rather than surfacing a cache bug the player can't act on.
			return false;
		}
	}

	/// <summary>
	/// Encrypts and stores <paramref name="js"/> under <paramref name="name"/>, overwriting any
	/// entry already there.
	/// </summary>
	public void Write(string name, byte[] hash, string js)
	{
		var path = PathFor(name);
		if (path is null) return;

		var plain = Encoding.UTF8.GetBytes(js);
		// A fresh random nonce per write, because reusing a nonce with the same key breaks GCM.
		var nonce = RandomNumberGenerator.GetBytes(NonceSize);
		var tag = new byte[TagSize];
		var cipher = new byte[plain.Length];

		using var gcm = new AesGcm(_key, TagSize);
		gcm.Encrypt(nonce, plain, cipher, tag);

		var file = new byte[HeaderSize + cipher.Length];
		Magic.CopyTo(file, 0);
		file[Magic.Length] = Version;
		hash.CopyTo(file, Magic.Length + 1);
		nonce.CopyTo(file, Magic.Length + 1 + HashSize);
		tag.CopyTo(file, Magic.Length + 1 + HashSize + NonceSize);
		cipher.CopyTo(file, HeaderSize);

		// Writing to a temp file and then moving it means readers see the old entry or the new
		// one, never a half-written file.
		var tmp = path + ".tmp";
		File.WriteAllBytes(tmp, file);
		File.Move(tmp, path, overwrite: true);
	}

	/// <summary>Removes <paramref name="name"/>'s cached copy if one exists; a no-op otherwise.</summary>
	public void Delete(string name)
	{
		var path = PathFor(name);
		if (path is not null && File.Exists(path)) File.Delete(path);
	}

	/// <summary>Every class name that currently has an entry on disk (by file name, not validity).</summary>
	public IEnumerable<string> CachedNames()
	{
		foreach (var file in Directory.GetFiles(_root, "*" + Extension))
			yield return Path.GetFileNameWithoutExtension(file);
	}

	/// <summary>
	/// Guards the class name before it becomes a file name: anything that isn't a plain
	/// letter, digit, hyphen, or underscore is refused outright rather than sanitized, so a
	/// name that could escape the cache folder (path separators, "..") never reaches the
	/// filesystem.
	/// </summary>
	private string? PathFor(string name)
	{
		// An empty name would map to a file called only ".gc", so it is refused like any other bad
		// name.
		if (name.Length == 0) return null;
		foreach (var c in name)
		{
			if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return null;
		}
		return Path.Join(_root, name + Extension);
	}
}
