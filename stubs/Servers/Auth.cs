// Stand-in for the auth service (POST /api/signup, /api/login): accounts in memory, random tokens
// with an expiry, looked up in-process by the social, Login Server and game server stand-ins.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Servers;

public sealed class Auth
{
    private sealed record Account(string Email, string Name, byte[] Salt, byte[] Hash);

    private static readonly Regex AccountName = new("^[A-Za-z0-9_]{3,20}$");
    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Account, DateTimeOffset Expires)> _tokens = new();

    /// <summary>How long a token issued by /api/login stays valid.</summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);

    /// <summary>The account a token was issued to, or null when the token is unknown or expired.</summary>
    public string? AccountFor(string token)
        => _tokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow ? t.Account : null;

    /// <summary>The account's name as it signed up, or null when there is no such account.</summary>
    public string? NameOf(string account)
    {
        lock (_byName)
            return _byName.TryGetValue(account, out var a) ? a.Name : null;
    }

    internal Task Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        if (ctx.Request.HttpMethod != "POST" || path is not ("/api/login" or "/api/signup"))
        {
            HttpHost.Reply(ctx, 404, new { error = "Not found." });
            return Task.CompletedTask;
        }
        if (HttpHost.ReadJson(ctx) is not { } body)
        {
            HttpHost.Reply(ctx, 400, new { error = "Invalid request." });
            return Task.CompletedTask;
        }
        if (path == "/api/signup")
            Signup(ctx, HttpHost.Str(body, "email"), HttpHost.Str(body, "accountName"), HttpHost.Str(body, "password"));
        else
            Login(ctx, HttpHost.Str(body, "email"), HttpHost.Str(body, "password"));
        return Task.CompletedTask;
    }

    private void Signup(HttpListenerContext ctx, string email, string name, string password)
    {
        var details = new List<string>();
        if (!email.Contains('@'))
            details.Add("Enter a valid email address.");
        if (!AccountName.IsMatch(name))
            details.Add("Account name must be 3-20 characters: letters, digits, underscore.");
        if (password.Length is < 8 or > 128)
            details.Add("Password must be 8-128 characters.");
        if (details.Count > 0)
        {
            HttpHost.Reply(ctx, 400, new { details });
            return;
        }
        var salt = RandomNumberGenerator.GetBytes(16);
        lock (_byName)
        {
            if (_byEmail.ContainsKey(email))
            {
                HttpHost.Reply(ctx, 409, new { error = "That email is already registered." });
                return;
            }
            if (_byName.ContainsKey(name))
            {
                HttpHost.Reply(ctx, 409, new { error = "That account name is taken." });
                return;
            }
            _byEmail[email] = _byName[name] = new Account(email, name, salt, Hash(password, salt));
        }
        HttpHost.Reply(ctx, 200, new { accountName = name });
    }

    private void Login(HttpListenerContext ctx, string email, string password)
    {
        Account? account;
        lock (_byName)
            _byEmail.TryGetValue(email, out account);
        if (account is null || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt)))
        {
            HttpHost.Reply(ctx, 401, new { error = "Wrong email or password." });
            return;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expires = DateTimeOffset.UtcNow + TokenLifetime;
        _tokens[token] = (account.Name, expires);
        HttpHost.Reply(ctx, 200, new { token, accountName = account.Name, expiresAt = expires.ToUnixTimeMilliseconds() });
    }

    private static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
}
