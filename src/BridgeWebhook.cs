/*
 * Authenticates and decodes incoming webhook deliveries. Verify parses a t=...,v1=... header and
 * rejects timestamps outside a tolerance window, which is five minutes by default and applies in
 * either direction. It then compares, in constant time, a lowercase hex HMAC-SHA256 over the
 * timestamp, a dot and the raw body. Parse turns accepted bytes into a BridgeEvent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalnonia.Bridge;

/// <summary>
/// Webhook imzasının yoxlanması: HMAC-SHA256(secret, "t.body").
/// </summary>
public static class BridgeWebhook
{
    /// <summary>Başlıq: <c>t=&lt;unix&gt;,v1=&lt;hex&gt;</c>; HMAC <c>t.</c> prefiksi və gövdə baytları üzərində hesablanır.</summary>
    public static bool Verify(string secret, string? signatureHeader, byte[] body, TimeSpan? tolerance = null, DateTimeOffset? now = null)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(signatureHeader)) return false;

        string? tHdr = null, vHdr = null;
        foreach (var part in signatureHeader.Split(','))
        {
            // A split limit of 2 keeps any further '=' inside the value, pieces without '=' and
            // unknown keys are ignored, and a repeated key keeps its last value.
            var kv = part.Trim().Split('=', 2);
            if (kv.Length != 2) continue;
            if (kv[0] == "t") tHdr = kv[1];
            else if (kv[0] == "v1") vHdr = kv[1];
        }
        if (tHdr is null || vHdr is null || !long.TryParse(tHdr, out var ts)) return false;

        // Abs counts clock skew both ways: with ts 1000 and now 1200 the age is 200 seconds,
        // within the default 300.
        var age = Math.Abs((now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() - ts);
        if (age > (tolerance ?? TimeSpan.FromMinutes(5)).TotalSeconds) return false;

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var prefix = Encoding.UTF8.GetBytes(tHdr + ".");
        var signed = new byte[prefix.Length + body.Length];
        Buffer.BlockCopy(prefix, 0, signed, 0, prefix.Length);
        Buffer.BlockCopy(body, 0, signed, prefix.Length, body.Length);
        // The computed hex is lowercase and the received value is lowercased, so uppercase hex in
        // the header still matches, and FixedTimeEquals returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(ToHex(hmac.ComputeHash(signed))),
            Encoding.ASCII.GetBytes(vHdr.ToLowerInvariant()));
    }

    /// <summary>Oxunmayan (JSON olmayan) gövdədə null qaytarır.</summary>
    public static BridgeEvent? Parse(byte[] body)
    {
        try { return JsonSerializer.Deserialize<BridgeEvent>(body, BridgeClient.Json); }
        catch (JsonException) { return null; }
    }

    private static string ToHex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
}
