using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BradaRa.Agent;
using BradaRa.Agent.Account;

namespace BradaRa.Infrastructure
{
    /// <summary>
    /// A sessão da conta Obmetra guardada no computador.
    /// O token de sessão é cifrado (DPAPI) no mesmo molde do token de IA.
    /// </summary>
    public sealed class AccountState
    {
        /// <summary>Tipo da conta no servidor: "dono" (a da empresa) ou "membro"
        /// (pessoa com associação). Vazio em versões antigas — lê-se como dono.</summary>
        public string Role { get; set; } = "dono";

        public string EncryptedToken { get; set; }
        public string Email { get; set; }

        /// <summary>O atestado do servidor — o que prova o plano sem outro contacto.</summary>
        public string EntitlementToken { get; set; }
        public string Summary { get; set; }
        public string AccountUrl { get; set; }
        public DateTimeOffset? CheckedAt { get; set; }

        /// <summary>Saldo de Imagens IA (cêntimos). null = nunca reconciliado.</summary>
        public long? BalanceCents { get; set; }

        /// <summary>Parte incluída na mensalidade neste mês.</summary>
        public long MonthCents { get; set; } = 0;

        /// <summary>Parte que veio de pacotes adicionados.</summary>
        public long PacksCents { get; set; } = 0;

        /// <summary>Parte de boas-vindas do saldo.</summary>
        public long WelcomeCents { get; set; } = 0;

        /// <summary>Quando a parte de boas-vindas expira; null quando não há.</summary>
        public DateTimeOffset? WelcomeExpiresAt { get; set; }

        /// <summary>Verdadeiro quando a conta é o dono (não um membro).</summary>
        [JsonIgnore]
        public bool IsOwner => Role != "membro";
        public bool UltraEnabled { get; set; } = false;
        public long ConfirmAboveCents { get; set; } = 500;
        public string AccountOwnerEmail { get; set; }   // dono da conta, p/ o membro (atestado)
        public string ServerUrl { get; set; }
        [JsonIgnore]
        public bool IsSignedIn => !string.IsNullOrEmpty(EncryptedToken) || EnvToken != null;

        /// <summary>O token desta sessão para invocar tools. Uma variável de ambiente
        /// prevalece — permite outra conta pontual (testes, uma máquina partilhada)
        /// sem mexer na conta gravada.</summary>
        public string GetToken() => EnvToken ?? PluginSettings.Decrypt(EncryptedToken);

        private static string EnvToken
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("BRADARA_ACCOUNT_TOKEN");
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
        }

        public string GetServerUrl() => string.IsNullOrWhiteSpace(ServerUrl)
            ? LicenseKey.DefaultServerUrl
            : ServerUrl.Trim().TrimEnd('/');

        /// <summary>O atestado guardado, verificado offline — <c>null</c> se estiver
        /// corrompido ou com assinatura que não bate.</summary>
        public Entitlement GetEntitlement() =>
            Entitlement.Verify(EntitlementToken, DateTimeOffset.UtcNow,
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEWt48brsNr0NhzEtye5NqRYUihB5gYfMUP8Lo3FJLTqmU8XzkbvEe2QhGfw6CDhxC+ky+ujfIuHiBiD4s/fLSw==");

        /// <summary>Regista uma entrada nova. O plano fica por conhecer até o
        /// servidor confirmar — o atestado antigo, se houver, dá lugar ao vazio
        /// (sem atestado, usa-se o plano gratuito).</summary>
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
            PacksCents = 0; MonthCents = 0; WelcomeCents = 0; WelcomeExpiresAt = null;
            Role = "dono";
            UltraEnabled = false;
            AccountOwnerEmail = null;
            // ConfirmAboveCents && Email preservados na saída
        }

        public void Apply(AccountInfo info)
        {
            Email = info.Email;
            EntitlementToken = info.Entitlement;
            Summary = info.Summary();
            AccountUrl = info.AccountUrl;
            CheckedAt = DateTimeOffset.UtcNow;
            BalanceCents = info.BalanceCents;
            long m;
            long p;
            long w;
            m = info.MonthCents ?? 0; p = info.PacksCents ?? 0; w = info.WelcomeCents ?? 0;
            MonthCents = m; PacksCents = p; WelcomeCents = w;
            if (WelcomeCents <= 0) WelcomeExpiresAt = null;
            Role = info.Role;
            UltraEnabled = info.UltraEnabled;
            AccountOwnerEmail = info.AccountOwnerEmail;
            if (info.Caps?.ConfirmAbove is { } ca) ConfirmAboveCents = ca;
        }

        /// <summary>Novo saldo após uma invocação — o cache actualiza-se sem esperar
        /// pelo próximo refresh.</summary>
        public void UpdateBalance(long cents) => BalanceCents = cents;
    }

    /// <summary>
    /// Protege os dados com a conta Windows do utilizador (DPAPI), em vez de
    /// gravar o token à vista no disco.
    /// </summary>
    public sealed class LocalProtector : BradaRa.Agent.History.IDataProtector
    {
        public byte[] Protect(byte[] plain) =>
            System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] cipher) =>
            System.Security.Cryptography.ProtectedData.Unprotect(
                cipher, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    }
}
