/*
 * The transport that the account client and the normative client share: send one request, return
 * the body, and turn a network failure, a timeout or a reply outside 2xx into the caller's own
 * exception. A refusal carries the server's error object ({"erro", "mensagem", ...}) and the text
 * for the screen: the server's "mensagem", else a line from the status.
 */
using System.Net.Http;
using System.Text.Json;

namespace BradaRa.Agent.Account;

internal static class ServerHttp
{
    /// <param name="server">How the messages name the server ("da conta", "da Análise normativa").</param>
    /// <param name="unreachable">The caller's exception for a message and the transport error.</param>
    /// <param name="refused">The caller's exception for the status, the error object and the message.</param>
    public static async Task<byte[]> SendAsync(HttpClient http, HttpRequestMessage request, string server,
        Func<string, Exception, Exception> unreachable, Func<int, JsonElement, string, Exception> refused,
        CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw unreachable($"Não foi possível falar com o servidor {server}: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw unreachable($"O servidor {server} demorou demais para responder. Tente de novo.", ex);
        }

        using (response)
        {
            var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return data;
            int status = (int)response.StatusCode;
            JsonElement e = default;
            try
            {
                if (data.Length > 0)
                {
                    using var doc = JsonDocument.Parse(data);
                    e = doc.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                // Corpo que não é JSON: fica só o status.
            }
            var message = CreditsReader.Str(e, "mensagem");
            if (string.IsNullOrWhiteSpace(message))
                message = status == 401
                    ? "Sua sessão expirou. Entre de novo na sua conta em Configurações > Conta."
                    : $"O servidor {server} recusou o pedido (HTTP {status}).";
            throw refused(status, e, message);
        }
    }
}
