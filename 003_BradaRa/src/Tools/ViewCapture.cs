/*
 * Prepares and takes a screenshot of the active AutoCAD viewport. It reports the view's state,
 * describes the drawing kind, and optionally switches the model-space viewport to a named visual
 * style. It then renders the view to PNG bytes sized to the viewport's proportions.
 * ApplyDisplayStyle changes the live viewport and adds to ctx.Warnings rather than throwing when
 * it cannot. Capture grabs whatever the viewport shows, so a style change must be applied before
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Captura da viewport do AutoCAD: estilo visual temporário, layers/objetos congelados, renderização.</summary>
internal static class ViewCapture
{
    /// <summary>
    /// Accepted option values; "keep" and "auto" are the leave-unchanged and detect choices handled
    /// in ApplyDisplayStyle and Kind.
    /// </summary>
    public static readonly string[] DisplayStyles = { "keep", "realistic", "shaded", "shaded_edges", "conceptual" };
    public static readonly string[] DrawingKinds = { "auto", "plan", "elevation", "section", "3d" };

    /// <summary>
    /// Maps option keys to visual style dictionary names; "keep" has no entry, which
    /// ApplyDisplayStyle treats as no change.
    /// </summary>
    private static readonly Dictionary<string, string> VisualStyleNames = new()
    {
        ["realistic"] = "Realistic",
        ["shaded"] = "Shaded",
        ["shaded_edges"] = "Shaded with edges",
        ["conceptual"] = "Conceptual",
    };

    /// <summary>Vista de cima (viewDir ≈ +Z)?</summary>
    public static bool IsTopView(Editor ed)
    {
        using var view = ed.GetCurrentView();
        var dir = view.ViewDirection.GetNormal();
        // IsParallelTo accepts both +Z and -Z, so the sign check keeps only a view looking down
        // from above.
        return dir.IsParallelTo(Vector3d.ZAxis) && dir.Z > 0;
    }

    /// <summary>Dados da viewport atual (espaço, tipo de vista, centro, tamanho aparente).</summary>
    public static Dictionary<string, object?> Info(Document doc)
    {
        var db = doc.Database;
        using var view = doc.Editor.GetCurrentView();
        var info = new Dictionary<string, object?>
        {
            ["space"] = db.TileMode ? "Model" : Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CTAB")),
            ["top_view"] = IsTopView(doc.Editor),
            ["perspective"] = view.PerspectiveEnabled,
            ["center"] = new[] { Cad.R(view.CenterPoint.X, 4), Cad.R(view.CenterPoint.Y, 4) },
            ["width"] = Cad.R(view.Width, 4),
            ["height"] = Cad.R(view.Height, 4),
        };
        // The style lookup is best-effort: any failure just leaves visual_style out of the result.
        try
        {
            if (!view.VisualStyleId.IsNull)
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    if (tr.GetObject(view.VisualStyleId, OpenMode.ForRead) is DBVisualStyle style)
                        info["visual_style"] = style.Name;
                    tr.Commit();
                }
        }
        catch { }
        return info;
    }

    /// <summary>kind=auto escolhe "plan" quando a vista é de cima (2D), caso contrário "3d".</summary>
    public static (string Description, bool TopDown) Kind(Document doc, string drawingKind)
    {
        // auto is resolved from the view direction. Any unrecognised kind falls to the 3D branch,
        // labelled perspective or axonometric by the view's perspective flag.
        if (drawingKind == "auto") drawingKind = IsTopView(doc.Editor) ? "plan" : "3d";
        using var view = doc.Editor.GetCurrentView();
        return drawingKind switch
        {
            "plan" => ("top-down 2D CAD floor plan line drawing (a screen capture with CAD layer colors)", true),
            "elevation" => ("2D CAD orthographic elevation line drawing (a screen capture with CAD layer colors)", false),
            "section" => ("2D CAD orthographic section line drawing (a screen capture with CAD layer colors)", false),
            _ => (view.PerspectiveEnabled ? "perspective 3D view" : "axonometric 3D view", false),
        };
    }

    /// <summary>Troca o visual style do espaço atual para a captura (só no Model, vistas 3D). Viewport viva.</summary>
    public static void ApplyDisplayStyle(CadContext ctx, string style)
    {
        // An unknown style key is ignored silently, just like "keep".
        if (style == "keep" || !VisualStyleNames.TryGetValue(style, out var name)) return;
        // A top view keeps its style and only gets a warning.
        if (IsTopView(ctx.Ed))
        {
            ctx.Warnings.Add("A vista é de cima (2D): o estilo visual não foi alterado.");
            return;
        }
        try
        {
            var styleId = ctx.Read(tr =>
            {
                var dict = (DBDictionary)tr.GetObject(ctx.Db.VisualStyleDictionaryId, OpenMode.ForRead)!;
                // A name absent from the visual style dictionary yields ObjectId.Null, which is
                // handled just below.
                return dict.Contains(name) ? dict.GetAt(name) : ObjectId.Null;
            });
            if (styleId.IsNull)
            {
                ctx.Warnings.Add($"Estilo visual '{name}' não encontrado; a captura usou o estilo atual.");
                return;
            }
            // When TileMode is false, a paper-space layout is current, and the viewport is left
            // unchanged with a warning.
            if (!ctx.Db.TileMode)
            {
                ctx.Warnings.Add("O estilo visual só é trocado no Model; a captura usou o estilo atual do layout.");
                return;
            }
            ctx.Read(tr =>
            {
                var viewport = (ViewportTableRecord)tr.GetObject(ctx.Ed.ActiveViewportId, OpenMode.ForWrite)!;
                viewport.VisualStyleId = styleId;
                return true;
            });
            // Pushes the changed viewport record to the screen so the new style is visible before
            // capturing.
            ctx.Ed.UpdateTiledViewportsFromDatabase();
        }
        catch (Exception ex)
        {
            // Any exception becomes a warning, and the capture proceeds with the current style.
            ctx.Warnings.Add($"Não foi possível mudar o estilo visual ({ex.Message}); a captura usou o estilo atual.");
        }
    }

    /// <summary>PNG (bytes) da viewport atual, em resolução fiel à proporção da viewport.</summary>
    public static byte[] Capture(Document doc, int longSide)
    {
        double aspect;
        using (var view = doc.Editor.GetCurrentView())
            aspect = view.Height > 0 ? view.Width / view.Height : 1.5;

        // The long side gets longSide pixels and the short side is scaled but kept at least 64.
        // For example, longSide 1200 and aspect 1.5 give 1200×800, while aspect 0.02 gives 64×1200
        // because 24 is raised to 64.
        uint w = (uint)(aspect >= 1 ? longSide : Math.Max(64, longSide * aspect));
        uint h = (uint)(aspect >= 1 ? Math.Max(64, longSide / aspect) : longSide);

        // A null image becomes a ToolException asking the user to click in the drawing area and
        // retry.
        using var bitmap = doc.CapturePreviewImage(w, h)
            ?? throw new ToolException("O AutoCAD não gerou a imagem da vista. Clique na área de desenho e tente de novo.");
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

}
