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
    public static class AccountStore
    {
        private static readonly object Gate = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private static CreditsApi _creditsApi;
        private static string _creditsApiUrl;
        internal static string FolderOverride { get; set; }   // testes

        private static string Folder => FolderOverride ?? PluginSettings.Folder;
        public static string FilePath => Path.Combine(Folder, "conta.json");

        public static AccountState Load()
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonSerializer.Deserialize<AccountState>(File.ReadAllText(FilePath)) ?? new AccountState();
                }
                catch (Exception ex) { AgentLog.Error("Falha ao ler a conta", ex); }
                return new AccountState();
            }
        }

        public static void Save(AccountState state)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
            }
        }

        /// <summary>Lê–altera–grava num único passo, para nenhuma escrita se perder.</summary>
        public static AccountState Update(Action<AccountState> change)
        {
            lock (Gate)
            {
                var state = Load();
                change(state);
                Save(state);
                return state;
            }
        }

        /// <summary>O cliente da camada de créditos com o token da sessão guardada, ou
        /// <c>null</c> sem sessão. Re-cria quando a URL troca; o token é lido do que
        /// está gravado a cada pedido.</summary>
        public static ICreditsApi CreditsApi()
        {
            var state = Load();
            if (!state.IsSignedIn) return null;
            var url = state.GetServerUrl();
            lock (Gate)
            {
                if (_creditsApi == null || _creditsApiUrl != url)
                {
                    _creditsApi = new CreditsApi(new AccountClient(url), () => Load().GetToken());
                    _creditsApiUrl = url;
                }
                return _creditsApi;
            }
        }

        /// <summary>O PurchaseApi com o token da conta (igual ao CreditsApi mas para a
        /// camada de pacotes/loja). <c>null</c> sem sessão.</summary>
        public static IPurchaseApi PurchaseApi()
        {
            var state = Load();
            if (!state.IsSignedIn) return null;
            var url = state.GetServerUrl();
            lock (Gate)
            {
                if (_purchaseApi == null || _purchaseApiUrl != url)
                {
                    _purchaseApi = new PurchaseApi(new AccountClient(url), () => Load().GetToken());
                    _purchaseApiUrl = url;
                }
                return _purchaseApi;
            }
        }
        private static PurchaseApi _purchaseApi;
        private static string _purchaseApiUrl;

        /// <summary>Vai buscar o estado ao servidor e grava-o. Devolve <c>null</c>
        /// sem sessão; lança <see cref="AccountException"/> (Unauthorized limpa-a).</summary>
        public static async Task<AccountInfo> RefreshAsync(CancellationToken cancellationToken)
        {
            var state = Load();
            var token = state.GetToken();
            if (token == null) return null;

            using var client = new AccountClient(state.GetServerUrl());
            AccountInfo info;
            try
            {
                info = await client.GetAccountAsync(token, cancellationToken).ConfigureAwait(false);
            }
            catch (AccountException ex) when (ex.Unauthorized)
            {
                Update(s => s.SignOut()); // sessão revogada ou expirada
                throw;
            }
            Update(s => s.Apply(info));
            return info;
        }
    }
}
