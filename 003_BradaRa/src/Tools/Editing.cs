/*
 * Implements three agent tools that act on drawing entities picked by handle: transform, delete
 * and select. Each tool first resolves the handles to ObjectIds with Cad.EntityIds, which collects
 * unresolved handles in a missing list that later appears in the preview or the result.
 * DescribeForApproval runs inside ctx.Read and only builds the confirmation text, while Execute
 * does the real work inside ctx.Write or ctx.Read. The transform tool builds one Matrix3d per
 * operation and applies it either to the originals or to clones from Copy. The select tool gathers
 * ids and extents in a read transaction, then drives the editor after that transaction closes.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using BradaRa.Agent;

namespace BradaRa.Tools;

/// <summary>Mover, copiar, girar, escalar e espelhar entidades existentes.</summary>
public sealed class TransformEntitiesTool : CadTool
{
    public override string Name => "transform_entities";
    public override string DisplayName => "Mover, copiar, girar, escalar ou espelhar";
    public override string Description =>
        "Transforma objetos pelos handles: move (desloca), copy (copia; count > 1 faz uma série linear " +
        "com o mesmo deslocamento), rotate (gira em torno de base_point, ângulo em graus anti-horário), " +
        "scale (escala a partir de base_point) e mirror (espelha pela linha p1-p2; keep_original true " +
        "mantém o original, como no MIRROR; textos ficam espelhados, então ajuste-os depois se precisar). " +
        "O deslocamento pode ser 'displacement' [dx, dy] ou 'from' e 'to'. Cópias de blocos levam os " +
        "atributos.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("handles", CadSchema.Handles("Objetos.")),
        S.Req("operation", S.Str("Operação.", "move", "copy", "rotate", "scale", "mirror")),
        S.Opt("displacement", CadSchema.Point("Deslocamento [dx, dy] (move/copy).")),
        S.Opt("from", CadSchema.Point("Ponto de origem do deslocamento (alternativa a displacement).")),
        S.Opt("to", CadSchema.Point("Ponto de destino do deslocamento.")),
        S.Opt("count", S.Int("copy: quantas cópias (padrão 1).")),
        S.Opt("base_point", CadSchema.Point("Ponto base (rotate/scale).")),
        S.Opt("angle", S.Num("rotate: ângulo em graus.")),
        S.Opt("factor", S.Num("scale: fator de escala.")),
        S.Opt("p1", CadSchema.Point("mirror: primeiro ponto da linha de espelhamento.")),
        S.Opt("p2", CadSchema.Point("mirror: segundo ponto da linha de espelhamento.")),
        S.Opt("keep_original", S.Bool("mirror: mantém os originais (padrão true).")));

    /// <summary>
    /// Builds the preview without touching the drawing. Displacement can throw here too, so a move
    /// or copy with no vector fails before approval. An unrecognised operation is echoed as given,
    /// or shown as "?" when it is absent.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var missing = new List<string>();
            var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles"), missing);
            // Entities are grouped by DXF name, and each group is written as count × name, so
            // repeated types collapse into one entry.
            var names = string.Join(", ", ids.Select(id => Describe.DxfName((Entity)tr.GetObject(id, OpenMode.ForRead)))
                .GroupBy(t => t).Select(g => $"{g.Count()} × {g.Key}"));
            var operation = args.OptString("operation");
            var what = operation switch
            {
                "move" => $"Mover {Approval.N(Displacement(args).Length, "0.###")} (vetor {Draw.Pt(Point3d.Origin + Displacement(args))})",
                "copy" => $"Copiar {args.Int("count", 1)} vez(es), deslocamento {Draw.Pt(Point3d.Origin + Displacement(args))}",
                "rotate" => $"Girar {Approval.N(args.Double("angle"), "0.##")}° em torno de {Draw.Pt(args.Point("base_point"))}",
                "scale" => $"Escalar × {Approval.N(args.Double("factor"), "0.####")} a partir de {Draw.Pt(args.Point("base_point"))}",
                "mirror" => $"Espelhar pela linha {Draw.Pt(args.Point("p1"))} → {Draw.Pt(args.Point("p2"))}" +
                            (args.Bool("keep_original", true) ? " (mantém os originais)" : " (apaga os originais)"),
                _ => operation ?? "?",
            };
            var text = what + $"\nObjetos: {names}" + (missing.Count > 0 ? "\nNão encontrados: " + string.Join(", ", missing) : "");
            // The title takes the first word of the description, so a move of three entities reads
            // "Mover 3 objeto(s)".
            return new ApprovalText($"{what.Split(' ')[0]} {ids.Count} objeto(s)", text);
        });
    }

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Write(tr =>
        {
            var db = ctx.Db;
            var missing = new List<string>();
            var ids = Cad.EntityIds(db, tr, args.Handles("handles"), missing);
            // The tool fails only when no handle resolves at all. If only some handles are
            // missing, it goes on with the found ones and reports the rest under not_found.
            if (ids.Count == 0) throw new ToolException("Nenhum dos objetos foi encontrado: " + string.Join(", ", missing));

            var operation = args.String("operation").ToLowerInvariant();
            var created = new List<string>();

            switch (operation)
            {
                case "move":
                    Transform(tr, ids, Matrix3d.Displacement(Displacement(args)));
                    break;

                case "copy":
                    var delta = Displacement(args);
                    // The count is clamped to the range 1..500, so a count of 0 becomes 1 and a
                    // count of 1000 becomes 500.
                    int count = Math.Max(1, Math.Min(500, args.Int("count", 1)));
                    // Every pass clones the untouched originals again and shifts the clones by
                    // delta*i, which gives a linear series. With delta (10,0) and count 3, the
                    // copies land at +10, +20 and +30.
                    for (int i = 1; i <= count; i++)
                    {
                        var copies = Copy(db, tr, ids);
                        Transform(tr, copies, Matrix3d.Displacement(delta * i));
                        created.AddRange(copies.Select(Cad.H));
                    }
                    break;

                case "rotate":
                    // The rotation is about the Z axis through base_point, with the angle turned
                    // from degrees to radians. A positive angle turns counterclockwise in plan.
                    Transform(tr, ids, Matrix3d.Rotation(Cad.ToRadians(args.Double("angle")), Vector3d.ZAxis, args.Point("base_point")));
                    break;

                case "scale":
                    double factor = args.Double("factor");
                    // Zero or a negative factor is rejected. Matrix3d.Scaling scales uniformly
                    // about base_point.
                    if (factor <= 0) throw new ToolException("O fator de escala deve ser positivo.");
                    Transform(tr, ids, Matrix3d.Scaling(factor, args.Point("base_point")));
                    break;

                case "mirror":
                    var ma = args.Point("p1");
                    var mb = args.Point("p2");
                    // The mirror line's direction crossed with Z gives a horizontal normal to that
                    // line. For p1 (0,0) and p2 (0,10), (0,10,0)×(0,0,1) = (10,0,0), so the plane
                    // is x=0 and the mirror flips across the Y axis. If p1 and p2 differ only in
                    // Z, the cross product is zero and the call is rejected.
                    var axis = mb - ma;
                    axis = axis.CrossProduct(Vector3d.ZAxis);
                    if (axis.Length < 1e-9) throw new ToolException("A linha de espelhamento precisa de dois pontos diferentes em planta (p1 e p2 com X ou Y diferentes).");
                    var normal = axis.GetNormal(); // plano que passa por p1 e p2, perpendicular ao plano da planta
                    var matrix = Matrix3d.Mirroring(new Plane(ma, normal));
                    // When keep_original is true, which is the default, clones are mirrored and
                    // reported as created. Otherwise the originals are mirrored in place and
                    // nothing new is created.
                    if (args.Bool("keep_original", true))
                    {
                        var mirrored = Copy(db, tr, ids);
                        Transform(tr, mirrored, matrix);
                        created.AddRange(mirrored.Select(Cad.H));
                    }
                    else Transform(tr, ids, matrix);
                    break;

                default:
                    throw new ToolException("Operação inválida: " + operation + ". Use move, copy, rotate, scale ou mirror.");
            }

            // The objects count is the number of originals that were found, not the number of
            // clones. Created handles appear only for copy and for mirror with keep_original.
            var result = new Dictionary<string, object?> { ["operation"] = operation, ["objects"] = ids.Count };
            if (created.Count > 0) result["created_handles"] = created;
            if (missing.Count > 0) result["not_found"] = missing;
            return result;
        });
    }

    /// <summary>
    /// displacement takes precedence over from/to. For example, from (1,1) and to (4,5) give the
    /// vector (3,4). If neither form is complete, the method throws.
    /// </summary>
    private static Vector3d Displacement(ToolArgs args)
    {
        var d = args.OptPoint("displacement");
        if (d != null) return d.Value - Point3d.Origin;
        var from = args.OptPoint("from");
        var to = args.OptPoint("to");
        if (from != null && to != null) return to.Value - from.Value;
        throw new ToolException("Informe 'displacement' [dx, dy] ou 'from' e 'to'.");
    }

    /// <summary>
    /// Each entity is opened for write in the caller's transaction, so the transform is committed
    /// or discarded along with it.
    /// </summary>
    private static void Transform(Transaction tr, IEnumerable<ObjectId> ids, Matrix3d matrix)
    {
        foreach (var id in ids) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(matrix);
    }

    /// <summary>Clona os objetos dentro do próprio desenho (DeepClone), respeitando o dono original
    /// de cada um, e devolve os novos ids. Cópias de blocos levam junto os atributos (o clone inclui
    /// sub-entidades do dono, e os AttributeReferences são reaproveitados pelo clone deles).</summary>
    private static List<ObjectId> Copy(Database db, Transaction tr, List<ObjectId> ids)
    {
        var result = new List<ObjectId>();
        // DeepCloneObjects clones into a single owner, so the ids are grouped by OwnerId. This
        // lets entities from different spaces or blocks each be cloned into their own owner.
        foreach (var group in ids.GroupBy(id => ((DBObject)tr.GetObject(id, OpenMode.ForRead)).OwnerId))
        {
            var collection = new ObjectIdCollection(group.ToArray());
            var mapping = new IdMapping();
            // Passing false for the last argument asks the API to translate the references
            // immediately instead of deferring it.
            db.DeepCloneObjects(collection, group.Key, mapping, false);
            foreach (IdPair pair in mapping)
            {
                // The mapping also lists objects cloned along with the requested ones. Only
                // primary, actually cloned pairs whose key is one of the requested ids are kept,
                // so the result holds the new top-level entities only.
                if (pair.IsPrimary && pair.IsCloned && collection.Contains(pair.Key))
                    result.Add(pair.Value);
            }
        }
        return result;
    }
}

/// <summary>Exclusão de objetos. Sempre pede confirmação, mesmo em modo automático.</summary>
public sealed class DeleteEntitiesTool : CadTool
{
    public override string Name => "delete_entities";
    public override string DisplayName => "Excluir objetos";
    public override ToolRisk Risk => ToolRisk.Destructive;
    public override bool AlwaysConfirm => true;
    public override string Description => "Exclui objetos pelos handles. Use apenas quando o usuário pedir explicitamente; o usuário sempre confirma a exclusão.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("handles", CadSchema.Handles("Objetos a excluir.")));

    /// <summary>
    /// The preview lists the type and layer counts, then one line per entity, built from
    /// Describe.Entity in its short form.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var missing = new List<string>();
            var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles"), missing);
            var entities = ids.Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            var names = string.Join(", ", entities.GroupBy(Describe.DxfName).Select(g => $"{g.Count()} × {g.Key}"));
            var layers = string.Join(", ", entities.GroupBy(e => e.Layer).Select(g => $"{g.Key} ({g.Count()})"));

            var lines = entities.Select(e =>
            {
                var d = Describe.Entity(e, tr, detailed: false);
                // A text value is shown in quotes first; failing that, a block name; failing both,
                // nothing extra.
                string extra = d.TryGetValue("text", out var t) ? $" \"{t}\""
                    : d.TryGetValue("block", out var b) ? $" {b}" : string.Empty;
                return $"{d["type"]} {d["handle"]} na camada {e.Layer}{extra}";
            });
            return new ApprovalText($"Excluir {ids.Count} objeto(s)",
                $"Tipos: {names}\nCamadas: {layers}\n{Approval.Lines(lines)}" +
                (missing.Count > 0 ? "\nNão encontrados: " + string.Join(", ", missing) : ""));
        });
    }

    /// <summary>
    /// Handles that are not found are not an error here. With none found, the result simply reports
    /// zero erased.
    /// </summary>
    public override object Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Write(tr =>
        {
            var missing = new List<string>();
            var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles"), missing);

            var erased = new List<string>();
            var skippedLocked = new List<string>();
            foreach (var id in ids)
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                // An entity on a locked layer is skipped and listed instead of throwing, so the
                // remaining entities are still erased.
                if (layer.IsLocked) { skippedLocked.Add(Cad.H(id) + " (camada " + entity.Layer + " travada)"); continue; }
                // The entity is opened for read first and upgraded to write only once it is known
                // that it will be erased.
                entity.UpgradeOpen();
                entity.Erase();
                erased.Add(Cad.H(id));
            }
            return new { erased = erased.Count, erased_handles = erased, locked = skippedLocked, not_found = missing };
        });
    }
}

/// <summary>Seleciona entidades no AutoCAD e enquadra a vista nelas — para o usuário dar sequência
/// a um comando (mover, rotacionar, etc.) sabendo em quais objetos o agente trabalhou.</summary>
public sealed class SelectEntitiesTool : CadTool
{
    public override string Name => "select_entities";
    public override string DisplayName => "Selecionar no AutoCAD";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    /// <summary>
    /// The drawing is not changed, hence the read-only risk. The tool still asks for the write
    /// lock, and it calls the editor only after its read transaction has ended.
    /// </summary>
    public override bool NeedsWriteLock => true;

    public override string Description =>
        "Seleciona objetos no AutoCAD (com grips) e enquadra a vista neles, para o usuário ver ou " +
        "continuar com um comando. Não altera o desenho.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("handles", CadSchema.Handles("Objetos a selecionar.")),
        S.Opt("zoom", S.Bool("Enquadra a vista nos objetos (padrão true).")));

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        var missing = new List<string>();
        // The lambda returns the filtered ids and the merged bounds. missing is captured from
        // outside so that it can be added to during the read.
        var (ids, bounds) = ctx.Read(tr =>
        {
            var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles"), missing);
            // Objetos em outro espaço/layout não podem ser selecionados com a vista atual.
            var here = ids.Where(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).OwnerId == ctx.Db.CurrentSpaceId).ToList();
            if (here.Count < ids.Count)
                missing.AddRange(ids.Except(here).Select(id => Cad.H(id) + " (em outro espaço/layout)"));
            Extents3d? box = null;
            foreach (var id in here)
            {
                var extents = Cad.Bounds((Entity)tr.GetObject(id, OpenMode.ForRead));
                // Entities whose Cad.Bounds is null add nothing to the zoom box, so box stays null
                // if none of them have bounds.
                if (extents == null) continue;
                if (box == null) box = extents;
                else
                {
                    // Extents3d is a struct, so it is copied, widened with AddExtents and assigned
                    // back. Calling AddExtents on box.Value directly would change only a temporary
                    // copy.
                    var merged = box.Value;
                    merged.AddExtents(extents.Value);
                    box = merged;
                }
            }
            return (here, box);
        });

        // The implied selection uses only the entities in the current space. The zoom is skipped
        // when it is turned off or when no bounds were found.
        ctx.Ed.SetImpliedSelection(ids.ToArray());
        if (args.Bool("zoom", true) && bounds != null) Cad.ZoomTo(ctx.Ed, bounds.Value);
        // selected counts the entities in the current space, not every handle that was resolved.
        return new { selected = ids.Count, not_found = missing };
    }
}
