using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradaRa.Normativo;

/// <summary>Serialização única do módulo: JSON compacto, enums por nome, e o hash do conteúdo.</summary>
public static class NormativeJson
{
    public static readonly JsonSerializerOptions Compact = new()
    {
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Como <see cref="Compact"/>, indentado (exportação legível).</summary>
    public static readonly JsonSerializerOptions Indented = new(Compact) { WriteIndented = true };

    /// <summary>SHA-256 (hex minúsculo) do JSON compacto do objeto.</summary>
    public static string Hash(object value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, value.GetType(), Compact))));
}
