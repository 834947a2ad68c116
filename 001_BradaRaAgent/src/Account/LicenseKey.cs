/*
 * Holds the embedded key used to verify licences. It also resolves the server base URL in priority
 * order: first a non-blank environment variable, then an assembly metadata entry, then the
 * built-in fallback.
 */
using System.Reflection;

namespace BradaRa.Agent.Account;

/// <summary>Chave pública das licenças e endereço padrão do servidor.</summary>
public static class LicenseKey
{
    /// <summary>Chave pública P-256 (SubjectPublicKeyInfo Base64) do servidor.</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEWt48brsNr0NhzEtye5NqRYUihB5gYfMUP8Lo3FJLTqmU8XzkbvEe2QhGfw6CDhxC+ky+ujfIuHiBiD4s/fLSw==";

    /// <summary>
    /// Alvo padrão quando nada o sobrepõe. BRADARA_SERVER_URL ou o metadata do assembly
    /// (MeldatraServerUrl) têm prioridade.
    /// </summary>
    public const string FallbackServerUrl = "https://server.example";

    public static string DefaultServerUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("BRADARA_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim().TrimEnd('/');
            var meta = typeof(LicenseKey).Assembly
                .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "MeldatraServerUrl")?.Value;
            // Both overrides lose surrounding spaces and trailing slashes; the fallback is
            // returned as written.
            return !string.IsNullOrWhiteSpace(meta) ? meta.Trim().TrimEnd('/') : FallbackServerUrl;
        }
    }
}
