/*
 * Drives the AutoCAD core's tools through a fresh drawing per test, passing JSON arguments as the
 * agent would and reading model space back in a transaction to check what landed. xUnit builds a
 * new instance for each test, so the template-based document is opened in the field initializer
 * and discarded in Dispose. Tools are chained within tests: layers are created before lines
 * reference them, and the drawing-health output is serialized and fed to the cleanup planner. Two
 * tests reach private members by reflection: one reads the render prompt from each core assembly,
 * and one replaces the script compiler's reference list before compiling.
 */
extern alias acad;
extern alias revit;

using System.Reflection;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using BradaRa.Agent.FreeTools;
using acad::BradaRa.Tools;
using Microsoft.CodeAnalysis;
using Xunit;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BradaRa.Tests.AutoCad;

/// <summary>The AutoCAD core's tools on the stand-in drawing (no WPF in the path).</summary>
public sealed class AutoCadToolsTests : IDisposable
{
    private readonly Document _doc = CadApp.DocumentManager.Add("acad.dwt");

    public void Dispose() => _doc.CloseAndDiscard();

    /// <summary>
    /// Every tool call gets a new CadContext over the same document, with the JSON root element as
    /// its arguments.
    /// </summary>
    private object Run(CadTool tool, string json) =>
        tool.Execute(new CadContext(_doc), new ToolArgs(JsonDocument.Parse(json).RootElement));

