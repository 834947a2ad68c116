/*
 * Captures the current AutoCAD view as a JPEG and returns it as an image result, together with
 * view information, the image's pixel size and the drawing's unit name. Zooming to the model
 * extents is optional and happens before the capture.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using BradaRa.Agent;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Tira uma captura da vista atual do AutoCAD para o modelo VER o desenho: o que aparece,
/// o enquadramento e se o que foi desenhado ficou certo. <c>zoom=extents</c> enquadra o
/// conteúdo inteiro antes da captura.
/// </summary>
public sealed class CaptureViewTool : CadTool
{
    public override string Name => "capture_view";
    public override string DisplayName => "Capturar imagem da vista";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    /// <summary>
    /// The lock is requested on every call, whether or not the zoom step runs.
    /// </summary>
    public override bool NeedsWriteLock => true;

    public override string Description =>
        "Tira uma \"foto\" da vista atual do AutoCAD para você VER o desenho: o que aparece, o enquadramento, se o que você desenhou ficou certo. " +
        "Use zoom=extents para ver o desenho inteiro (ou a ferramenta zoom para uma região). Use também antes de render_view. Não altera o desenho.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("zoom", S.Str("keep (padrão) mantém o enquadramento; extents enquadra todo o conteúdo antes.", "keep", "extents")));

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        // The comparison ignores case. A missing zoom or any value other than "extents" leaves the
        // current framing as it is.
        if (string.Equals(args.OptString("zoom"), "extents", System.StringComparison.OrdinalIgnoreCase))
        {
            Extents3d? extents = ctx.Read(tr => Cad.ModelExtents(ctx.Db, tr, 200000));
            // When no extents are returned, the zoom is skipped and the capture still runs.
            if (extents is { } ext)
                Cad.ZoomTo(ctx.Ed, ext);
        }

        byte[] jpeg = ViewCapture.Capture(ctx.Doc, 1600);
        (int width, int height) = ImageFiles.Size(jpeg);
        Dictionary<string, object> data = new()
        {
            ["view"] = ViewCapture.Info(ctx.Doc),
            ["image_px"] = new[] { width, height },
            ["units"] = Cad.UnitsName(ctx.Db.Insunits),
        };
        return new ImageToolResult(data, [new ToolImage("image/jpeg", ImageFiles.ToJpeg(jpeg, 1024, 80), "Captura da vista atual do AutoCAD:")]);
    }
}
