using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SessionsPro.Core;

/// <summary>
/// What a license token says: a short tail of its key, the device it was issued to, and when it
/// was issued and runs out (Unix seconds).
/// </summary>
public sealed record LicensePayload(string Hint, string DeviceId, long IssuedAt, long ExpiresAt);

/// <summary>
/// Checks license tokens: base64url(JSON payload) "." base64url(Ed25519 signature over the payload
/// bytes), signed by the maker.
/// </summary>
public static class LicenseVerifier
{
    // The maker's public key, the same one UpdateController checks installers with. Only the maker
    // holds its private key, so only the maker's server can issue a token that verifies.
    const string MakerPublicKey = "GK8GiAglPs/xmH8DdL2hvCnkFMWDG0AnVA4+7CIZ8KU=";
    static readonly Ed25519PublicKeyParameters Key = new(Convert.FromBase64String(MakerPublicKey));

    /// <summary>A stable id for this PC that doesn't reveal its MachineGuid.</summary>
    public static string DeviceId(string machineGuid) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("SessionsProForCodex device " + machineGuid)));

    /// <summary>The payload of a token the maker signed for this device and that hasn't run out, else null.</summary>
    public static LicensePayload? Verify(string token, string deviceId) =>
        VerifyIgnoringExpiry(token, deviceId) is { } payload && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < payload.ExpiresAt
            ? payload : null;

    /// <summary>As <see cref="Verify"/>, but a token past its expiry still counts, so it can be renewed.</summary>
    public static LicensePayload? VerifyIgnoringExpiry(string token, string deviceId)
    {
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            if (!SignedBy(Key, payload, signature)) return null;
            var read = JsonSerializer.Deserialize<LicensePayload>(payload, LicenseJson.Options);
            return read?.DeviceId == deviceId ? read : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>True when <paramref name="signature"/> is the key's Ed25519 signature over <paramref name="data"/>.</summary>
    internal static bool SignedBy(Ed25519PublicKeyParameters key, byte[] data, byte[] signature)
    {
        var signer = new Ed25519Signer();
        signer.Init(false, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    /// <summary>
    /// True once half the token's lifetime has passed. Renewal is checked every 12 hours, so this
    /// follows whatever lifetime the server chooses and leaves a PC that is offline for a while the
    /// whole second half to renew in.
    /// </summary>
    public static bool NeedsRefresh(LicensePayload payload, DateTimeOffset now) =>
        now.ToUnixTimeSeconds() >= payload.IssuedAt + (payload.ExpiresAt - payload.IssuedAt) / 2;
}
