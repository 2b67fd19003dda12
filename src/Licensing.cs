using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>
/// Expires is held in UTC, so Expired compares it against DateTime.UtcNow rather than local time.
/// </summary>
public sealed record LicenseInfo(LicenseTier Tier, string Owner, DateTime? Expires, string Id)
{
    public static readonly LicenseInfo Free = new(LicenseTier.Free, "", null, "");
    public bool Expired => Expires is { } e && e < DateTime.UtcNow;
    /// <summary>
    /// An expired key keeps its stored Tier but grants only Free, so every tier check should read
    /// Effective.
    /// </summary>
    public LicenseTier Effective => Expired ? LicenseTier.Free : Tier;
    public string Badge => Effective switch { LicenseTier.Pro => "PRO", LicenseTier.God => "👑 GOD MODE", _ => "FREE" };
}

/// <summary>Offline key verification. A key is minted by the developer's signing tool
/// and only the *public* half of the key pair is baked in here, so verifying never needs a
/// server.</summary>
public static class Licensing
{
    // Public half of the main signing key pair; the private half is never shipped.
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEra6tk6wjB2RPXH7ind76lb1RN67apsOUq5gzWBfHpis8eu4gre8kcpy4f/P2n0ovr4+tuwmHfK8dJz2BgnDGpA==";
    // Public half of the store signing key pair. Keys it signs may only grant Pro.
    private const string StorePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWgx+JGUINyypPhjHZN0FRtzXUL7BXKhQ2kX9NEe4FvCiXI6i8rHJheTPxkj9SynVnaC5W7nya/+jtDVgme8MEw==";

    private static string FilePath => Path.Combine(BotHost.UserDataDir, "license.key");

    public static LicenseInfo Current { get; private set; } = Load();
    public static event Action? Changed;
    public static bool IsPro => Current.Effective >= LicenseTier.Pro;

    private static LicenseInfo Load()
    {
        try
        {
            // Any unreadable, invalid or missing key file falls back to Free rather than failing
            // startup.
            if (File.Exists(FilePath)) return Validate(File.ReadAllText(FilePath).Trim(), out _) ?? LicenseInfo.Free;
        }
        catch (IOException) { }
        return LicenseInfo.Free;
    }

    private sealed record Payload(string tier, string owner, long? exp, string id);

    /// <summary>Returns the license a key grants, or null if it's not a valid key.</summary>
    public static LicenseInfo? Validate(string key, out string error)
    {
        error = "";
        key = key.Trim();
        var parts = key.Split('.');
        if (parts.Length != 3 || parts[0] != "THR1") { error = "That doesn't look like a THRONE key (it starts with THR1.)."; return null; }
        try
        {
            var data = B64(parts[1]);
            var sig = B64(parts[2]);
            // A key is signed by either the main key or the store key.
            var useStoreKey = false;
            if (!Verify(PublicKey, data, sig))
            {
                // The store key is tried only after the main key fails, so a payload signed by the
                // main key is never held to the Pro-only rule.
                if (!Verify(StorePublicKey, data, sig)) { error = "Invalid key (signature check failed)."; return null; }
                useStoreKey = true;
            }
            var p = JsonSerializer.Deserialize<Payload>(data);
            if (p is null || !Enum.TryParse<LicenseTier>(p.tier, true, out var tier)) { error = "Invalid key."; return null; }
            // A store key may only unlock Pro.
            if (useStoreKey && tier != LicenseTier.Pro)
            { error = "Invalid key."; return null; }
            // exp is Unix seconds; a payload without exp gives a key that never expires.
            var lic = new LicenseInfo(tier, p.owner, p.exp is { } e ? DateTimeOffset.FromUnixTimeSeconds(e).UtcDateTime : null, p.id);
            // An expired key still returns its info, with the error set, so callers can show who
            // owned it; Activate refuses it.
            if (lic.Expired) error = $"This key expired on {lic.Expires:MMM d, yyyy}.";
            return lic;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        { error = "Invalid key."; return null; }
    }

    public static bool Activate(string key, out string message)
    {
        var lic = Validate(key, out var error);
        if (lic is null || lic.Expired) { message = error; return false; }
        Directory.CreateDirectory(BotHost.UserDataDir);
        // The trimmed key is stored, so Load reads back exactly what was validated.
        File.WriteAllText(FilePath, key.Trim());
        Current = lic;
        message = lic.Tier == LicenseTier.God
            ? $"👑 GOD MODE unlocked for {lic.Owner}. Everything is yours, forever."
            : $"PRO unlocked for {lic.Owner}" + (lic.Expires is { } x ? $" until {x:MMM d, yyyy}." : ".");
        Changed?.Invoke();
        return true;
    }

    public static void Deactivate()
    {
        // File.Delete does nothing if the file is absent, so deactivating twice is harmless.
        try { File.Delete(FilePath); } catch (IOException) { }
        Current = LicenseInfo.Free;
        Changed?.Invoke();
    }

    private static bool Verify(string publicKey, byte[] payload, byte[] signature)
    {
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        return ec.VerifyData(payload, signature, HashAlgorithmName.SHA256);
    }

    private static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that base64url drops, e.g. length 6 gets 2 pads to reach 8;
        // length 8 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
