/*
 * Implements the create_views tool, which creates floor, ceiling and structural plans for named
 * levels and isometric 3D views. Its Schema is built with S and matches what Execute reads through
 * ToolArgs. DescribeForApproval renders one Portuguese line per requested view. Execute then
 * creates the views in list order inside a single ctx.Transaction, so a ToolException on any item
 * rolls back every view created earlier in the same call.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BradaRa.Tools;

/// <summary>Tools de vistas: plantas, forros, estruturais e 3D.</summary>
public sealed class CreateViewsTool : RevitTool
{
    public override string Name => "create_views";
    public override string DisplayName => "Criar vistas";
    public override string Description =>
        "Cria vistas: plantas de piso, plantas de forro, plantas estruturais (por nível) e vistas 3D isométricas.";
    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("views", S.Arr(S.ObjItem(
            S.Req("kind", S.Str("Tipo de vista.", "floor_plan", "ceiling_plan", "structural_plan", "3d")),
            S.Opt("level", S.Str("Nível (obrigatório para plantas).")),
            S.Opt("name", S.Str("Nome da vista.")))
            , "Vistas a criar.", min: 1)));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var items = args.Objects("views").Select(v =>
        {
            // Kinds are matched in lowercase. Unrecognized kinds are shown verbatim so the
            // approval text still renders, while Execute rejects them.
            var kind = v.String("kind").ToLowerInvariant() switch
            {
                "floor_plan" => "Planta de piso", "ceiling_plan" => "Planta de forro",
                "structural_plan" => "Planta estrutural", "3d" => "Vista 3D", string s => s,
            };
            return kind + (v.OptString("level") is { } lv ? $" do nível \"{lv}\"" : string.Empty)
                 + (v.OptString("name") is { } n ? $" com o nome \"{n}\"" : string.Empty);
        });
        return new ApprovalText($"Criar {args.Objects("views").Count} vista(s)", Approval.Lines(items, 15));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var results = new List<object>();
        // One transaction for the whole list makes all the views a single undo step, and any
        // thrown exception undoes them all.
        ctx.Transaction("Criar vistas", () =>
        {
            foreach (var v in args.Objects("views"))
            {
                var kind = v.String("kind").ToLowerInvariant();
                View view;
                if (kind == "3d")
                {
                    // The 3D branch never reads level. Only the name, if present, applies to it.
                    view = View3D.CreateIsometric(doc, Lookup.ViewFamilyType(doc, ViewFamily.ThreeDimensional).Id);
                }
                else
                {
                    var family = kind switch
                    {
                        "floor_plan" => ViewFamily.FloorPlan,
                        "ceiling_plan" => ViewFamily.CeilingPlan,
                        "structural_plan" => ViewFamily.StructuralPlan,
                        _ => throw new ToolException($"Tipo de vista '{kind}' inválido."),
                    };
                    // Level is only demanded for plans. A missing or unknown level throws inside
                    // the transaction and rolls back the whole batch.
                    var level = Lookup.Level(doc, v.OptString("level") ?? throw new ToolException("Plantas exigem 'level'."));
                    view = ViewPlan.Create(doc, Lookup.ViewFamilyType(doc, family).Id, level.Id);
                }
                if (v.OptString("name") is { } name)
                {
                    // A name the API rejects becomes a warning, and the view is kept under its
                    // default name instead of failing the batch.
                    try { view.Name = name; }
                    catch (Exception e) { ctx.Warnings.Add($"Vista {view.Id.Value}: nome '{name}' não aplicado ({e.Message})."); }
                }
                // view.Name is read after the rename attempt, so the result reports the name
                // actually in effect.
                results.Add(new { id = view.Id.Value, name = view.Name, type = view.ViewType.ToString() });
            }
        });
        return new { views = results };
    }
}
