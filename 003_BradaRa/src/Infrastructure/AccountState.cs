using System.Text.Json.Serialization;
using BradaRa.Agent.Account;

namespace BradaRa.Infrastructure;

/// <summary>
/// Conta do usuário, salva pelo plugin.
/// O token mora criptografado com a mesma DPAPI da chave de API.
/// </summary>
public sealed class AccountState
{
    public string? EncryptedToken { get; set; }
    public string? Email { get; set; }
    public string? EntitlementToken { get; set; }
    public string? Summary { get; set; }
    public string? AccountUrl { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    /// <summary>De quem é esta conta: "dono" ou "membro".</summary>
    public string Role { get; set; } = "dono";
    public bool UltraEnabled { get; set; }
    public string? AccountOwnerEmail { get; set; }
    /// <summary>Acima disso (centavos) o assistente pede OK antes de gastar.</summary>
    public long ConfirmAboveCents { get; set; } = 500;
    public long? BalanceCents { get; set; }
    public long MonthCents { get; set; }
    public long PacksCents { get; set; }
    public long WelcomeCents { get; set; }
    public DateTimeOffset? WelcomeExpiresAt { get; set; }
    /// <summary>Null ou vazio = servidor padrão.</summary>
    public string? ServerUrl { get; set; }

    [JsonIgnore] public bool IsSignedIn => !string.IsNullOrEmpty(EncryptedToken) || EnvToken != null;
    [JsonIgnore] public bool IsOwner => Role != "membro";

    /// <summary>O token da variável de ambiente, quando existe, passa na frente do salvo.</summary>
    public string? GetToken() => EnvToken ?? PluginSettings.Decrypt(EncryptedToken);

    private static string? EnvToken
    {
        get
        {
            string? value = Environment.GetEnvironmentVariable("BRADARA_ACCOUNT_TOKEN");
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    public string GetServerUrl() =>
        string.IsNullOrWhiteSpace(ServerUrl) ? LicenseKey.DefaultServerUrl : ServerUrl.Trim().TrimEnd('/');

    /// <summary>Confere a assinatura do direito de uso localmente, sem servidor.</summary>
    public Entitlement GetEntitlement() =>
        Entitlement.Verify(EntitlementToken, DateTimeOffset.UtcNow,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEWt48brsNr0NhzEtye5NqRYUihB5gYfMUP8Lo3FJLTqmU8XzkbvEe2QhGfw6CDhxC+ky+ujfIuHiBiD4s/fLSw==");

    public void SignIn(string token, string email)
    {
        EncryptedToken = PluginSettings.Encrypt(token);
        Email = email;
        EntitlementToken = null;
        Summary = null;
        CheckedAt = null;
        BalanceCents = null;
    }

    public void SignOut()
    {
        EncryptedToken = null;
        EntitlementToken = null;
        Summary = null;
        CheckedAt = null;
        BalanceCents = null;
        MonthCents = PacksCents = WelcomeCents = 0;
        WelcomeExpiresAt = null;
        Role = "dono";
        UltraEnabled = false;
        AccountOwnerEmail = null;
    }

    /// <summary>
    /// Copia o que o servidor informou sobre a conta.
    /// </summary>
    public void Apply(AccountInfo info)
    {
        Email = info.Email;
        EntitlementToken = info.Entitlement;
        Summary = info.Summary();
        AccountUrl = info.AccountUrl;
        CheckedAt = DateTimeOffset.UtcNow;
        BalanceCents = info.BalanceCents;
        MonthCents = info.MonthCents ?? 0;
        PacksCents = info.PacksCents ?? 0;
        WelcomeCents = info.WelcomeCents ?? 0;
        if (WelcomeCents <= 0) WelcomeExpiresAt = null;
        Role = info.Role;
        UltraEnabled = info.UltraEnabled;
        AccountOwnerEmail = info.AccountOwnerEmail;
        if (info.Caps?.ConfirmAbove is { } ask) ConfirmAboveCents = ask;
    }

    public void UpdateBalance(long cents) => BalanceCents = cents;
}
