namespace BradaRa.Agent.Account;

/// <summary>Consumo de um membro no período (<c>ConsumoPorPessoa</c>).</summary>
/// <param name="Name">Nome da pessoa.</param>
/// <param name="Email">Email da conta.</param>
/// <param name="Cents">Centavos gastos no período.</param>
public sealed record PersonUsage(string Name, string Email, long Cents);

/// <summary>Consumo de um projeto no período (<c>ConsumoPorProjeto</c>), identificado pelo nome.</summary>
/// <param name="Program">Programa a que o projeto pertence.</param>
/// <param name="Project">Nome do projeto.</param>
/// <param name="Origin">"ia" (tarefa de IA) ou "gerado" (frente de obras).</param>
/// <param name="Cents">Centavos gastos no período.</param>
public sealed record ProjectUsage(string Program, string Project, string Origin, long Cents);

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
