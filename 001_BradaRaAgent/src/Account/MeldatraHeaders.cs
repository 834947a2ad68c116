namespace BradaRa.Agent.Account;

/// <summary>
/// Cabeçalhos do motor de créditos e os códigos de parada.
/// </summary>
public static class MeldatraHeaders
{
    /// <summary>Cabeçalho de requisição com o id da tarefa planejada.</summary>
    public const string Task = "x-meldatra-tarefa";

    /// <summary>Cabeçalho de requisição com o id da chamada (idempotência).</summary>
    public const string Call = "x-meldatra-chamada";

    /// <summary>Resposta: centavos gastos na chamada.</summary>
    public const string Spent = "x-meldatra-gasto";

    /// <summary>Resposta: centavos cobrados na chamada.</summary>
    public const string Charged = "x-meldatra-cobrado";

    /// <summary>Resposta: saldo total na hora da chamada.</summary>
    public const string Balance = "x-meldatra-saldo";

    /// <summary>Resposta: código + resumo da negativa.</summary>
    public const string Error = "x-meldatra-erro";

    /// <summary>Código: o teto da tarefa estourou.</summary>
    public const string CapReached = "teto_atingido";

    /// <summary>Código: saldo insuficiente.</summary>
    public const string NoBalance = "saldo_insuficiente";

    /// <summary>Código: a tarefa expirou.</summary>
    public const string TaskExpired = "tarefa_expirada";

    /// <summary>Id novo de chamada (<c>c-xxxx</c>).</summary>
    public static string NewCallId() => "c-" + Guid.NewGuid().ToString("N");
}
