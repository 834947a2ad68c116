/*
 * Where the AI calls go. The assistant never talks to the model vendors directly: both the
 * Messages API client and the image client point at the account server's AI proxy, signed with
 * the account session token, and both carry MeldatraHeadersHandler so every call is tied to the
 * credit engine's task. The server address comes from the existing setting (AccountState
 * ServerUrl, else LicenseKey.DefaultServerUrl, i.e. BRADARA_SERVER_URL).
 */
using Anthropic;
using Anthropic.Core;
using BradaRa.Agent.Account;

namespace BradaRa.Agent;

/// <summary>Conexão de IA pela conta: o proxy do servidor da conta, com o token da sessão.</summary>
public sealed class AiConnection
{
    /// <summary>Caminho do proxy da Messages API no servidor (a SDK acrescenta <c>/v1/…</c>).</summary>
    public const string AnthropicPath = "api/ia/anthropic";

    /// <summary>Caminho do proxy de geração de imagem no servidor (<c>…/{modelo}</c>).</summary>
    public const string ImagePath = "api/ia/imagem";

    private readonly string _serverUrl;
    private readonly string _token;

    private AiConnection(string serverUrl, string token)
    {
        _serverUrl = serverUrl.Trim().TrimEnd('/');
        _token = token;
    }

    /// <summary>Conexão pelo servidor da conta em <paramref name="serverUrl"/>.</summary>
    public static AiConnection ForAccount(string serverUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            throw new ArgumentException("Endereço do servidor vazio.", nameof(serverUrl));
        if (string.IsNullOrEmpty(token))
            throw new AccountException("Entre na sua conta Obmetra em Configurações > Conta.", needsLogin: true);
        return new AiConnection(serverUrl, token);
    }

    /// <summary>Cliente da Messages API apontado para o proxy da conta.</summary>
    public AnthropicClient CreateAnthropicClient() => new(new ClientOptions
    {
        BaseUrl = _serverUrl + "/" + AnthropicPath,
        AuthToken = _token,
        Handlers = new System.Net.Http.DelegatingHandler[] { new MeldatraHeadersHandler() },
    });

    /// <summary>Cliente de geração de imagens apontado para o proxy da conta.</summary>
    public GeminiClient CreateGeminiClient() => new(_serverUrl, ImagePath, _token);
}
