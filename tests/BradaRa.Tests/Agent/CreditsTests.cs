/*
 * Checks the credits page model built from a fixed statement, and the tolerant JSON reader behind
 * the credits API. The first test covers labels, reais formatting, local times and the row cap.
 * The second calls the internal CreditsReader by reflection with fields of the wrong JSON kind.
 */
using System.Reflection;
using System.Text.Json;
using BradaRa.Agent.Account;
using BradaRa.Agent.Credits;
using Xunit;

namespace BradaRa.Tests.Agent;

public class CreditsTests
{
    [Fact]
    public void Statement_shows_on_credit_page_with_labels_brasilia_dates_and_row_cap()
    {
        var lots = new List<CreditLot>
        {
            new("assinatura", 1500, new DateTimeOffset(2024, 4, 1, 1, 0, 0, TimeSpan.Zero), null!),
            new("boas-vindas", 500, null, "leve"),
        };
        var lines = new List<StatementLine>
        {
            new(new DateTimeOffset(2024, 3, 10, 2, 30, 0, TimeSpan.Zero), "acerto", -42, "", "Ana", "normas", "Casa"),
            new(new DateTimeOffset(2024, 3, 9, 15, 0, 0, TimeSpan.Zero), "credito", 2000, "Pacote", "", "alto", ""),
        };
        // Sixty copies of the credit row bring the list to 62 lines, so the page has to cut it to
        // MaxStatementRows.
        lines.AddRange(Enumerable.Range(0, 60).Select(_ => lines[1]));

        // Amounts are in cents: 2000 prints as R$ 20,00 and -42 as -R$ 0,42. Times are shown three
        // hours behind UTC, so 02:30 UTC becomes 23:30 of the day before, and 15:00 becomes 12:00.
        var page = CreditsPageModel.From(new CreditStatement(2000, 0, 1500, 0, 500, lots, lines), new CapSettings(null, null, null, null, null, null), true, false);

        Assert.Equal("Saldo R$ 20,00", page.BalanceLine);
        Assert.Equal(new LotRow("Do mês", "R$ 15,00", "vence 31/03/2024"), page.Lots[0]);
        Assert.Equal(new LotRow("Boas-vindas (só Raciocínio Leve)", "R$ 5,00", ""), page.Lots[1]);
        Assert.Equal(new StatementRow("09/03 23:30", "Uso · Análise normativa · Casa · Ana", "-R$ 0,42", true), page.Statement[0]);
        Assert.Equal(new StatementRow("09/03 12:00", "Crédito · Pacote", "R$ 20,00", false), page.Statement[1]);
        Assert.Equal(CreditsPageModel.MaxStatementRows, page.Statement.Count);
    }

    // The server reader is internal; it is reached by name so the tolerance rules can be checked
    // on the JSON shapes the server may send.
    private static object? Reader(string method, params object[] args)
        => typeof(CreditStatement).Assembly.GetType("BradaRa.Agent.Account.CreditsReader")!
            .GetMethod(method, BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void Server_json_with_missing_or_wrong_kind_fields_reads_as_contract_defaults()
    {
        // Every field has the wrong shape. alto is fractional, extremo and ultraAtivo are strings,
        // lotes is an object, em is not a date, and saldoCentavos is too large for a long.
        var e = JsonDocument.Parse("""
            {"leve":500,"alto":12.5,"extremo":"700","ultraDiario":0,"ultraAtivo":"true",
             "lotes":{"tipo":"avulso"},"em":"ontem","saldoCentavos":99999999999999999999}
            """).RootElement;

        // Of the cap fields, only the integral numbers 500 and 0 are kept. The string "true" reads
        // as false, and everything else reads as null.
        Assert.Equal(new CapSettings(500, null, null, null, null, 0, false, null), Reader("Caps", e));
        Assert.Empty((IEnumerable<JsonElement>)Reader("Items", e, "lotes")!);
        Assert.Null(Reader("Date", e, "em"));
        // A 20-digit balance does not fit in a long, so it reads as 0 instead of throwing.
        Assert.Equal(0L, Reader("Long", e, "saldoCentavos"));
        var notObject = JsonDocument.Parse("[1]").RootElement;
        // A root that is not an object gives the six-argument CapSettings with every value null.
        Assert.Equal(new CapSettings(null, null, null, null, null, null), Reader("Caps", notObject));
    }
}
