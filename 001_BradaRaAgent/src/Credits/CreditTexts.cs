/*
 * Builds the Portuguese text shown around a task: the plan, step progress, the final charge,
 * confirmation prompts, budget stops, and the balance line and tooltip. Each method joins fixed
 * wording with amounts from Money.Format or Money.Range. Level names come from ReasoningLevels
 * with the lock suffix removed. BalanceLine is shared by DoneLine and the credit page model, so
 * the balance wording stays the same in both places. The only state is the fixed Brasília offset
 * used for the tooltip date.
 */
namespace BradaRa.Agent.Credits;

using System.Globalization;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

/// <summary>
/// Textos de interface sobre crédito, em português do Brasil.
/// Os números saem de <see cref="Money"/>.
/// </summary>
public static class CreditTexts
{
    /// <summary>
    /// Fuso de Brasília (UTC-3). Brasília não adota horário de verão desde 2019,
    /// então o deslocamento é fixo.
    /// </summary>
    private static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);

    /// <summary>
    /// Nome de exibição do nível, sem o cadeado.
    /// </summary>
    public static string LevelLabel(string level) => ReasoningLevels.DisplayName(level).Replace(" 🔒", string.Empty);

    /// <summary>
    /// Explicação do plano em uma linha, antes de qualquer etapa rodar: o nível
    /// (e por que o Auto escolheu), a primeira etapa, a estimativa e o teto.
    /// </summary>
    public static string PlanLine(TaskPlan plan, string requestedLevel)
    {
        // The label comes from the level the plan chose, not the requested one.
        var level = LevelLabel(plan.Level);
        // If the requested level is concrete, only its label is shown. Otherwise the head reads
        // "Auto → " plus the chosen label, with the plan's reason in parentheses when it is not
        // blank, for example "Auto → X (R) · 1ª etapa …".
        var head = ReasoningLevels.IsConcrete(requestedLevel)
            ? level
            : "Auto → " + level + (string.IsNullOrWhiteSpace(plan.Reason) ? string.Empty : " (" + plan.Reason + ")");
        // The segments always appear in the same order, with the cap last.
        return head
            + " · 1ª etapa " + Money.Format(plan.FirstStepCents)
            + " · estimado " + Money.Range(plan.EstimateMinCents, plan.EstimateMaxCents)
            + " · teto " + Money.Format(plan.CapCents);
    }

    /// <summary>
    /// Linha de progresso de uma etapa em andamento: "Etapa 5 · R$ 2,40 de R$ 4,50".
    /// </summary>
    public static string StepLine(int step, long spentCents, long capCents)
        => "Etapa " + step.ToString(CultureInfo.InvariantCulture)
            + " · " + Money.Format(spentCents) + " de " + Money.Format(capCents);

    /// <summary>
    /// Linha final da tarefa: "Cobrado R$ 1,20 · Saldo R$ 40,00". Sem saldo, fica só o cobrado.
    /// </summary>
    public static string DoneLine(long chargedCents, long? balanceCents)
    {
        // Reusing BalanceLine keeps the "Saldo" wording the same as on the landing and the credit
        // page; with a null balance only the charged part remains.
        return "Cobrado " + Money.Format(chargedCents)
            + (balanceCents is { } b ? " · " + BalanceLine(b) : string.Empty);
    }

    /// <summary>
    /// Texto fora do orçamento: a tarefa parou cedo e o usuário decide se continua.
    /// <paramref name="estimateMoreCents"/> é a estimativa para concluir.
    /// </summary>
    public static string CapReachedLine(long estimateMoreCents)
        => "Para concluir, estimo mais ~" + Money.Format(estimateMoreCents) + ".";

    /// <summary>
    /// Aviso exibido quando o teto da tarefa foi aumentado.
    /// </summary>
    public static string CapRaisedLine(long capCents)
        => "O teto desta tarefa já foi aumentado para " + Money.Format(capCents) + ". Clique em Continuar para seguir.";

    /// <summary>
    /// Aviso de que o teto máximo do Ultra por pedido foi atingido.
    /// </summary>
    public static string UltraMaximumLine()
        => "O teto máximo do Ultra por pedido foi atingido. Pare aqui e, se precisar, faça um novo pedido para continuar.";

    /// <summary>
    /// Tells the user the balance does not cover the next step. With a null balance the parenthesis
    /// is dropped, and the text still ends with a period.
    /// </summary>
    public static string NoBalanceLine(long? balanceCents)
        => "Seu saldo não cobre a próxima etapa"
            + (balanceCents is { } b ? " (saldo " + Money.Format(b) + ")" : string.Empty) + ".";

    /// <summary>
    /// Cabeçalho de uma resposta entregue pelo histórico, com a data em dd/MM.
    /// </summary>
    public static string RepeatLine(SavedAnswer saved)
        => "Você já perguntou isso em " + saved.At.ToString("dd/MM", CultureInfo.InvariantCulture)
            + " (custou " + Money.Format(saved.CostCents) + ").";

    /// <summary>
    /// Pergunta antes de gastar quando a tarefa passa do limite de confirmação.
    /// O saldo exibido é o que sobra depois do teto.
    /// </summary>
    public static string ConfirmLine(TaskPlan plan)
        => "Este pedido pode custar até " + Money.Format(plan.CapCents) + " (teto). "
            + "Estimado " + Money.Range(plan.EstimateMinCents, plan.EstimateMaxCents)
            + " · saldo depois do teto " + Money.Format(plan.BalanceAfterCapCents) + ".";

    /// <summary>
    /// Confirmação necessária por conta do Ultra, com a estimativa e o saldo antes de pagar.
    /// </summary>
    public static string UltraLine(TaskPlan plan)
        => LevelLabel(plan.Level) + ": estimado " + Money.Range(plan.EstimateMinCents, plan.EstimateMaxCents)
            + " · teto " + Money.Format(plan.CapCents)
            + " · saldo depois do teto " + Money.Format(plan.BalanceAfterCapCents) + ". O Ultra é o nível mais caro, cerca de 2,5× o Extremo.";

    /// <summary>
    /// Linha de saldo da landing e da página de crédito.
    /// </summary>
    public static string BalanceLine(long cents) => "Saldo " + Money.Format(cents);

    /// <summary>
    /// Tooltip do saldo na landing: do mês e avulsos sempre, boas-vindas com data só quando houver.
    /// </summary>
    public static string BalanceTooltip(long month, long packs, long welcome, DateTimeOffset? welcomeExpires)
    {
        // The month and pack amounts are always shown, even when they are zero.
        var tip = "Do mês: " + Money.Format(month) + " · Avulsos: " + Money.Format(packs);
        // A welcome amount of zero or less leaves out the whole welcome part, including its
        // expiry.
        if (welcome <= 0)
        {
            return tip;
        }

        tip = tip + " · Boas-vindas: " + Money.Format(welcome);
        if (welcomeExpires is { } exp)
        {
            // The expiry is moved to UTC-3 before formatting, so the day shown is the Brasília
            // day.
            tip = tip + " (vence " + exp.ToOffset(Brasilia).ToString("dd/MM", CultureInfo.InvariantCulture) + ")";
        }

        return tip;
    }
}
