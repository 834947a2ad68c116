/*
 * Checks a list of rooms, already reduced to RoomFact values, and reports them as one FreeReport
 * without touching the model. Build first runs the rooms through Normalize, then splits them into
 * open, unnamed, unplaced, duplicate-number and duplicate-name groups. It adds one item per group
 * in a fixed set of five, sorts the items by level, and attaches the per-floor area table only
 * when some placed room is enclosed. AreaTable is public and runs Normalize itself, so it can also
 * be called on its own.
 */
namespace BradaRa.Agent.FreeTools;

// Um ambiente visto pelo Revit, reduzido ao necessário para conferir. Plano puro: o teste não depende do Revit.
public sealed record RoomFact(
    string Id,
    string Name,
    string Number,
    string Level,
    double LevelElevationM,
    // Área, em m².
    double AreaM2,
    // Colocado no modelo.
    bool Placed,
    // Tem área: significa que o ambiente está fechado por um contorno.
    bool Enclosed);

// Plano puro. O relatório não fecha nem cria ambientes: só ACHA ambientes abertos e diz como fechar com as
// ferramentas normais do Revit. Nada é alterado no modelo.
public static class RoomCheck
{
    // Nomes que contam como ambiente sem nome: em inglês é o que o Revit põe ao criar.
    private static readonly string[] DefaultNames = { "ambiente", "room" };

    /// <summary>
    /// Null texts become empty strings, and a room counts as enclosed exactly when its area is
    /// positive, so an area of 0 or less marks it as open.
    /// </summary>
    public static RoomFact Fact(string id, string name, string number, string level, double levelElevationM, double areaM2, bool placed)
        => new(id ?? string.Empty, name ?? string.Empty, number ?? string.Empty, level ?? string.Empty, levelElevationM, areaM2, placed, areaM2 > 0);

