/*
 * Turns a credit statement, the cap form fields and team consumption into ready-to-render text
 * rows for the credit page. From maps each credit lot to a label, a remaining amount and an
 * optional expiry date. It formats at most the first 50 statement lines through Row and takes the
 * balance line from CreditTexts so the wording matches elsewhere. ParseCaps reads six text fields
 * in a fixed order and stops at the first bad one. Team formats per-person and per-project sums
 * plus a period total. Money goes through Money, and dates use a fixed UTC-3 offset with invariant
 * culture.
 */
namespace BradaRa.Agent.Credits;

using System.Globalization;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

/// <summary>
/// Linha resumida do extrato na área de crédito do usuário.
/// </summary>
/// <param name="Date">Data em dd/MM HH:mm, horário de Brasília.</param>
/// <param name="Description">
/// Tipo mais observação ou nível, projeto e pessoa separados por " · ".
/// </param>
/// <param name="Amount">Valor formatado em reais, com sinal.</param>
/// <param name="Negative">Verdadeiro para valores que reduzem saldo.</param>
public sealed record StatementRow(string Date, string Description, string Amount, bool Negative);

/// <summary>
/// Linha de consumo por pessoa para o resumo do time, já formatada.
/// </summary>
public sealed record PersonRow(string Person, string Email, string Amount);

/// <summary>
/// Linha de consumo por projeto dentro de um programa.
/// </summary>
public sealed record ProjectRow(string Program, string Project, string Amount);

/// <summary>
/// Tudo o que a página de crédito renderiza: saldo, composição, extrato, caps,
/// se o usuário é dono e se o Ultra está ligado para ele.
/// </summary>
public sealed class CreditsPageModel
{
    /// <summary>
    /// Cap bounds are in cents, so the accepted range is 100 to 1,000,000 cents; both ends are
    /// allowed because ParseCaps rejects only values strictly below or above them.
    /// </summary>
    public const long MinCapCents = 100L;
    public const long MaxCapCents = 1000000L;
    /// <summary>
    /// Take keeps the statement's existing order, so which 50 lines survive depends on how the
    /// source orders them.
    /// </summary>
    public const int MaxStatementRows = 50;
    /// <summary>
    /// Compared with plain equality, so the check is case-sensitive and untrimmed: "ultra" or "
    /// ULTRA" do not confirm.
    /// </summary>
    public const string UltraWord = "ULTRA";

    /// <summary>
    /// Private, so From is the only way to build the model.
    /// </summary>
    private CreditsPageModel(
        string balanceLine,
        IReadOnlyList<LotRow> lots,
        IReadOnlyList<StatementRow> statement,
        CapSettings caps,
        bool isOwner,
        bool ultraEnabled)
    {
        BalanceLine = balanceLine;
        Lots = lots;
        Statement = statement;
        Caps = caps;
        IsOwner = isOwner;
        UltraEnabled = ultraEnabled;
    }

    public string BalanceLine { get; }

    public IReadOnlyList<LotRow> Lots { get; }

    public IReadOnlyList<StatementRow> Statement { get; }

    public bool IsOwner { get; }

    public bool UltraEnabled { get; }

    public CapSettings Caps { get; }

    /// <summary>
    /// Monta o modelo de leitura. As datas são exibidas no horário de Brasília.
    /// </summary>
    public static CreditsPageModel From(CreditStatement statement, CapSettings caps, bool isOwner, bool ultraEnabled)
    {
        var lots = statement.Lots.Select(l =>
        {
            var label = LotLabel(l.Kind);
            var remaining = Money.Format(l.RemainingCents);
            // A lot without an expiry gets an empty string rather than null. Converting to UTC-3
            // first matters: an instant at 01:00 UTC shows as 22:00 of the previous day.
            var expires = l.ExpiresAt is { } at
                ? "vence " + at.ToOffset(Brasilia).ToString("dd/MM/yyyy", Inv)
                : string.Empty;
            return new LotRow(label, remaining, expires);
        }).ToList();

        // The list is cut before formatting, so Row never runs for lines past the limit.
        var rows = statement.Statement
            .Take(MaxStatementRows)
            .Select(Row)
            .ToList();
        return new CreditsPageModel(CreditTexts.BalanceLine(statement.BalanceCents), lots, rows, caps, isOwner, ultraEnabled);
    }

    /// <summary>
    /// Builds the description from the kind label, then the note or else the level label, then the
    /// project, then the person, skipping blanks and joining with " · ". For example, kind "acerto"
    /// with no note, level "normas" and no project or person gives "Uso · Análise normativa".
    /// </summary>
    private static StatementRow Row(StatementLine line)
    {
        var parts = new List<string> { KindLabel(line.Kind) };
        // A non-blank note always wins; the level is used only when the note is blank.
        var detail = !string.IsNullOrWhiteSpace(line.Note)
            ? line.Note
            : string.IsNullOrWhiteSpace(line.Level) ? null : LevelLabel(line.Level);
        if (detail is not null)
        {
            parts.Add(detail);
        }

        if (!string.IsNullOrWhiteSpace(line.Project))
        {
            parts.Add(line.Project);
        }

        if (!string.IsNullOrWhiteSpace(line.Person))
        {
            parts.Add(line.Person);
        }

        // Negative is true only for strictly negative cents, so a zero line is not marked as
        // reducing the balance.
        return new StatementRow(
            line.At.ToOffset(Brasilia).ToString("dd/MM HH:mm", Inv),
            string.Join(" · ", parts),
            Money.Format(line.Cents),
            line.Cents < 0);
    }

