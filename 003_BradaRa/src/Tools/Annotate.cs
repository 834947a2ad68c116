/*
 * Creates annotation entities in an AutoCAD drawing with two tools: one writes single-line TEXT or
 * MTEXT, the other creates aligned, linear, radial and diametric dimensions. Each tool declares
 * its argument schema and builds an approval summary from the arguments. Its Execute runs inside
 * ctx.Write, adding each new entity to the chosen space through Cad.Add. The handles and warnings
 * it collects are handed to Draw.Result. Text height falls back from the item's value to the
 * top-level value, then to the style's fixed height, then to the drawing's TEXTSIZE, and finally
 * to 2.5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Texts (TEXT and MTEXT).</summary>
public sealed class AddTextsTool : CadTool
{
    public override string Name => "add_texts";
    public override string DisplayName => "Escrever textos";

    public override string Description =>
        "Escreve textos: TEXT (uma linha) ou MTEXT (multiline=true, quebra automática pela largura e várias linhas com \\n). "
        + "Altura nas unidades do desenho: para textos impressos, altura = altura no papel × escala (ex.: 2,5 mm em 1:50 = 125 mm, ou 12,5 se o desenho estiver em cm). "
        + "Justificação: left (padrão), center, right, middle_center, top_left... a posição é o ponto de justificação.";

    /// <summary>
    /// An item's own height wins over the top-level height, which only serves as the fallback in
    /// both Execute and DescribeForApproval.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("texts", S.Arr(S.ObjItem(
            S.Req("text", S.Str("Conteúdo.")),
            S.Req("position", CadSchema.Point("Ponto de inserção (o ponto de justificação).")),
            S.Opt("height", S.Num("Altura do texto nas unidades do desenho. Padrão: TEXTSIZE ou a altura fixa do estilo.")),
            S.Opt("rotation", S.Num("Rotação em graus (padrão 0).")),
            S.Opt("justify", S.Str("Justificação.", Justifications.Keys.ToArray())),
            S.Opt("style", S.Str("Estilo de texto (padrão: o atual).")),
            S.Opt("multiline", S.Bool("Cria MTEXT (padrão false).")),
            S.Opt("width", S.Num("Largura do MTEXT (0 = sem quebra automática).")),
            CadSchema.Layer,
            Draw.Color), "Textos.")),
        S.Opt("height", S.Num("Altura padrão para todos os textos.")),
        CadSchema.Layer,
        Draw.Color,
        CadSchema.Space);

    /// <summary>
    /// Lookup ignores case, so "Middle_Center" is accepted. The keys also feed the schema's allowed
    /// values and the invalid-justification message. The three base values are TEXT baseline
    /// positions, which Execute remaps for MTEXT.
    /// </summary>
    private static readonly Dictionary<string, AttachmentPoint> Justifications =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = AttachmentPoint.BaseLeft,
            ["center"] = AttachmentPoint.BaseCenter,
            ["right"] = AttachmentPoint.BaseRight,
            ["top_left"] = AttachmentPoint.TopLeft,
            ["top_center"] = AttachmentPoint.TopCenter,
            ["top_right"] = AttachmentPoint.TopRight,
            ["middle_left"] = AttachmentPoint.MiddleLeft,
            ["middle_center"] = AttachmentPoint.MiddleCenter,
            ["middle_right"] = AttachmentPoint.MiddleRight,
            ["bottom_left"] = AttachmentPoint.BottomLeft,
            ["bottom_center"] = AttachmentPoint.BottomCenter,
            ["bottom_right"] = AttachmentPoint.BottomRight,
        };

    /// <summary>
    /// Resolves each text's height with the same fallback order Execute uses, calling StyleHeight
    /// for the style step, so the summary shows the height that will actually be written. The
    /// transaction is only read from and is never committed.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var items = args.Objects("texts");
        using var tr = ctx.Db.TransactionManager.StartOpenCloseTransaction();
        var lines = items.Select(t =>
            $"\"{Shorten(t.OptString("text") ?? "", 60)}\" em {Draw.Pt(t.Point("position"))}, altura {Approval.N(t.OptDouble("height") ?? args.OptDouble("height") ?? StyleHeight(ctx.Db, tr, t.OptString("style")))}").ToList();
        return new ApprovalText($"Escrever {items.Count} texto(s)", Draw.LayersLine(ctx, items, args) + "\n" + Approval.Lines(lines, 15));
    }

    public override object? Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db;
        var space = Cad.Space(db, tr, args);
        var handles = new List<string>();
        var warnings = new List<string>();
        foreach (var t in args.Objects("texts"))
        {
            var text = t.String("text");
            var position = t.Point("position");
            var style = Cad.TextStyle(db, tr, t.OptString("style"));
            var tsr = (TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead);
            // Example: with no item or top-level height, a style TextSize of 0 and a drawing
            // TEXTSIZE of 0, the height becomes 2.5.
            var height = t.OptDouble("height") ?? args.OptDouble("height") ?? (tsr.TextSize > 0 ? tsr.TextSize : DefaultHeight(db));
            // Every fallback value is positive, so only an explicitly given zero or negative
            // height can reach this error.
            if (height <= 0) throw new ToolException("A altura do texto deve ser positiva.");
            var rotation = Cad.ToRadians(t.OptDouble("rotation") ?? 0);
            // MTEXT defaults to top_left and TEXT to left. Text that contains '\n' but is not
            // flagged multiline still gets "left", which the MTEXT branch then turns into TopLeft.
            var justify = t.OptString("justify") ?? (t.Bool("multiline") ? "top_left" : "left");
            if (!Justifications.TryGetValue(justify, out var attachment))
                throw new ToolException($"Justificação inválida: {justify}. Use: {string.Join(", ", Justifications.Keys)}.");

            // A TEXT entity holds one line, so any text containing a line break is written as
            // MTEXT even when multiline is false.
            if (t.Bool("multiline") || text.Contains('\n'))
            {
                // MTEXT has no baseline attachment: baseline justifications become top ones.
                if (attachment == AttachmentPoint.BaseLeft) attachment = AttachmentPoint.TopLeft;
                else if (attachment == AttachmentPoint.BaseCenter) attachment = AttachmentPoint.TopCenter;
                else if (attachment == AttachmentPoint.BaseRight) attachment = AttachmentPoint.TopRight;
                var mtext = new MText();
                mtext.SetDatabaseDefaults(db);
                mtext.TextStyleId = style;
                mtext.Location = position;
                mtext.TextHeight = height;
                // A width of 0 means no automatic wrapping, so lines break only where the text has
                // '\n'.
                mtext.Width = t.OptDouble("width") ?? 0;
                mtext.Rotation = rotation;
                // Set after the remapping above, so MTEXT never receives a Base* attachment.
                // Below, "\r\n" is collapsed to "\n" before the conversion so no stray '\r'
                // remains in the contents.
                mtext.Attachment = attachment;
                // MTEXT uses \P for line breaks (not \n).
                mtext.Contents = text.Replace("\r\n", "\n").Replace("\n", @"\P");
                Cad.ApplyCommon(mtext, db, tr, t, args, warnings);
                handles.Add(Cad.Add(space, tr, mtext));
            }
            else
            {
                var dbText = new DBText();
                dbText.SetDatabaseDefaults(db);
                dbText.TextStyleId = style;
                dbText.TextString = text;
                dbText.Height = height;
                dbText.Rotation = rotation;
                dbText.Position = position;
                // BaseLeft text is placed by Position alone. Any other justification needs Justify
                // and an AlignmentPoint, which here is the same user point.
                if (attachment != AttachmentPoint.BaseLeft)
                {
                    // Justified via alignment point.
                    dbText.Justify = attachment;
                    dbText.AlignmentPoint = position;
                }
                Cad.ApplyCommon(dbText, db, tr, t, args, warnings);
                handles.Add(Cad.Add(space, tr, dbText));
                // Runs only after Cad.Add has put the text into the space, so that AdjustAlignment
                // can recompute Position from the alignment point using the database.
                if (attachment != AttachmentPoint.BaseLeft) dbText.AdjustAlignment(db);
            }
        }
        return Draw.Result(handles, warnings, ctx);
    });

    /// <summary>
    /// Example: with TEXTSIZE 0 or negative the result is 2.5; with TEXTSIZE 0.2 it is 0.2.
    /// </summary>
    private static double DefaultHeight(Database db) =>
        db.Textsize > 0 ? db.Textsize : 2.5;

    /// <summary>
    /// Mirrors the style and drawing steps of Execute's height fallback, so the approval summary
    /// needs no entity to be created.
    /// </summary>
    private static double StyleHeight(Database db, Transaction tr, string? styleName)
    {
        var tsr = (TextStyleTableRecord)tr.GetObject(Cad.TextStyle(db, tr, styleName), OpenMode.ForRead);
        return tsr.TextSize > 0 ? tsr.TextSize : DefaultHeight(db);
    }

    /// <summary>
    /// Example: a 61-character text with max 60 becomes its first 60 characters plus "…"; 60
    /// characters or fewer are returned unchanged.
    /// </summary>
    private static string Shorten(string text, int max) =>
        text.Length <= max ? text : text[..max] + "…";
}

/// <summary>Dimensions (aligned, linear, radial, diametric).</summary>
public sealed class AddDimensionsTool : CadTool
{
    public override string Name => "add_dimensions";
    public override string DisplayName => "Cotar";

    public override string Description =>
        "Cria cotas: aligned (alinhada aos dois pontos), linear (horizontal com rotation 0, vertical com 90), "
        + "radius e diameter (de círculos e arcos: center e um ponto da curva). "
        + "dim_line é um ponto por onde passa a linha de cota (defina o afastamento da peça). "
        + "Usa o estilo de cota atual ou o informado: o tamanho do texto e das setas vem do estilo (DIMSCALE).";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("dimensions", S.Arr(S.ObjItem(
            S.Req("kind", S.Str("Tipo de cota.", "aligned", "linear", "radius", "diameter")),
            S.Opt("p1", CadSchema.Point("Primeiro ponto medido (aligned/linear).")),
            S.Opt("p2", CadSchema.Point("Segundo ponto medido (aligned/linear).")),
            S.Opt("dim_line", CadSchema.Point("Ponto por onde passa a linha de cota (aligned/linear).")),
            S.Opt("rotation", S.Num("Para linear: 0 = horizontal, 90 = vertical (graus).")),
            S.Opt("center", CadSchema.Point("Centro (radius/diameter).")),
            S.Opt("point_on_curve", CadSchema.Point("Ponto da circunferência onde a cota aponta (radius/diameter).")),
            S.Opt("text", S.Str("Texto no lugar da medida; use <> para incluir a medida (ex.: \"<> m\"). Padrão: a medida.")),
            CadSchema.Layer), "Cotas.")),
        S.Opt("style", S.Str("Estilo de cota (padrão: o atual).")),
        CadSchema.Layer,
        CadSchema.Space);

    /// <summary>
    /// Only a kind of exactly "radius" or "diameter" is summarised by its center. Any other kind,
    /// including a missing one shown as "?", is summarised by p1, p2 and their distance.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var items = args.Objects("dimensions");
        var lines = items.Select(d =>
        {
            var kind = d.OptString("kind") ?? "?";
            if (kind == "radius" || kind == "diameter")
                return $"{kind}: centro {Draw.Pt(d.Point("center"))}";
            var p1 = d.Point("p1");
            var p2 = d.Point("p2");
            return $"{kind}: {Draw.Pt(p1)} a {Draw.Pt(p2)} ({Approval.N(p1.DistanceTo(p2))})";
        });
        var style = args.OptString("style") ?? "estilo atual";
        return new ApprovalText($"Criar {items.Count} cota(s)", $"{Draw.LayersLine(ctx, items, args)} · {style}\n{Approval.Lines(lines, 15)}");
    }

    public override object? Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db;
        var space = Cad.Space(db, tr, args);
        // Resolved once and shared by every dimension in the call.
        var style = Cad.DimStyle(db, tr, args.OptString("style"));
        var handles = new List<string>();
        var warnings = new List<string>();
        var measurements = new List<double>();
        foreach (var d in args.Objects("dimensions"))
        {
            // An empty override leaves the dimension showing its measured value.
            var text = d.OptString("text") ?? "";
            Dimension dim;
            // A missing kind defaults to aligned, and matching ignores case.
            switch ((d.OptString("kind") ?? "aligned").ToLowerInvariant())
            {
                case "aligned":
                    dim = new AlignedDimension(d.Point("p1"), d.Point("p2"), d.Point("dim_line"), text, style);
                    break;
                case "linear":
                    // Rotation is given in degrees: 0 measures the horizontal distance, 90 the
                    // vertical.
                    dim = new RotatedDimension(Cad.ToRadians(d.OptDouble("rotation") ?? 0),
                        d.Point("p1"), d.Point("p2"), d.Point("dim_line"), text, style);
                    break;
                case "radius":
                {
                    var center = d.Point("center");
                    var curvePoint = d.Point("point_on_curve");
                    dim = new RadialDimension(center, curvePoint, 0, text, style);
                    break;
                }
                case "diameter":
                {
                    var center = d.Point("center");
                    var curvePoint = d.Point("point_on_curve");
                    // Example: center (0,0) and curve point (5,0) give far (-5,0), so the
                    // dimension spans the chord of length 10 through the center.
                    var far = center + (center - curvePoint); // diametrically opposite point
                    dim = new DiametricDimension(curvePoint, far, 0, text, style);
                    break;
                }
                default:
                    throw new ToolException("Tipo de cota inválido: " + d.OptString("kind") + ". Use aligned, linear, radius ou diameter.");
            }
            // The style is assigned again after SetDatabaseDefaults, so the resolved style is the
            // one that remains on the entity.
            dim.SetDatabaseDefaults(db);
            dim.DimensionStyle = style;
            Cad.ApplyCommon(dim, db, tr, d, args, warnings);
            handles.Add(Cad.Add(space, tr, dim));
            // Read after Cad.Add. The measurements list stays parallel to handles, one entry per
            // dimension, each rounded by Cad.R.
            measurements.Add(Cad.R(dim.Measurement));
        }
        return Draw.Result(handles, warnings, ctx, new { measurements });
    });
}
