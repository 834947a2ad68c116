/*
 * Checks a server-issued licence token offline. Verify splits the token into version, payload and
 * signature, then checks the ECDSA P-256 SHA-256 signature over the first two parts against the
 * embedded public key. Only then does it read the JSON payload into an Entitlement, whose setters
 * are private, so only Verify fills them. A malformed, badly signed, incomplete or expired token
 * yields null instead of an exception, so callers only need to test for null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BradaRa.Agent.Account;

/// <summary>
/// Verifica o entitlement (licença assinada ECDSA P-256) emitido pelo servidor,
/// conferindo a assinatura localmente com a chave pública embutida
/// (nenhum segredo fica no cliente). Funciona offline até o vencimento.
/// Formato do token: v1.{payloadBase64Url}.{assinaturaBase64Url}
/// </summary>
public sealed class Entitlement
{
    /// <summary>
    /// Filled from sub; it is empty when the claim is absent or not a string.
    /// </summary>
    public string UserId { get; private set; } = string.Empty;
    public string Email { get; private set; } = string.Empty;
    public string? PlanId { get; private set; }
    public string? PlanName { get; private set; }
    public bool Active { get; private set; }
    public bool AiIncluded { get; private set; }
    public bool Free { get; private set; }
    public bool EmailConfirmed { get; private set; }
    /// <summary>
    /// Empty unless the signed payload has a modules array; entries that are not strings are
    /// dropped.
    /// </summary>
    public IReadOnlyList<string> Modules { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Matches ignoring case, so PRO and pro count as the same module.
    /// </summary>
    public bool HasModule(string module) =>
        Modules.Any(m => string.Equals(m, module, StringComparison.OrdinalIgnoreCase));
    public DateTimeOffset IssuedAt { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }

    /// <summary>Valida o token: formato, assinatura ECDSA e vencimento. Null se inválido.</summary>
    public static Entitlement? Verify(string? token, DateTimeOffset now, string publicKey = LicenseKey.PublicKey)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Trim().Split('.');
        // Requires exactly three dot-separated parts with the literal prefix v1; anything else is
        // refused before any cryptographic work.
        if (parts.Length != 3 || parts[0] != "v1") return null;

        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);

            // The signature covers the version and the payload text exactly as received after
            // trimming, so re-encoding the payload would fail verification.
            var signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // Expects the fixed-length r-then-s signature form, 64 bytes for P-256, not DER.
            if (!ec.VerifyData(signedData, FromBase64Url(parts[2]),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            // The payload is parsed only after the signature has passed.
            using var doc = JsonDocument.Parse(FromBase64Url(parts[1]));
            var p = doc.RootElement;
            // iat and exp must be present as integer Unix seconds. A missing one throws
            // KeyNotFoundException and a non-number throws InvalidOperationException, and the
            // catch below turns both into null.
            var e = new Entitlement
            {
                UserId = Str(p, "sub") ?? string.Empty,
                Email = Str(p, "email") ?? string.Empty,
                PlanId = Str(p, "plan"),
                PlanName = Str(p, "planName"),
                Active = Bool(p, "active"),
                AiIncluded = Bool(p, "aiIncluded"),
                Free = Bool(p, "free"),
                EmailConfirmed = Bool(p, "emailConfirmed"),
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds(p.GetProperty("iat").GetInt64()),
                ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(p.GetProperty("exp").GetInt64()),
            };
            // Módulos na assinatura; sem o campo, a licença fica sem módulo nenhum.
            if (p.TryGetProperty("modules", out var mods) && mods.ValueKind == JsonValueKind.Array)
                e.Modules = mods.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.String)
                    .Select(m => m.GetString()!).ToList();
            // The expiry check is strict: a token whose exp equals now is already refused.
            return e.ExpiresAt > now ? e : null;
        }
        // Genéricos: o formato, o JSON e a assinatura vêm do cliente.
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException
            or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static byte[] FromBase64Url(string s)
    {
        // Maps the URL-safe alphabet back to standard Base64.
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length remainder of 2 needs two equals signs and a remainder of
        // 3 needs one. A remainder of 1 can never be valid, so it throws FormatException, which
        // Verify catches.
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }
        return Convert.FromBase64String(b64);
    }
}
