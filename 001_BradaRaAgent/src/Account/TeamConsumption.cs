namespace BradaRa.Agent.Account;

/// <summary>Consumo da conta (api/equipe/consumo), mostrado na aba Conta do cliente.
/// As datas vão como o servidor devolveu (ISO); sem data chega "".</summary>
/// <param name="From">Início do recorte, quando vazio, o início do mês corrente.</param>
/// <param name="To">Fim do recorte, quando vazio, agora.</param>
/// <param name="TotalCents">Total gasto no período, em centavos.</param>
/// <param name="ByPerson">Consumo por pessoa, do maior gasto ao menor.</param>
/// <param name="ByProject">Consumo por projeto, do maior gasto ao menor.</param>
public sealed record TeamConsumption(
    string From, string To, long TotalCents,
    IReadOnlyList<PersonUsage> ByPerson, IReadOnlyList<ProjectUsage> ByProject);
