/*
 * Immutable records carry credit figures as whole cents in long fields: a statement with totals,
 * lots and ledger lines, plus team members and usage. They hold no logic, so whatever builds them
 * decides how the totals and lots agree.
 */
namespace BradaRa.Agent.Account;

/// <summary>
/// Extracto de créditos visible para la organización: saldo real
/// dividido en <b>lotes con caducidad distinta</b> más un libro legible
/// para mandar a finanzas. Solo números.
/// </summary>
public sealed record CreditStatement(
    long BalanceCents,
    long ReservedCents,
    long MonthCents,
    long PacksCents,
    long WelcomeCents,
    IReadOnlyList<CreditLot> Lots,
    IReadOnlyList<StatementLine> Statement);

/// <summary>Un lote de crédito con su caducidad real (null = no caduca, p. ej. bienvenida).</summary>
public sealed record CreditLot(string Kind, long RemainingCents, DateTimeOffset? ExpiresAt, string OnlyLevel);

/// <summary>Una línea del libro de créditos.</summary>
public sealed record StatementLine(DateTimeOffset At, string Kind, long Cents, string Note, string Person, string Level, string Project);

/// <summary>
/// Equipo de la organización y consumo agregado por persona y por proyecto.
/// </summary>
public sealed record TeamMember(Guid Id, string Name, string Email, string Role, DateTimeOffset Since);
/// <summary>
/// Spend for one person in cents, with the email alongside the name.
/// </summary>
public sealed record PersonUsage(string Person, string Email, long Cents);
/// <summary>
/// Spend in cents keyed by program, project and origin together.
/// </summary>
public sealed record ProjectUsage(string Program, string Project, string Origin, long Cents);
