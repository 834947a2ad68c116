using Autodesk.Revit.DB;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Põe uma imagem (um render, por exemplo) numa prancha: carrega o arquivo como tipo de imagem e
/// o insere pelo canto inferior esquerdo. Desfaz com Ctrl+Z.
/// </summary>
public sealed class PlaceImageTool : RevitTool
{
    public override string Name => "place_image";
    public override string DisplayName => "Pôr imagem numa prancha";

    public override string Description =>
        "Insere uma imagem (PNG/JPG, como um arquivo devolvido por render_view ou edit_render) numa prancha existente, " +
        "informada pelo número ou pelo nome (crie a prancha antes com create_sheet, se precisar). Largura e posição em metros no papel.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("file", S.Str("Caminho do arquivo de imagem.")),
        S.Req("sheet", S.Str("Número ou nome da prancha.")),
        S.Opt("width_m", S.Num("Largura da imagem no papel, em metros (padrão 0,25).")),
        S.Opt("position", S.Point("Canto inferior esquerdo no papel, em metros (padrão 0,02; 0,02).")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args) => new(
        "Pôr imagem numa prancha",
        $"Arquivo: {args.String("file")}\nPrancha: {args.String("sheet")}\nLargura: {Approval.M(args.OptDouble("width_m") ?? 0.25)}");

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        string file = args.String("file");
        if (!File.Exists(file)) throw new ToolException("Arquivo de imagem não encontrado: " + file);
        if (ImageFiles.DetectMimeType(File.ReadAllBytes(file)) is null)
            throw new ToolException("O arquivo não é uma imagem PNG ou JPG legível: " + file);
        string wanted = args.String("sheet");
        var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .FirstOrDefault(s => string.Equals(s.SheetNumber, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolException($"Prancha não encontrada: {wanted}. Crie com create_sheet ou veja as pranchas com list_views.");
        double width = args.OptDouble("width_m") ?? 0.25;
        if (width <= 0) throw new ToolException("A largura deve ser positiva.");
        var corner = args.Has("position") ? args.Point("position") : Units.PointFromMeters(0.02, 0.02, 0);

        var image = ctx.Transaction("Pôr imagem na prancha", () =>
        {
            var type = ImageType.Create(doc, new ImageTypeOptions(file, false, ImageTypeSource.Import));
            var placed = ImageInstance.Create(doc, sheet, type.Id, new ImagePlacementOptions(corner, BoxPlacement.BottomLeft));
            placed.Width = Units.ToFeet(width);
            return placed;
        });
        return new { id = image.Id.Value, sheet = sheet.SheetNumber + " - " + sheet.Name, width_m = width };
    }
}
