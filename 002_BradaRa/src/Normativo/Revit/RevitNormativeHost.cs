/*
 * Reads one open Revit project for the normative analysis and returns plan geometry in metres.
 * Every public method runs its work through the dispatcher's InvokeAsync callback and first
 * resolves the document from the project key with Find. The project binding is kept as JSON in an
 * extensible-storage entity on Project Information. When writing the model fails, the binding goes
 * to a JSON file on this machine instead, and reads check that file first. Extraction fills a
 * ModelSnapshot with levels and with mapped areas, filled regions and lines from the host and,
 * optionally, from loaded links, recording a DataGap for each thing it skips.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using BradaRa.Agent;
using BradaRa.Agent.Normativo;
using BradaRa.Infrastructure;
using BradaRa.Normativo.Geometria;
using BradaRa.Tools;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;

namespace BradaRa.Normativo.Revit;

/// <summary>Lê áreas, o terreno e regiões do projeto ativo, sob mapeamento.</summary>
public sealed class RevitNormativeHost : INormativeHost
{
    /// <summary>Armazenamento dos vínculos: gravado no modelo, não no computador que o criou.</summary>
    private static readonly Guid SchemaGuid = new("5B1C7E0A-2F4D-4C8B-9E36-71A0D2C4F8B1");
    /// <summary>
    /// Name of the single string field that holds the serialized binding; BindingSchema creates it,
    /// WriteBindingAsync sets it and ReadBindingAsync reads it, so all three must use the same
    /// name.
    /// </summary>
    private const string Field = "Vinculo";
    /// <summary>
    /// Exact size of the international foot in metres. Areas use it squared: 1 ft² = 0.09290304 m².
    /// </summary>
    private const double Ft = 0.3048;

    /// <summary>
    /// Every Revit API call in this class goes through this dispatcher's InvokeAsync callback.
    /// </summary>
    private readonly RevitDispatcher _dispatcher;
    /// <summary>
    /// Used only by WatchChanges.
    /// </summary>
    private readonly RevitChangeHub _changes;
    /// <summary>
    /// Only used to build HostApp.
    /// </summary>
    private readonly string _version;

    public RevitNormativeHost(RevitDispatcher dispatcher, RevitChangeHub changes, string revitVersion)
    {
        _dispatcher = dispatcher;
        _changes = changes;
        _version = revitVersion;
    }

    /// <summary>
    /// The same label is stamped on every snapshot built by ExtractAsync.
    /// </summary>
    public string HostApp => $"Revit {_version}";

    /// <summary>
    /// Does a linear search over the open documents and skips linked ones, so only a project open
    /// in its own right can match. When nothing matches it throws, and every public method that
    /// calls it fails with that message.
    /// </summary>
    private static Document Find(Autodesk.Revit.UI.UIApplication app, string projectKey)
    {
        foreach (Document doc in app.Application.Documents)
            if (!doc.IsLinked && ProjectRef.KeyOf(doc) == projectKey) return doc;
        throw new InvalidOperationException("O projeto não está mais aberto no Revit.");
    }

    /// <summary>Unidade interna do Revit (pés) para metros.</summary>
    private static double M(double feet) => Math.Round(feet * Ft, 6);

    /// <summary>
    /// Returns the schema already registered under the fixed GUID, or builds it with one public
    /// string field. Only WriteBindingAsync calls it, inside its try block, so a failure here falls
    /// back to the local file.
    /// </summary>
    private static Schema BindingSchema()
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema != null) return schema;
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("BradaRaNormativo");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetDocumentation("Obmetra - identificação do projeto na Análise normativa (não contém dados do projeto).");
        builder.AddSimpleField(Field, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Per-document file under the plugin settings folder. The name is the sanitized document id,
    /// which callers pass as CreationGUID in "N" format (32 hex digits, no hyphens).
    /// </summary>
    private static string FallbackFile(string documentId) => Path.Combine(
        PluginSettings.Folder, "normativo", "vinculos", NormativeProjectStore.Safe(documentId) + ".json");

    /// <summary>
    /// The local file takes precedence over the model entity. After a write has fallen back to
    /// local, that file hides whatever is stored in the model until a later successful write
    /// deletes it. Returns null when there is no file, no schema registered in the session, no
    /// valid entity, or a blank field.
    /// </summary>
    public Task<ProjectBinding?> ReadBindingAsync(string projectKey, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            var doc = Find(app, projectKey);
            var file = FallbackFile(doc.CreationGUID.ToString("N"));
            if (File.Exists(file))
                return JsonSerializer.Deserialize<ProjectBinding>(File.ReadAllText(file), NormativeJson.Compact);
            // Uses Lookup, not BindingSchema, so reading never registers the schema.
            var schema = Schema.Lookup(SchemaGuid);
            var entity = schema == null ? null : doc.ProjectInformation?.GetEntity(schema);
            if (entity != null && entity.IsValid())
            {
                var text = entity.Get<string>(Field);
                if (!string.IsNullOrWhiteSpace(text))
                    return JsonSerializer.Deserialize<ProjectBinding>(text, NormativeJson.Compact);
            }
            return null;
        }, ct);

    /// <summary>
    /// Marks the binding LocalOnly = false before serializing, so the stored copy records that it
    /// lives in the model. It returns the same mutated instance, so the caller can see where the
    /// binding ended up.
    /// </summary>
    public Task<ProjectBinding> WriteBindingAsync(string projectKey, ProjectBinding binding, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            var doc = Find(app, projectKey);
            try
            {
                var schema = BindingSchema();
                // The entity is replaced on Project Information inside the named Tx.Run call; the
                // null-forgiving operator assumes the document has Project Information.
                Tx.Run(doc, "Análise normativa (identificação do projeto)", () =>
                {
                    var entity = new Entity(schema);
                    binding.LocalOnly = false;
                    entity.Set(Field, JsonSerializer.Serialize(binding, NormativeJson.Compact));
                    doc.ProjectInformation!.SetEntity(entity);
                });
                // Runs only after the model write has succeeded. Removing the old local file stops
                // it from hiding the new model value on the next read.
                var stale = FallbackFile(doc.CreationGUID.ToString("N"));
                if (File.Exists(stale)) File.Delete(stale);
            }
            catch (Exception ex)
            {
                // Sem permissão de escrita (p.ex. projeto só de leitura): fica no computador.
                AgentLog.Info($"Identificação normativa gravada só neste computador: {ex.Message}");
                // Any exception in the try block lands here, whether from the schema, the
                // transaction or the file delete. The binding is then flagged local-only and saved
                // to the fallback file.
                binding.LocalOnly = true;
                var file = FallbackFile(doc.CreationGUID.ToString("N"));
                // The settings subfolders may not exist yet, so they are created before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, JsonSerializer.Serialize(binding, NormativeJson.Compact));
            }
            return binding;
        }, ct);

    /// <summary>
    /// Returns the file path and the document id. The id is the same CreationGUID string that names
    /// the fallback file.
    /// </summary>
    public Task<(string PathName, string DocumentId)> DocumentIdentityAsync(string projectKey, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            var doc = Find(app, projectKey);
            // An unsaved document can have no path; in that case an empty string is returned.
            var path = doc.PathName ?? string.Empty;
            try
            {
                // For a workshared model, the central model's user-visible path replaces the local
                // copy's path. Any failure in that lookup keeps the local PathName.
                if (doc.IsWorkshared)
                {
                    var central = doc.GetWorksharingCentralModelPath();
                    if (central != null) path = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                }
            }
            catch { }
            return (path, doc.CreationGUID.ToString("N"));
        }, ct);

    /// <summary>
    /// For each rule kind that ReadDocument understands, lists the names found in the model with
    /// how many elements carry each one. The option keys are the same Kind strings the rules use.
    /// Null names are grouped under "?".
    /// </summary>
    public Task<MappingCandidates> ListCandidatesAsync(string projectKey, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            var doc = Find(app, projectKey);
            var c = new MappingCandidates { FileUnit = "pés (unidade interna do Revit, convertida para metros)" };

            var areas = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType().OfType<Area>().ToList();
            c.Options["esquema-de-areas"] = areas
                .GroupBy(a => a.AreaScheme?.Name ?? "?")
                .Select(g => (g.Key, g.Count())).ToList();

            c.Options["tipo-de-regiao"] = new FilteredElementCollector(doc).OfClass(typeof(FilledRegion))
                .Cast<FilledRegion>()
                .GroupBy(f => doc.GetElement(f.GetTypeId())?.Name ?? "?")
                .Select(g => (g.Key, g.Count())).ToList();

            c.Options["estilo-de-linha"] = new FilteredElementCollector(doc).OfClass(typeof(CurveElement))
                .Cast<CurveElement>()
                .GroupBy(e => e.LineStyle?.Name ?? "?")
                .Select(g => (g.Key, g.Count())).ToList();

            // Levels are listed one per entry with a count of 1, since each level name stands for
            // a single element.
            c.Options["nivel"] = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => (l.Name, 1)).ToList();

            // Collects every writable string parameter name across all areas, without duplicates
            // and sorted. ApplyCorrectionAsync applies the same writable-string check before it
            // sets a value.
            c.Parameters = areas.SelectMany(a => a.Parameters.Cast<Parameter>())
                .Where(p => p.StorageType == StorageType.String && !p.IsReadOnly)
                .Select(p => p.Definition.Name).Distinct().OrderBy(n => n).ToList();

            c.Phases = doc.Phases.Cast<Phase>().Select(p => p.Name).ToList();

            // The link note is added only when the project has link instances. The note after it
            // is always added.
            var linkCount = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount();
            if (linkCount > 0)
                c.Notes.Add($"{linkCount} modelo(s) vinculado(s): marque \"Ler vínculos\" se áreas ou regiões relevantes estiverem neles.");
            c.Notes.Add("Áreas do Revit trazem o contorno calculado pelo programa; regiões preenchidas e linhas são lidas como desenhadas.");
            return c;
        }, ct);

    /// <summary>
    /// Works in this order: snapshot header, revision, selection, levels, host elements, links,
    /// then the empty-mapping check. Gaps, even blocking ones, never stop the extraction; they are
    /// returned with the snapshot.
    /// </summary>
    public Task<ModelSnapshot> ExtractAsync(string projectKey, string moduleProjectId, ExtractionMapping mapping, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            var doc = Find(app, projectKey);
            var snapshot = new ModelSnapshot
            {
                HostApp = HostApp,
                ProjectId = moduleProjectId,
                SourceUnit = "ft",
                SourceUnitToMeters = Ft,
                UnitOrigin = ValueOrigin.Medido,
                CoordinateSystem = "Revit: coordenadas internas do projeto (planta XY, em metros); "
                    + "cotas pela elevação de projeto dos níveis",
                Phase = string.IsNullOrWhiteSpace(mapping.Phase) ? null : mapping.Phase,
                ExtractedAt = DateTimeOffset.UtcNow,
            };
            try
            {
                // The revision reads "<VersionGUID in N format>/<number of saves>", so it changes
                // on every save. If the lookup fails, it becomes the fixed text in the catch
                // block.
                var version = Document.GetDocumentVersion(doc);
                snapshot.HostRevision = $"{version.VersionGUID:N}/{version.NumberOfSaves}";
            }
            catch { snapshot.HostRevision = "não informado"; }

            // A null selection means every element is read. It is filled only when SelectionOnly
            // is set and the active document is this same project, compared by CreationGUID.
            // Otherwise a blocking gap is added, the selection stays null, and the whole model is
            // still read.
            HashSet<long>? selection = null;
            if (mapping.SelectionOnly)
            {
                var active = app.ActiveUIDocument;
                if (active == null || active.Document.CreationGUID != doc.CreationGUID)
                    snapshot.Gaps.Add(new DataGap
                    {
                        Code = "selecao-indisponivel", Severity = GapSeverity.Bloqueante,
                        Message = "Ative o projeto no Revit para analisar a seleção.",
                    });
                else
                    selection = active.Selection.GetElementIds().Select(id => (long)id.Value).ToHashSet();
            }

            // All levels are recorded whatever the mapping says, using ProjectElevation converted
            // to metres.
            foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                snapshot.Levels.Add(new SnapshotLevel
                {
                    Id = level.Id.Value.ToString(), Name = level.Name, ElevationM = M(level.ProjectElevation),
                });

            // The host is read with the identity transform and an empty prefix. The empty prefix
            // is what marks its elements as not coming from a link.
            ReadDocument(doc, mapping, snapshot, Transform.Identity, string.Empty, selection);

            // Selection applies to link instances: selecting an instance includes the whole link,
            // which is then read with no selection filter.
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>().ToList())
            {
                var linked = link.GetLinkDocument();
                if (selection != null && !selection.Contains(link.Id.Value)) continue;
                // A skipped link still leaves a note-level gap, with a different message for an
                // unloaded link and for links switched off.
                if (!mapping.IncludeLinks || linked == null)
                {
                    snapshot.Gaps.Add(new DataGap
                    {
                        Code = "vinculo-nao-lido", Severity = GapSeverity.Ressalva,
                        Message = linked == null
                            ? $"Vínculo \"{link.Name}\" não carregado: não foi lido."
                            : $"Vínculo \"{link.Name}\" não foi lido (opção desligada).",
                        ElementIds = { link.Id.Value.ToString() },
                    });
                    continue;
                }
                // The link's total transform maps its coordinates into host coordinates. The
                // prefix keeps ids unique: area 123 in link instance 456 becomes
                // "vinculo:456:123", the form LocateAsync recognizes.
                ReadDocument(linked, mapping, snapshot, link.GetTotalTransform(), $"vinculo:{link.Id.Value}:", null);
            }

            // Checked after reading, so an empty mapping still returns the levels but adds a
            // blocking gap.
            if (mapping.IsEmpty)
                snapshot.Gaps.Add(new DataGap
                {
                    Code = "mapeamento-vazio", Severity = GapSeverity.Bloqueante,
                    Message = "Nenhum mapeamento configurado: indique quais esquemas, regiões, linhas ou "
                        + "níveis representam terreno, projeções e áreas.",
                });
            return snapshot;
        }, ct);

    /// <summary>Áreas, regiões e linhas de um documento, sob o mapeamento.</summary>
    private static void ReadDocument(Document doc, ExtractionMapping mapping, ModelSnapshot s, Transform transform, string prefix, HashSet<long>? selection)
    {
        // With no selection every element passes; otherwise only the selected ids pass.
        bool select(Element e) => selection == null || selection.Contains(e.Id.Value);
        // Applies the transform, drops Z and converts to metres, giving plan XY points.
        Point2 project(XYZ p)
        {
            var q = transform.OfPoint(p);
            return new Point2(M(q.X), M(q.Y));
        }
        // A non-empty prefix means the document is a link.
        bool embedded = prefix.Length > 0;

        foreach (var area in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas)
                     .WhereElementIsNotElementType().OfType<Area>())
        {
            if (!select(area)) continue;
            var scheme = area.AreaScheme?.Name ?? string.Empty;
            // A matching parameter rule wins over a scheme rule, and within each kind the first
            // matching rule in the mapping wins. Both comparisons ignore case.
            var rule = mapping.Rules.FirstOrDefault(r => r.Kind == "parametro"
                && string.Equals(area.LookupParameter(r.Match)?.AsString(), r.Value, StringComparison.OrdinalIgnoreCase))
                ?? mapping.Rules.FirstOrDefault(r => r.Kind == "esquema-de-areas"
                    && string.Equals(r.Match, scheme, StringComparison.OrdinalIgnoreCase));
            // Areas that no rule maps are skipped without a gap.
            if (rule == null) continue;
            var id = $"{prefix}{area.Id.Value}";
            // An area in a non-primary design option gets a warning gap and is left out. An area
            // with no design option fails the pattern and carries on.
            if (area.DesignOption is DesignOption opcaoSecundaria && !opcaoSecundaria.IsPrimary)
            {
                s.Gaps.Add(new DataGap
                {
                    Code = "opcao-de-projeto", Severity = GapSeverity.Aviso,
                    Message = $"Área {id} está na opção de projeto secundária \"{opcaoSecundaria.Name}\" e foi ignorada.",
                    ElementIds = { id },
                });
                continue;
            }
            var role = rule.Role;
            var source = rule is { Kind: "parametro" } r0 ? $"Parâmetro {r0.Match} = {r0.Value}" : $"Esquema de áreas {scheme}";
            // Classificação por área uniforme: o parâmetro da própria área decide
            // se a área cobrada soma ou subtrai do computável; sem valor válido,
            // a área não entra no cálculo até ser classificada.
            if (rule is not { Kind: "parametro" } && mapping.ClassificationParameter.Length > 0
                && role is ElementRole.AreaComputavel or ElementRole.AreaNaoComputavel)
            {
                // The value is trimmed and lowercased, so " Computavel " becomes "computavel". An
                // accented uppercase value also lowercases to an accepted spelling. Anything else,
                // including a missing parameter, which reads as empty, adds a blocking gap and
                // leaves the area out.
                var classification = (area.LookupParameter(mapping.ClassificationParameter)?.AsString() ?? string.Empty)
                    .Trim().ToLowerInvariant();
                role = classification switch
                {
                    "computavel" => ElementRole.AreaComputavel,
                    "nao-computavel" or "não-computável" or "nao computavel" => ElementRole.AreaNaoComputavel,
                    _ => role,
                };
                if (classification == "computavel" || classification is "nao-computavel" or "não-computável" or "nao computavel")
                    source += $"; classificação pelo parâmetro {mapping.ClassificationParameter}";
                else
                {
                    s.Gaps.Add(new DataGap
                    {
                        Code = "area-sem-classificacao", Severity = GapSeverity.Bloqueante,
                        Role = ElementRole.AreaComputavel,
                        Message = $"Área {id} ({area.Name}) sem classificação válida no parâmetro "
                            + $"\"{mapping.ClassificationParameter}\" (\"{classification}\"): não entra no cálculo.",
                        ElementIds = { id }, Data = { ["parametro"] = mapping.ClassificationParameter },
                    });
                    continue;
                }
            }
            // HostAreaM2 converts ft² with the factor squared: 100 ft² gives 9.290304 m². It is
            // null when Revit reports zero or negative area.
            var element = new SnapshotElement
            {
                Id = id, Category = "Area", Role = role,
                RoleOrigin = ValueOrigin.Medido, Source = source,
                Name = area.Name, Level = (area as SpatialElement)?.Level?.Name,
                HostAreaM2 = area.Area > 0 ? Math.Round(area.Area * Ft * Ft, 6) : null,
                FromLink = embedded,
            };
            // Uses the default boundary options. An area with no loops or no area gets a warning
            // gap but is still added, without a polygon.
            var segments = ((SpatialElement)area).GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (segments == null || segments.Count == 0 || area.Area <= 0)
                s.Gaps.Add(new DataGap
                {
                    Code = "area-sem-contorno", Severity = GapSeverity.Aviso, Role = role,
                    Message = $"Área {id} ({area.Name}) não está fechada ou não tem contorno.",
                    ElementIds = { id },
                });
            else
            {
                // Each boundary loop becomes one ring. Rings with fewer than three points are
                // discarded before the polygon is built.
                var rings = segments.Select(loop => Ring(loop.Select(seg => seg.GetCurve()), project))
                    .Where(r => r.Count >= 3).ToList();
                element.Polygons.Add(PolygonFromRings(rings));
            }
            // The declared area is attached whether or not a contour was found.
            Declared(area, mapping, element);
            s.Elements.Add(element);
        }

        // Regiões preenchidas e linhas: mapeadas por tipo/estilo, com contorno desenhado.
        foreach (var region in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
        {
            // Filled regions are matched only by their type name. A region with no usable ring is
            // skipped without a gap.
            if (!select(region)) continue;
            var type = doc.GetElement(region.GetTypeId())?.Name ?? string.Empty;
            var rule = mapping.Rules.FirstOrDefault(r => r.Kind == "tipo-de-regiao"
                && string.Equals(r.Match, type, StringComparison.OrdinalIgnoreCase));
            if (rule == null) continue;
            var rings = region.GetBoundaries().Select(loop => Ring(loop, project)).Where(r => r.Count >= 3).ToList();
            if (rings.Count == 0) continue;
            var element = new SnapshotElement
            {
                Id = $"{prefix}{region.Id.Value}", Category = "FilledRegion", Role = rule.Role,
                Source = $"Tipo de região {type}", Name = type, FromLink = embedded,
            };
            element.Polygons.Add(PolygonFromRings(rings));
            Declared(region, mapping, element);
            s.Elements.Add(element);
        }

        foreach (var curve in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
        {
            if (!select(curve)) continue;
            var style = curve.LineStyle?.Name ?? string.Empty;
            var rule = mapping.Rules.FirstOrDefault(r => r.Kind == "estilo-de-linha"
                && string.Equals(r.Match, style, StringComparison.OrdinalIgnoreCase));
            // Curves with no rule or no geometry curve are skipped.
            if (rule == null || curve.GeometryCurve == null) continue;
            var points = curve.GeometryCurve.Tessellate().Select(project).ToList();
            var element = new SnapshotElement
            {
                Id = $"{prefix}{curve.Id.Value}", Category = "Line", Role = rule.Role,
                Source = $"Estilo de linha {style}", FromLink = embedded,
            };
            // Only the three boundary roles keep the tessellated points. Any other role adds a
            // warning gap and no element.
            if (rule.Role is ElementRole.DivisaFrente or ElementRole.DivisaLateral or ElementRole.DivisaFundos)
                element.Lines.Add(points);
            else
                s.Gaps.Add(new DataGap
                {
                    Code = "linha-sem-area", Severity = GapSeverity.Aviso, Role = rule.Role,
                    Message = $"Linha {element.Id} mapeada como {rule.Role}: linhas só valem como divisas; "
                        + "use áreas ou regiões para superfícies.",
                    ElementIds = { element.Id },
                });
            // Only curves that kept their points become elements.
            if (element.Lines.Count > 0) s.Elements.Add(element);
        }

        // Níveis mapeados por nome têm cota própria (as áreas já traziam a do host).
        if (!embedded)
            foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // Runs only for the host, so levels in links never become elements. Level ids
                // carry no prefix.
                var rule = mapping.Rules.FirstOrDefault(r => r.Kind == "nivel"
                    && string.Equals(r.Match, level.Name, StringComparison.OrdinalIgnoreCase));
                if (rule != null)
                    s.Elements.Add(new SnapshotElement
                    {
                        Id = level.Id.Value.ToString(), Category = "Level", Role = rule.Role,
                        Source = $"Nível {level.Name}", Name = level.Name, ElevationM = M(level.ProjectElevation),
                    });
            }
    }

    /// <summary>Área informada no modelo (parâmetro do mapeamento): alimenta a diferença.</summary>
    private static void Declared(Element e, ExtractionMapping mapping, SnapshotElement element)
    {
        // Does nothing when no declared-area parameter is configured, or when the element lacks
        // that parameter or it has no value.
        if (mapping.DeclaredAreaParameter.Length == 0) return;
        if (e.LookupParameter(mapping.DeclaredAreaParameter) is not { HasValue: true } p) return;
        // Area-typed doubles are converted from ft² to m² and written in invariant culture: 1000
        // ft² gives "92.90304". Other doubles are written in Revit internal units. Strings are
        // copied as they are, and other storage types are ignored.
        var text = p.StorageType switch
        {
            StorageType.Double => p.Definition.GetDataType() == SpecTypeId.Area
                ? Math.Round(p.AsDouble() * Ft * Ft, 6).ToString(CultureInfo.InvariantCulture)
                : p.AsDouble().ToString(CultureInfo.InvariantCulture),
            StorageType.String => p.AsString(),
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(text)) element.Properties["areaDeclaradaM2"] = text;
    }

    /// <summary>Contorno tesselado convertido para metros, planta XY.</summary>
    private static List<Point2> Ring(IEnumerable<Curve> curves, Func<XYZ, Point2> project)
    {
        var points = new List<Point2>();
        foreach (var c in curves)
        {
            var tess = c.Tessellate();
            // The last tessellated point of each curve is dropped because the next curve in the
            // loop starts there, so the ring is not closed by a repeated point. A rectangle of
            // four lines, each giving two points, yields four points.
            for (int k = 0; k < tess.Count - 1; k++) points.Add(project(tess[k]));
        }
        return points;
    }

    /// <summary>O maior anel é o contorno; os demais são furos internos.</summary>
    private static Polygon2 PolygonFromRings(List<List<Point2>> rings)
    {
        // Ordering by absolute signed area makes loop direction irrelevant. The largest ring
        // becomes the outer contour and the others become holes.
        var ordered = rings.OrderByDescending(r => Math.Abs(Geo.SignedArea(r))).ToList();
        return new Polygon2 { Outer = ordered[0], Holes = ordered.Skip(1).ToList() };
    }

    /// <summary>
    /// The active document must be this project. Ids are parsed as longs and kept only if they
    /// still exist in the active document. Link ids carry a text prefix and fail to parse, so they
    /// drop out, and the message then says the elements are in a link. Returns null on success. It
    /// always passes CancellationToken.None, so it cannot be cancelled.
    /// </summary>
    public Task<string?> LocateAsync(string projectKey, IReadOnlyCollection<string> elementIds)
        => _dispatcher.InvokeAsync(app =>
        {
            var ui = app.ActiveUIDocument;
            if (ui == null || ProjectRef.KeyOf(ui.Document) != projectKey)
                return (string?)"Ative este projeto no Revit para localizar os elementos.";
            var ids = elementIds.Select(i => long.TryParse(i, out var v) ? new ElementId(v) : null)
                .Where(i => i != null && ui.Document.GetElement(i) != null).Cast<ElementId>().ToList();
            if (ids.Count == 0)
                return elementIds.Any(i => i.StartsWith("vinculo:", StringComparison.Ordinal))
                    ? (string?)"Os elementos estão num modelo vinculado: abra o vínculo para localizá-los."
                    : (string?)"Esses elementos não existem mais no modelo.";
            // Only the ids that survived the filter are selected and shown.
            ui.Selection.SetElementIds(ids);
            ui.ShowElements(ids);
            return (string?)null;
        }, CancellationToken.None);

    /// <summary>
    /// Handles only parameter-value corrections on a single area. Single() throws unless exactly
    /// one element id is given, and the element must still be an Area.
    /// </summary>
    public Task<CorrectionOutcome> ApplyCorrectionAsync(string projectKey, CorrectionProposal proposal, string option, CancellationToken ct)
        => _dispatcher.InvokeAsync(app =>
        {
            if (proposal.Kind != CorrectionKind.ParameterValue)
                return new CorrectionOutcome { Applied = false, Message = "Esta correção não é suportada no Revit." };
            var doc = Find(app, projectKey);
            if (!long.TryParse(proposal.ElementIds.Single(), out var id)
                || doc.GetElement(new ElementId(id)) is not Area area)
                return new CorrectionOutcome { Applied = false, Message = "A área não existe mais no modelo." };
            // Reads the same "parametro" key that the classification gap stores in its Data, and
            // throws if the key is missing.
            var parameterName = proposal.Parameters["parametro"];
            var parameter = area.LookupParameter(parameterName);
            if (parameter == null || parameter.StorageType != StorageType.String || parameter.IsReadOnly)
                return new CorrectionOutcome { Applied = false, Message = $"O parâmetro \"{parameterName}\" não existe ou não pode ser alterado nesta área." };
            // The old value is captured before the transaction; null is shown as an empty string.
            var before = parameter.AsString() ?? string.Empty;
            Tx.Run(doc, $"Correção normativa: {parameterName} = {option}", () => parameter.Set(option));
            return new CorrectionOutcome
            {
                Applied = true,
                Before = $"{parameterName} = \"{before}\"",
                After = $"{parameterName} = \"{option}\"",
                Message = "Use Desfazer do Revit para reverter.",
            };
        }, ct);

    /// <summary>
    /// Returns the hub's subscription for this project key; the callback receives no details about
    /// the change.
    /// </summary>
    public IDisposable WatchChanges(string projectKey, Action changed) => _changes.Subscribe(projectKey, changed);
}