    /// <summary>
    /// Rótulo do tipo de lançamento: crédito, acerto (uso), vencimento, estorno, ajuste.
    /// Tipos desconhecidos passam cru.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "credito" => "Crédito",
        "acerto" => "Uso",
        "vencimento" => "Vencimento",
        "estorno" => "Estorno",
        "ajuste" => "Ajuste",
        _ => kind
    };

    /// <summary>
    /// Unknown lot kinds pass through unchanged, as in KindLabel.
    /// </summary>
    private static string LotLabel(string kind) => kind switch
    {
        "assinatura" => "Do mês",
        "avulso" => "Avulso",
        "boas-vindas" => "Boas-vindas (só Raciocínio Leve)",
        "ajuste" => "Ajuste",
        "promo-1o-mes" => "Do mês (1º mês)",
        _ => kind
    };

    /// <summary>
    /// Null or empty gives an empty label; "render" and "normas" are named here and every other
    /// level goes to CreditTexts.LevelLabel, which strips the lock suffix.
    /// </summary>
    public static string LevelLabel(string? level) => level switch
    {
        null or "" => string.Empty,
        "render" => "Render",
        "normas" => "Análise normativa",
        _ => CreditTexts.LevelLabel(level)
    };

    /// <summary>
    /// Lê os seis caps da página. Campo vazio fica sem valor.
    /// Valor fora de 1,00 a 10.000,00 ou texto que não é dinheiro vira erro, sem derrubar
    /// a tela.
    /// </summary>
    public static CapSettings? ParseCaps(
        string? leve, string? alto, string? extremo, string? ultra,
        string? confirmAbove, string? ultraDaily, out string? error)
    {
        // Reset first so a successful parse returns with a null error.
        error = null;
        // Array order must match the CapSettings constructor order used at the end; reordering
        // either shifts caps into the wrong slots.
        var raw = new[] { leve, alto, extremo, ultra, confirmAbove, ultraDaily };
        var parsed = new long?[raw.Length];
        for (var i = 0; i < raw.Length; i++)
        {
            // A blank field stays null in parsed and means no cap for that slot.
            if (string.IsNullOrWhiteSpace(raw[i]))
            {
                continue;
            }

            var cents = Money.Parse(raw[i]);
            if (cents is null)
            {
                // Input that Money.UsesDotForCents recognises gets a hint about the comma; any
                // other unreadable text gets the generic message.
                error = Money.UsesDotForCents(raw[i])
                    ? "\"" + raw[i]!.Trim() + "\": use vírgula para os centavos (por exemplo, 12,50)."
                    : "\"" + raw[i]!.Trim() + "\" não é um valor em reais. Use, por exemplo, 12,50.";
                // The first bad field ends the parse, so later fields are not checked and no
                // partial CapSettings is returned.
                return null;
            }

            // A field parsed as 50 cents fails here, while exactly 1,000,000 cents passes.
            if (cents < MinCapCents || cents > MaxCapCents)
            {
                error = "Cada valor precisa ficar entre " + Money.Format(MinCapCents) + " e " + Money.Format(MaxCapCents) + ".";
                return null;
            }

            parsed[i] = cents;
        }

        return new CapSettings(parsed[0], parsed[1], parsed[2], parsed[3], parsed[4], parsed[5]);
    }

    /// <summary>
    /// Só liga o nível Ultra quem digitar a confirmação exata, assim nunca por um clique distraído.
    /// </summary>
    public static bool IsUltraConfirmation(string? typed) => typed == UltraWord;

    /// <summary>
    /// Consumo do time por pessoa e por projeto, com a linha de total do período.
    /// </summary>
    public static (IReadOnlyList<PersonRow> ByPerson, IReadOnlyList<ProjectRow> ByProject, string TotalLine) Team(TeamConsumption c)
    {
        var people = c.ByPerson
            .Select(p => new PersonRow(p.Person, p.Email, Money.Format(p.Cents)))
            .ToList();
        var projects = c.ByProject
            .Select(p => new ProjectRow(
                p.Program,
                string.IsNullOrWhiteSpace(p.Origin) ? p.Project : p.Project + " · " + LevelLabel(p.Origin),
                Money.Format(p.Cents)))
            .ToList();
        var total = $"Total no período ({ShortDate(c.From)} a {ShortDate(c.To)}): {Money.Format(c.TotalCents)}";
        return (people, projects, total);
    }

    /// <summary>
    /// Only exact yyyy-MM-dd text becomes dd/MM; anything else, such as a full timestamp, is shown
    /// unchanged.
    /// </summary>
    private static string ShortDate(string iso)
        => DateTime.TryParseExact(iso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM", Inv)
            : iso;

    /// <summary>
    /// Horário exibido no fuso de Brasília, fixo em UTC-3.
    /// </summary>
    private static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);
    /// <summary>
    /// Invariant culture keeps "/" as the date separator whatever the server culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