    public static FreeReport Build(FreeProject project, IReadOnlyList<RoomFact> roomsIn, DateTimeOffset now)
    {
        // Every filter below relies on the normalized data, with no null names and with placed
        // rooms of zero area marked as not enclosed.
        var rooms = Normalize(roomsIn);
        var r = new FreeReport { Kind = "ambientes", Title = "Conferir ambientes", Host = FreeHostKind.Revit, ProjectKey = project.Key, ProjectTitle = project.Title, CreatedAt = now };

        var placed = rooms.Where(x => x.Placed).ToList();
        var open = placed.Where(x => !x.Enclosed).ToList();
        var unnamed = placed.Where(x => IsUnnamed(x.Name)).ToList();
        var notPlaced = rooms.Where(x => !x.Placed).ToList();
        // Mesmo número em mais de um ambiente.
        var duplicateNumbers = rooms.Where(x => x.Number.Trim().Length > 0)
            .GroupBy(x => x.Number.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        // Mesmo nome no mesmo pavimento (info: pode ser de propósito, ex.: dois banheiros no mesmo andar).
        var duplicateNames = placed.Where(x => !IsUnnamed(x.Name))
            .GroupBy(x => (x.Level, x.Name.Trim().ToUpperInvariant())).Where(g => g.Count() > 1).SelectMany(g => g).ToList();

        // Each group reports every room it holds, so for duplicates the count is of rooms, not of
        // repeated values. Numbers "101", " 101" and "102" give "2 ambiente(s)", because numbers
        // are trimmed and compared ignoring case across placed and unplaced rooms. Names are
        // compared per floor, with the floor name matched exactly.
        Add(r, "nao-fechados", ItemLevel.Problem, "Ambientes não fechados", open,
            "sem contorno fechado (área zero)",
            "Feche o contorno com paredes ou linhas separadoras de ambiente, ou apague o ambiente se ele sobrou.");
        Add(r, "numero-repetido", ItemLevel.Problem, "Números repetidos", duplicateNumbers,
            "com número usado mais de uma vez",
            "Cada ambiente precisa de um número único para tabelas e etiquetas. Renumere os repetidos.");
        Add(r, "sem-nome", ItemLevel.Attention, "Ambientes sem nome", unnamed,
            "sem nome definido",
            "Dê um nome a cada ambiente (ex.: Sala, Quarto 1) para que tabelas, etiquetas e o quadro de áreas fiquem corretos.");
        Add(r, "nao-colocados", ItemLevel.Attention, "Ambientes não colocados", notPlaced,
            "na lista mas fora do modelo",
            "Coloque-os numa planta ou remova pela Limpeza segura.");
        Add(r, "nome-repetido", ItemLevel.Info, "Nome repetido no mesmo pavimento", duplicateNames,
            "com o mesmo nome de outro no pavimento",
            "Pode ser intencional (ex.: dois banheiros). Se não for, diferencie os nomes (Banheiro 1, Banheiro 2).");

        // O que mais importa aparece primeiro.
        r.Items = r.Items.OrderByDescending(i => i.Level).ToList();

        // Área por pavimento: só dos ambientes colocados e fechados.
        if (placed.Any(x => x.Enclosed)) r.Tables.Add(AreaTable(rooms));

        // The five items are still added when there are no rooms, all at Ok, and this note
        // explains why.
        if (rooms.Count == 0) r.Notes.Add("Nenhum ambiente no projeto.");
        // This note is always present, so Notes is never empty.
        r.Notes.Add("Nada foi alterado no modelo.");
        return r;
    }

    // Área de piso por pavimento, a partir dos ambientes colocados e fechados.
    public static ReportTable AreaTable(IReadOnlyList<RoomFact> roomsIn)
    {
        var rooms = Normalize(roomsIn);
        // The columns match the three cells each row adds below, which Csv relies on when it pairs
        // columns with cells.
        var table = new ReportTable { Title = "Área de ambientes por pavimento", Columns = { "Pavimento", "Ambientes", "Área (m²)" } };
        var valid = rooms.Where(x => x.Placed && x.Enclosed).ToList();
        // Groups by both floor name and elevation, so two floors that share a name but differ in
        // elevation get separate rows. Rows run from the lowest elevation up, and ties are broken
        // by ordinal name order.
        foreach (var g in valid.GroupBy(x => (x.Level, x.LevelElevationM)).OrderBy(g => g.Key.LevelElevationM).ThenBy(g => g.Key.Level, StringComparer.Ordinal))
            table.Rows.Add(new List<string> { g.Key.Level.Length == 0 ? "(sem pavimento)" : g.Key.Level, g.Count().ToString(FreeTexts.PtBr), FreeTexts.Area(g.Sum(x => x.AreaM2)) });
        // The total row counts and sums the same filtered rooms as the rows above, so it always
        // matches their sum.
        table.Rows.Add(new List<string> { "Total", valid.Count.ToString(FreeTexts.PtBr), FreeTexts.Area(valid.Sum(x => x.AreaM2)) });
        return table;
    }

    /// <summary>
    /// When nothing is found, the item is forced to Ok with a "Nenhum ambiente ..." detail and
    /// "Nada a fazer." as guidance. Otherwise it keeps the given level, and at most 15 rooms are
    /// listed as examples.
    /// </summary>
    private static void Add(FreeReport report, string code, ItemLevel level, string title, List<RoomFact> found, string what, string guidance)
        => report.Items.Add(new ReportItem
        {
            Code = code,
            Level = found.Count == 0 ? ItemLevel.Ok : level,
            Title = title,
            Detail = found.Count == 0 ? "Nenhum ambiente " + what + "." : $"{found.Count} ambiente(s) {what}.",
            Guidance = found.Count == 0 ? "Nada a fazer." : guidance,
            Examples = found.Take(15).Select(Label).ToList()
        });

    /// <summary>
    /// Builds a label such as "101 Sala — Térreo (id 42)". The number and floor are left out when
    /// empty, and a default name is shown as "(sem nome)".
    /// </summary>
    private static string Label(RoomFact r)
        => (r.Number.Length > 0 ? r.Number + " " : string.Empty) + (IsUnnamed(r.Name) ? "(sem nome)" : r.Name) +
           (r.Level.Length > 0 ? " — " + r.Level : string.Empty) + " (id " + r.Id + ")";

    // Campos de texto podem chegar nulos de um adaptador: viram o texto vazio.
    internal static IReadOnlyList<RoomFact> Normalize(IReadOnlyList<RoomFact> rooms)
        => rooms.Select(r => r with { Id = r.Id ?? string.Empty, Name = r.Name ?? string.Empty, Number = r.Number ?? string.Empty, Level = r.Level ?? string.Empty, Enclosed = r.Enclosed && (!r.Placed || r.AreaM2 > 0) }).ToList();

    /// <summary>
    /// Blank names and the default names count as unnamed after trimming and ignoring case: "Room "
    /// is unnamed, but "Room 1" is not.
    /// </summary>
    private static bool IsUnnamed(string name) => string.IsNullOrWhiteSpace(name) || DefaultNames.Contains(name.Trim().ToLowerInvariant());
}
