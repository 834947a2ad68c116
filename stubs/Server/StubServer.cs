/*
 * Local stand-in for the Anthropic Messages API and the account/credits/purchase server, for
 * development and tests. StubServer.Start builds and starts the web app on the given URL (port 0
 * picks a free one; read it back from app.Urls or BaseUrl) and maps its parts: the Messages API
 * proxy under api/ia/anthropic (MessagesStub), the account endpoints under api/ (AccountStub) and
 * the normative module's API under api/normativo (NormativeStub).
 * Everything lives in memory; nothing is ever paid, so the balance stays 0.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BradaRa.StubServer;

public static class StubServer
{
    /// <summary>Prefix the client's AiConnection puts before the SDK's /v1/... paths.</summary>
    public const string AnthropicPrefix = "/api/ia/anthropic";

    /// <summary>Builds, maps and starts the stub on <paramref name="url"/> (e.g. http://127.0.0.1:0).</summary>
    public static WebApplication Start(string url = "http://127.0.0.1:0", AccountState? state = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(state ?? new AccountState());
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = Json.Encoder);

        var app = builder.Build();
        Map(app, app.Services.GetRequiredService<AccountState>());
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>JSON writing options: accents and symbols are written as they are.</summary>
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The first address the app is bound to, without a trailing slash.</summary>
    public static string BaseUrl(this WebApplication app) => app.Urls.First().TrimEnd('/');

    /// <summary>The account state the running app serves.</summary>
    public static AccountState State(this WebApplication app) => app.Services.GetRequiredService<AccountState>();

    private static void Map(WebApplication app, AccountState state)
    {
        MessagesStub.Map(app, AnthropicPrefix, state);
        AccountStub.Map(app, state);
        NormativeStub.Map(app, state);
        app.MapGet("/", () => Results.Text("stub server: Messages API under " + AnthropicPrefix + "/v1, account under /api\n"));
        // Anything else: logged, and refused in the account's error shape.
        app.MapFallback((HttpContext ctx) =>
        {
            Console.Error.WriteLine($"stub: no route for {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}");
            return Error(404, "nao_encontrado", "Rota não existe no servidor local: " + ctx.Request.Path);
        });
    }

    /// <summary>Account error object, as AccountClient reads it: {"erro","mensagem","saldoCentavos"?,"url"?}.</summary>
    public static IResult Error(int status, string code, string message, long? balanceCents = null)
    {
        var body = new JsonObject { ["erro"] = code, ["mensagem"] = message };
        if (balanceCents is { } b) body["saldoCentavos"] = b;
        return Results.Json(body, statusCode: status);
    }

    /// <summary>The bearer token (or x-api-key), or null when the request carries none.</summary>
    public static string? Token(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..] : request.Headers["x-api-key"].ToString();
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }
}
