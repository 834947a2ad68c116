/*
 * Places a PNG or JPG on a paper-space layout as a linked raster image. Execute checks the file
 * and reads its pixel size, derives the height from the requested width and the image's aspect
 * ratio, and resolves the origin. Then, inside one ctx.Write transaction, it finds or creates the
 * layout, registers a RasterImageDef under a unique key in the drawing's image dictionary, and
 * adds a RasterImage to the layout's block. The schema text, DescribeForApproval and Execute each
 * repeat the defaults ("Apresentação", 250 mm, 20,20), so a change to one must be copied to the
 * others.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Põe uma imagem (um render, por exemplo) num layout de apresentação, criando o layout quando
/// ele não existe. A imagem fica vinculada ao arquivo, como o IMAGEATTACH.
/// </summary>
public sealed class PlaceImageTool : CadTool
{
    public override string Name => "place_image";
    public override string DisplayName => "Pôr imagem num layout";

    public override string Description =>
        "Insere uma imagem (PNG/JPG, como um arquivo devolvido por render_view ou edit_render) num layout de apresentação. " +
        "Se o layout não existir, ele é criado. A imagem fica vinculada ao arquivo. Informe a largura em milímetros do papel.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("file", S.Str("Caminho do arquivo de imagem.")),
        S.Opt("layout", S.Str("Nome do layout (padrão \"Apresentação\").")),
        S.Opt("width", S.Num("Largura da imagem no papel, em mm (padrão 250).")),
        S.Opt("position", S.Point("Canto inferior esquerdo no papel, em mm (padrão 20,20).")));

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args) => new(
        "Pôr imagem num layout",
        $"Arquivo: {args.String("file")}\nLayout: {args.OptString("layout") ?? "Apresentação"}\nLargura: {Approval.N(args.OptDouble("width") ?? 250)} mm");

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        string file = args.String("file");
        if (!File.Exists(file)) throw new ToolException("Arquivo de imagem não encontrado: " + file);
        (int px, int py) = ImageFiles.Size(File.ReadAllBytes(file));
        // Non-positive dimensions are reported as an unreadable image; the check also keeps px
        // from being zero in the division below.
        if (px <= 0 || py <= 0) throw new ToolException("O arquivo não é uma imagem PNG ou JPG legível: " + file);
        string layoutName = args.OptString("layout") ?? "Apresentação";
        double width = args.OptDouble("width") ?? 250;
        if (width <= 0) throw new ToolException("A largura deve ser positiva.");
        // Height keeps the pixel aspect ratio: 1920×1080 px at width 250 gives 250 × 1080 / 1920 =
        // 140.625 mm; width is a double, so the whole expression is computed in floating point.
        double height = width * py / px;
        Point3d origin = args.Has("position") ? args.Point("position") : new Point3d(20, 20, 0);

        return ctx.Write(tr =>
        {
            var layouts = LayoutManager.Current;
            // Taken before creation so the result can report whether this call made the layout.
            bool created = !layouts.LayoutExists(layoutName);
            ObjectId layoutId = created ? layouts.CreateLayout(layoutName) : layouts.GetLayoutId(layoutName);
            // Read access is enough, because only the layout's BlockTableRecordId is used.
            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);

            ObjectId dictId = RasterImageDef.GetImageDictionary(ctx.Db);
            // A drawing may have no image dictionary yet, so it is created on first use.
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(ctx.Db);
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
            string key = Path.GetFileNameWithoutExtension(file);
            // Keys are rebuilt from the base name each pass, so a taken "render" leads to "render
            // 2", then "render 3", with no accumulated suffixes.
            for (int i = 2; dict.Contains(key); i++) key = Path.GetFileNameWithoutExtension(file) + " " + i;
            var def = new RasterImageDef { SourceFileName = file };
            ObjectId defId = dict.SetAt(key, def);
            // The new definition is added to the dictionary and then registered with the
            // transaction, so it is committed together with the image that points to it.
            tr.AddNewlyCreatedDBObject(def, true);

            // The U and V vectors are the image's full width and height, so it spans exactly width
            // × height from origin.
            var image = new RasterImage
            {
                ImageDefId = defId,
                Orientation = new CoordinateSystem3d(origin, new Vector3d(width, 0, 0), new Vector3d(0, height, 0)),
            };
            var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            string handle = Cad.Add(space, tr, image);
            // Sizes are rounded to one decimal only in the reply; the image itself uses the
            // unrounded values.
            return new Dictionary<string, object?>
            {
                ["handle"] = handle,
                ["layout"] = layoutName,
                ["layout_created"] = created,
                ["size_mm"] = new[] { Cad.R(width, 1), Cad.R(height, 1) },
            };
        });
    }
}
