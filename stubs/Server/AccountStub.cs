/*
 * Local stand-in for the Anthropic Messages API and the account/credits/purchase server, for
 * development and tests. This file is the account half: account summary, credits statement, caps,
 * Ultra switch, team, consumption (JSON/CSV), top-up requests, task planning and the purchase
 * catalog/checkout/subscription calls, and the image generator's proxy (a plain stand-in: it gives
 * back the request's first image, or a blank PNG, and charges it). State is kept in AccountState, in
 * memory. The account is unpaid: the balance is 0 (only test code sets one), so planning and images
 * are refused with saldo_insuficiente, checkout orders stay pending, and no entitlement (licence) is
 * ever issued.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BradaRa.StubServer;

/// <summary>What the stub account holds. All members are guarded by the instance lock.</summary>
public sealed class AccountState
{
    public record Member(Guid Id, string Name, string Email, string Role, DateTimeOffset Since);
    public record Order(Guid Id, string Product, string Status);

    public string Email { get; set; } = "dev@localhost";
    public long BalanceCents { get; set; }
    public bool UltraEnabled { get; set; }
    public JsonObject Caps { get; set; } = new()
    {
        ["leve"] = 100, ["alto"] = 300, ["extremo"] = 1000, ["ultra"] = 3000,
        ["confirmarAcima"] = 500, ["ultraDiario"] = null, ["ultraMaximoCentavos"] = 3000,
    };
    public List<Member> Members { get; } = new();
    public HashSet<string> Invites { get; } = new();
    public Dictionary<Guid, Order> Orders { get; } = new();
    public List<DateTimeOffset> TopUpRequests { get; } = new();
    /// <summary>Tasks granted by planning, with cents spent. Planning never grants one while the balance is 0.</summary>
    public Dictionary<Guid, long> Tasks { get; } = new();
    /// <summary>The purchase catalog as api/compras/produtos serves it; no current subscription.</summary>
    public JsonObject Catalog { get; set; } = (JsonObject)JsonNode.Parse("""
        {"podeComprar": true, "pagamentoDisponivel": true,
         "assinaturas": [
           {"id": "essencial", "nome": "Essencial", "precoCentavos": 6200, "saldoCentavos": 10000, "primeiroMesCentavos": 3100, "acao": "assinar"},
           {"id": "profissional", "nome": "Profissional", "precoCentavos": 15900, "saldoCentavos": 30000, "acao": "assinar"}],
         "pacotes": [
           {"id": "pacote-50", "saldoCentavos": 5000, "precoCentavos": 5000, "validadeMeses": 12},
           {"id": "pacote-200", "saldoCentavos": 20000, "precoCentavos": 18000, "validadeMeses": 12}],
         "empresa": {"planoProprio": false},
         "formasPagamentoPacote": ["Pix", "boleto", "cartão"]}
        """)!;

    public AccountState()
    {
        Members.Add(new Member(Guid.NewGuid(), "Conta local", Email, "dono", DateTimeOffset.UtcNow.AddDays(-30)));
    }

    /// <summary>True when a call under <paramref name="task"/> may be served (known task, balance left).</summary>
    public bool CanSpend(Guid task) { lock (this) return Tasks.ContainsKey(task) && BalanceCents > 0; }

    /// <summary>Charges a served call to the task: (charged, task spent, balance after).</summary>
    public (long Charged, long Spent, long Balance) Charge(Guid task, long cents)
    {
        lock (this)
        {
            var charged = Math.Min(cents, BalanceCents);
            BalanceCents -= charged;
            Tasks[task] = Tasks.GetValueOrDefault(task) + charged;
            return (charged, Tasks[task], BalanceCents);
        }
    }
}

internal static class AccountStub
{
    private static readonly string[] Levels = { "leve", "alto", "extremo", "ultra" };

    public static void Map(WebApplication app, AccountState s)
    {
        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            StubServer.Token(ctx.HttpContext.Request) is null
                ? StubServer.Error(401, "nao_autenticado", "Sua sessão expirou. Entre de novo na sua conta.")
                : await next(ctx));

        api.MapGet("/conta", () => { lock (s) return Results.Json(AccountJson(s)); });

        api.MapGet("/creditos", () => Results.Json(new JsonObject
        {
            ["saldoCentavos"] = s.BalanceCents, ["reservadoCentavos"] = 0, ["doMesCentavos"] = 0,
            ["avulsosCentavos"] = 0, ["boasVindasCentavos"] = 0, ["lotes"] = new JsonArray(), ["extrato"] = new JsonArray(),
        }));

        api.MapGet("/conta/tetos", () => { lock (s) return Results.Json(CapsJson(s)); });
        api.MapPut("/conta/tetos", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s)
            {
                foreach (var name in new[] { "leve", "alto", "extremo", "ultra", "confirmarAcima", "ultraDiario" })
                {
                    if (body?[name] is null) { s.Caps[name] = null; continue; }
                    if (Long(body, name) is not { } n || n < 0)
                        return StubServer.Error(400, "teto_invalido", $"Teto inválido em \"{name}\".");
                    s.Caps[name] = n;
                }
                return Results.Json(CapsJson(s));
            }
        });
        api.MapMethods("/conta/ultra", new[] { "POST", "DELETE" }, async (HttpRequest req) =>
        {
            var on = req.Method == "POST";
            if (on && string.IsNullOrWhiteSpace(Str(await Body(req), "confirmacao")))
                return StubServer.Error(400, "confirmacao_invalida", "Digite a confirmação para ligar o Ultra.");
            lock (s) s.UltraEnabled = on;
            return Results.Json(new JsonObject { ["ultraAtivo"] = on });
        });

        api.MapGet("/equipe/membros", () =>
        {
            lock (s)
                return Results.Json(new JsonArray(s.Members.Select(m => (JsonNode)new JsonObject
                {
                    ["id"] = m.Id.ToString(), ["nome"] = m.Name, ["email"] = m.Email,
                    ["papel"] = m.Role, ["desde"] = m.Since.ToString("o"),
                }).ToArray()));
        });
        api.MapPost("/equipe/convites", async (HttpRequest req) =>
        {
            var email = Str(await Body(req), "email")?.Trim();
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return StubServer.Error(400, "email_invalido", "Informe um e-mail válido.");
            lock (s)
                if (s.Members.Any(m => m.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) || !s.Invites.Add(email.ToLowerInvariant()))
                    return StubServer.Error(409, "ja_convidado", email + " já está na equipe ou já foi convidado.");
            return Results.Json(new JsonObject { ["email"] = email, ["status"] = "convidado" });
        });
        api.MapDelete("/equipe/membros/{id}", (string id) =>
        {
            lock (s)
            {
                var member = Guid.TryParse(id, out var g) ? s.Members.FirstOrDefault(m => m.Id == g) : null;
                if (member is null) return StubServer.Error(404, "membro_inexistente", "Essa pessoa não está na equipe.");
                if (member.Role == "dono") return StubServer.Error(400, "dono_nao_sai", "O dono não pode sair da própria conta.");
                s.Members.Remove(member);
                return Results.Json(new JsonObject());
            }
        });

        api.MapGet("/equipe/consumo", (HttpRequest req) =>
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (!Date(req.Query["de"], new DateOnly(today.Year, today.Month, 1), out var from)
                || !Date(req.Query["ate"], today, out var to) || from > to)
                return StubServer.Error(400, "periodo_invalido", "Período inválido.");
            if (req.Query["formato"] == "csv")
                return Results.Bytes(Encoding.UTF8.GetBytes("data,pessoa,email,programa,projeto,origem,nivel,centavos\n"),
                    "text/csv; charset=utf-8", $"consumo-{from:yyyy-MM-dd}-{to:yyyy-MM-dd}.csv");
            return Results.Json(new JsonObject
            {
                ["de"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["ate"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["totalCentavos"] = 0, ["porPessoa"] = new JsonArray(), ["porProjeto"] = new JsonArray(),
            });
        });
        api.MapPost("/equipe/pedir-recarga", () =>
        {
            var now = DateTimeOffset.UtcNow;
            lock (s)
                if (s.TopUpRequests.Any(t => now - t < TimeSpan.FromDays(1)))
                    return StubServer.Error(429, "pedido_recente", "Você já pediu uma recarga hoje.");
                else s.TopUpRequests.Add(now);
            return Results.Json(new JsonObject { ["pedidoEm"] = now.ToString("o") });
        });

        // Task engine. Nothing is paid, so planning never grants a task.
        api.MapPost("/ia/planejar", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var level = Str(body, "nivel") ?? "leve";
            if (level == "auto") level = "alto";    // "auto": the server picks the level
            if (!Levels.Contains(level)) return StubServer.Error(400, "nivel_invalido", "Nível desconhecido: " + level);
            var size = body?["pedido"]?.ToJsonString().Length ?? 0;
            var step = Math.Max(1, size / 4 / 1000) * (Array.IndexOf(Levels, level) + 1);   // 1 cent per 1k tokens, x level
            long balance, cap;
            lock (s) { balance = s.BalanceCents; cap = Long(s.Caps, level) ?? step * 10; }
            if (body?["simular"]?.GetValueKind() == JsonValueKind.True)
                return Results.Json(Plan(null, level, step, cap, balance));
            if (balance < step)
                return StubServer.Error(402, "saldo_insuficiente",
                    "Saldo insuficiente para começar esta tarefa. Adicione créditos em Planos e créditos.", balance);
            var task = Guid.NewGuid();
            lock (s) s.Tasks[task] = 0;
            return Results.Json(Plan(task, level, step, Math.Min(cap, balance), balance));
        });
        api.MapPost("/ia/tarefas/{id}/teto", async (string id, HttpRequest req) =>
        {
            var more = Long(await Body(req), "acrescimoCentavos") ?? 0;
            lock (s)
                return Guid.TryParse(id, out var g) && s.Tasks.ContainsKey(g) && more > 0 && more <= s.BalanceCents
                    ? Results.Json(new JsonObject { ["tetoCentavos"] = more })
                    : StubServer.Error(402, "saldo_insuficiente", "Saldo insuficiente para subir o teto.", s.BalanceCents);
        });
        api.MapPost("/ia/tarefas/{id}/confirmar-ultra", (string id) => Results.Json(new JsonObject { ["tarefa"] = id }));
        api.MapPost("/ia/tarefas/{id}/encerrar", (string id) =>
        {
            lock (s) s.Tasks.Remove(Guid.TryParse(id, out var g) ? g : default);
            return Results.Json(new JsonObject { ["tarefa"] = id, ["devolvidoCentavos"] = 0 });
        });
        // Image proxy: a plain stand-in of the generator (it renders nothing), paid from the balance like planning:
        // refused while the balance can't pay the image, else the request's first image given back (or a blank PNG
        // of the asked aspect ratio) and charged, to the task when the call names a known one.
        api.MapPost("/ia/imagem/{model}", async (HttpContext ctx) =>
        {
            var body = await Body(ctx.Request);
            var config = body?["generationConfig"]?["imageConfig"] as JsonObject;
            var width = Str(config, "imageSize") switch { "4K" => 4096, "2K" => 2048, _ => 1024 };
            long price = width / 256, charged, spent, balance;   // 4, 8 or 16 cents an image
            lock (s)
            {
                if (s.BalanceCents < price)
                {
                    ctx.Response.Headers["x-meldatra-erro"] = "saldo_insuficiente";
                    ctx.Response.Headers["x-meldatra-saldo"] = s.BalanceCents.ToString(CultureInfo.InvariantCulture);
                    return StubServer.Error(402, "saldo_insuficiente", "Sem saldo para gerar a imagem.", s.BalanceCents);
                }
                if (Guid.TryParse(ctx.Request.Headers[MessagesStub.TaskHeader].ToString(), out var task) && s.Tasks.ContainsKey(task))
                    (charged, spent, balance) = s.Charge(task, price);
                else (charged, spent, balance) = (price, price, s.BalanceCents -= price);
            }
            foreach (var (name, cents) in new[] { ("cobrado", charged), ("gasto", spent), ("saldo", balance) })
                ctx.Response.Headers["x-meldatra-" + name] = cents.ToString(CultureInfo.InvariantCulture);

            var image = body?["contents"]?[0]?["parts"]?.AsArray().Select(p => p?["inlineData"]).FirstOrDefault(d => d is JsonObject)?.DeepClone();
            if (image is null)
            {
                var ratio = (Str(config, "aspectRatio") ?? "1:1").Split(':').Select(n => int.TryParse(n, out var v) && v > 0 ? v : 1).ToArray();
                var height = ratio.Length == 2 ? Math.Max(1, width * ratio[1] / ratio[0]) : width;
                image = new JsonObject { ["mimeType"] = "image/png", ["data"] = Convert.ToBase64String(StandIns.BlankPng.Of(width, height)) };
            }
            return Results.Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["inlineData"] = image }) },
                    ["finishReason"] = "STOP",
                }),
            });
        });

        // Licences / activation: this server issues none.
        foreach (var prefix in new[] { "/licenca", "/ativacao", "/atestado" })
            api.Map(prefix + "/{**rest}", () => StubServer.Error(403, "licenca_recusada",
                "O servidor local não emite licenças nem ativações."));

        MapPurchases(api, s);
    }

    private static void MapPurchases(RouteGroupBuilder api, AccountState s)
    {
        api.MapGet("/compras/produtos", () => { lock (s) return Results.Json(s.Catalog.DeepClone()); });
        api.MapPost("/compras/checkout", async (HttpRequest req) =>
        {
            var product = Str(await Body(req), "produto");
            lock (s)
            {
                var offer = new[] { "assinaturas", "pacotes" }.SelectMany(k => s.Catalog[k] as JsonArray ?? new JsonArray())
                    .OfType<JsonObject>().FirstOrDefault(o => Str(o, "id") == product);
                if (offer is null) return StubServer.Error(404, "produto_inexistente", "Produto desconhecido: " + product);
                // A retry for the same product gets the same pending order back.
                var order = s.Orders.Values.FirstOrDefault(o => o.Product == product && o.Status == "pendente");
                var reused = order is not null;
                order ??= new AccountState.Order(Guid.NewGuid(), product!, "pendente");
                s.Orders[order.Id] = order;
                // The checkout URL lies under the reserved .invalid top-level domain, so it never
                // resolves and no payment page opens, unlike a real checkout link.
                return Results.Json(new JsonObject
                {
                    ["url"] = "https://checkout.invalid/pedido/" + order.Id, ["pedido"] = order.Id.ToString(),
                    ["reaproveitada"] = reused, ["primeiroMes"] = offer["primeiroMesCentavos"] is not null,
                });
            }
        });
        api.MapGet("/compras/pedidos/{id}", (string id) =>
        {
            lock (s)
                return Guid.TryParse(id, out var g) && s.Orders.TryGetValue(g, out var o)
                    ? Results.Json(new JsonObject { ["pedido"] = id, ["produto"] = o.Product, ["status"] = o.Status })
                    : StubServer.Error(404, "pedido_inexistente", "Pedido não encontrado.");
        });
        // No subscription ever becomes active, so managing one is refused.
        foreach (var path in new[] { "/assinatura/trocar", "/assinatura/cancelar", "/assinatura/reativar", "/assinatura/portal" })
            api.MapPost(path, () => StubServer.Error(409, "sem_assinatura", "Esta conta não tem assinatura ativa."));
        api.MapPost("/contato-vendas", async (HttpRequest req) =>
            string.IsNullOrWhiteSpace(Str(await Body(req), "email"))
                ? StubServer.Error(400, "email_invalido", "Informe um e-mail válido.")
                : Results.Json(new JsonObject { ["recebido"] = true }));
    }

    private static JsonObject AccountJson(AccountState s) => new()
    {
        ["email"] = s.Email, ["atestado"] = null,   // no entitlement: the client falls back to the free plan
        ["plano"] = null, ["planoNome"] = null, ["saldoCentavos"] = s.BalanceCents, ["doMesCentavos"] = 0,
        ["avulsosCentavos"] = 0, ["boasVindasCentavos"] = 0, ["papel"] = "dono", ["ultraAtivo"] = s.UltraEnabled,
        ["tetos"] = CapsJson(s),
    };

    private static JsonObject CapsJson(AccountState s)
    {
        var caps = (JsonObject)s.Caps.DeepClone();
        caps["ultraAtivo"] = s.UltraEnabled;
        return caps;
    }

    private static JsonObject Plan(Guid? task, string level, long step, long cap, long balance) => new()
    {
        ["tarefa"] = task?.ToString(), ["nivel"] = level, ["nivelNome"] = char.ToUpperInvariant(level[0]) + level[1..],
        ["motivo"] = task is null ? "Estimativa do servidor local." : null,
        ["primeiraEtapaCentavos"] = step, ["estimativaMinCentavos"] = step, ["estimativaMaxCentavos"] = step * 5,
        ["tetoCentavos"] = cap, ["saldoCentavos"] = balance, ["saldoAposTetoCentavos"] = balance - cap,
        ["confirmar"] = cap > balance, ["precisaConfirmarUltra"] = level == "ultra",
    };

    private static bool Date(string? text, DateOnly fallback, out DateOnly value)
    {
        value = fallback;
        return string.IsNullOrEmpty(text)
               || DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    internal static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    internal static long? Long(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && long.TryParse(v.ToJsonString(), out var n) ? n : null;

    /// <summary>The JSON body as an object, or null when absent or not JSON.</summary>
    internal static async Task<JsonObject?> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