    private List<Entity> ModelEntities()
    {
        // The transaction is only read from and is never committed.
        using var tr = _doc.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_doc.Database), OpenMode.ForRead);
        return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    [Fact]
    public void Drawn_lines_land_in_model_space_on_their_layer()
    {
        // The final assertion expects the first line to stay ByLayer under this layer's color,
        // while the second carries its own "preto".
        Run(new CreateLayersTool(), """{"layers":[{"name":"PAREDES","color":"1"}]}""");
        Run(new DrawLinesTool(), """{"lines":[{"start":[0,0],"end":[5,0]},{"start":[5,0],"end":[5,3],"color":"preto"}],"layer":"PAREDES"}""");

        var lines = ModelEntities().OfType<Line>().ToList();
        Assert.Equal(2, lines.Count);
        Assert.All(lines, l => Assert.Equal("PAREDES", l.Layer));
        // The two segments add up to 5 + 3 = 8 drawing units.
        Assert.Equal(8, lines.Sum(l => l.Length), 6);
        Assert.Equal("0,0,0", Cad.ColorText(lines.Single(l => !l.Color.IsByLayer).Color));
    }

    [Fact]
    public void A_hatch_covers_its_boundary_and_the_safe_cleanup_removes_only_unused_layers()
    {
        // The 4 × 2 rectangle gives an area of 8.
        Run(new CreateHatchesTool(), """{"hatches":[{"boundary":[[0,0],[4,0],[4,2],[0,2]]}]}""");
        Assert.Equal(8, Assert.Single(ModelEntities().OfType<Hatch>()).Area, 6);

        Run(new CreateLayersTool(), """{"layers":[{"name":"SOBRA"},{"name":"USADA"}]}""");
        Run(new DrawLinesTool(), """{"lines":[{"start":[0,0],"end":[1,0]}],"layer":"USADA"}""");
        // SOBRA holds nothing and is erased; USADA holds the line drawn on it and stays.
        Run(new CleanDrawingTool(), """{"actions":["purge_unused"]}""");

        using var tr = _doc.Database.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(_doc.Database.LayerTableId, OpenMode.ForRead);
        Assert.True(layers["SOBRA"].IsErased);
        Assert.False(layers["USADA"].IsErased);
    }

    [Fact]
    public void Texts_are_written_then_moved_to_another_layer_and_the_diagnosis_feeds_the_cleanup_plan()
    {
        Run(new CreateLayersTool(), """{"layers":[{"name":"TEXTOS"},{"name":"SOBRA"}]}""");
        using (var tr = _doc.Database.TransactionManager.StartTransaction())
        {
            ((TextStyleTableRecord)tr.GetObject(_doc.Database.Textstyle, OpenMode.ForWrite)).TextSize = 0.3;
            tr.Commit();
        }
        const string texts = """{"texts":[{"text":"Sala","position":[1,1]}]}""";
        var approval = new AddTextsTool().DescribeForApproval(new CadContext(_doc), new ToolArgs(JsonDocument.Parse(texts).RootElement));
        Assert.Contains("altura 0,3", approval.Details);
        Run(new AddTextsTool(), texts);
        var handles = ModelEntities().OfType<DBText>().Select(t => t.Handle.ToString()).ToList();
        Assert.Single(handles);
        Assert.Equal(0.3, ModelEntities().OfType<DBText>().Single().Height, 6);

        // Entities are addressed by their handle string, taken from the text just written.
        Run(new SetPropertiesTool(), $$"""{"handles":["{{handles[0]}}"],"layer":"TEXTOS"}""");
        Assert.Equal("TEXTOS", ModelEntities().OfType<DBText>().Single(t => t.TextString == "Sala").Layer);

        string health = JsonSerializer.Serialize(Run(new AnalyzeDrawingHealthTool(), "{}"));
        // The planner gets revision 0 and the serialized health JSON. After the move, SOBRA is the
        // only created layer left empty, so it is the single example under the purge_unused
        // candidate.
        var plan = CleanupPlan.FromHealth(FreeHostKind.AutoCad, new FreeProject("k", "Desenho"), 0, health, DateTimeOffset.Now);
        Assert.Contains("SOBRA", Assert.Single(plan.Candidates, c => c.Action == "purge_unused").Examples.Single());
    }

    [Fact]
    public void Blocks_are_inserted_with_attributes_found_by_query_and_dimensioned()
    {
        // Defines block PORTA with one NOME attribute and commits it before inserting, so the tool
        // finds the definition.
        using (var tr = _doc.Database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)tr.GetObject(_doc.Database.BlockTableId, OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "PORTA" };
            table.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            var tag = new AttributeDefinition { Tag = "NOME", TextString = "?", Height = 0.1 };
            block.AppendEntity(tag);
            tr.AddNewlyCreatedDBObject(tag, true);
            tr.Commit();
        }

        Run(new InsertBlocksTool(), """{"inserts":[{"block":"PORTA","position":[0,0],"attributes":{"NOME":"Sala"}},{"block":"PORTA","position":[5,0],"attributes":{"NOME":"Quarto"}}]}""");
        Run(new AddDimensionsTool(), """{"dimensions":[{"kind":"aligned","p1":[0,0],"p2":[5,0],"dim_line":[0,1]}]}""");

        // PORT* matches both inserts by name, but text_contains "sala" in lowercase keeps only the
        // one whose NOME is "Sala", which shows the text match ignores case.
        var found = JsonDocument.Parse(JsonSerializer.Serialize(Run(new QueryEntitiesTool(), """{"block_name":"PORT*","text_contains":"sala"}"""))).RootElement;
        Assert.Equal(1, found.GetProperty("matched").GetInt32());
        Assert.Equal("Sala", found.GetProperty("entities")[0].GetProperty("attributes").GetProperty("NOME").GetString());
        // The aligned dimension between (0,0) and (5,0) measures 5.
        Assert.Equal(5, Assert.Single(ModelEntities().OfType<AlignedDimension>()).Measurement, 6);
    }

    [Fact]
    public void ExecuteCommand_with_an_unknown_id_fails_with_its_message()
    {
        // An unknown command id surfaces as an ArgumentException whose message names the id.
        var error = Assert.Throws<ArgumentException>(() => new acad::BradaRa.CoreApplication().ExecuteCommand("inexistente"));
        Assert.Equal("Comando desconhecido: inexistente", error.Message);
    }

    [Fact]
    public void The_render_prompt_names_the_drawing_in_the_AutoCAD_core_and_the_model_in_the_Revit_core()
    {
        // RenderPrompt.ForView is called with the same arguments in both cores, so only the
        // host-specific wording differs between the two prompts.
        static string Prompt(Assembly core) => (string)core.GetType("BradaRa.Tools.RenderPrompt")!.GetMethod("ForView")!
            .Invoke(null, ["casa", "strict", "3D view", false, false])!;

        var cad = Prompt(typeof(ExecuteAutoCadCodeTool).Assembly);
        Assert.Contains("exported from an AutoCAD drawing.", cad);
        Assert.DoesNotContain("Revit", cad);
        Assert.Contains("exported from an Autodesk Revit BIM model.", Prompt(typeof(revit::BradaRa.Tools.RevitToolHost).Assembly));
    }

    /// <summary>
    /// The script compiler's reference set as it builds it, less the WPF directory that its
    /// typeof(Window) finds only where WPF runs: the runtime's assemblies and the host's.
    /// </summary>
    private static void ScriptReferencesWithoutWpf()
    {
        // Must run before the code tool compiles: it overwrites the private static _references
        // field, so every later compile in the process uses this list.
        var compiler = typeof(ExecuteAutoCadCodeTool).Assembly.GetType("BradaRa.Tools.ScriptCompiler")!;
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        var host = (IEnumerable<string>)compiler.GetMethod("HostAssemblies", Hidden)!.Invoke(null, null)!;
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
        // The runtime directory is the one holding the core library. Only trusted platform
        // assemblies from that directory are kept, then the host's assemblies are added and
        // duplicates removed.
        var files = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(f => Path.GetDirectoryName(f) == runtime).Concat(host).Distinct();
        compiler.GetField("_references", Hidden)!.SetValue(null, files.Select(f => (MetadataReference)MetadataReference.CreateFromFile(f)).ToList());
    }

    [Fact]
    public void The_code_tool_runs_a_script_on_the_drawing_and_returns_compile_errors_with_their_line()
    {
        ScriptReferencesWithoutWpf();
        // The script builds a 3-4-5 line, so its length prints as 5, and returning the ObjectId
        // puts the line's handle into the result.
        string result = JsonSerializer.Serialize(Run(new ExecuteAutoCadCodeTool(), """
            {"description":"linha","code":"var line = new Line(new Point3d(0, 0, 0), new Point3d(3, 4, 0));\nMs(tr).AppendEntity(line);\ntr.AddNewlyCreatedDBObject(line, true);\noutput.AppendLine(\"comprimento \" + line.Length);\nreturn line.ObjectId;"}
            """));
        var line = Assert.Single(ModelEntities().OfType<Line>());
        Assert.Contains("comprimento 5", result);
        Assert.Contains(line.Handle.ToString(), result);

        var error = Assert.Throws<ToolException>(() => Run(new ExecuteAutoCadCodeTool(), """{"description":"erro","code":"int x = 1;\nx.Desenhar();"}"""));
        Assert.Contains("linha 2: CS1061", error.Message);
        Assert.Single(ModelEntities());
    }
}
