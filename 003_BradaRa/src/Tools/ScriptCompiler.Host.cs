/*
 * Supplies the AutoCAD-specific text and references for compiling user scripts. Header provides
 * the using directives. ClassStart opens a ClaudeScript class whose helpers share the static _db,
 * and it opens a Run method whose parameters match Variables. Run assigns _db first, so Id and Ms
 * work once the script body starts.
 */
namespace BradaRa.Tools;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;

/// <summary>O que o script do AutoCAD recebe: cabeçalho, assinatura e assemblies da API.</summary>
internal static partial class ScriptCompiler
{
    /// <summary>
    /// Must list the same names, in the same order, as Run's parameters in ClassStart.
    /// </summary>
    private const string Variables = "doc, db, ed, tr, output";

    private const string Header = """
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using System.Text;
        using Autodesk.AutoCAD.ApplicationServices;
        using Autodesk.AutoCAD.Colors;
        using Autodesk.AutoCAD.DatabaseServices;
        using Autodesk.AutoCAD.EditorInput;
        using Autodesk.AutoCAD.Geometry;
        using Application = Autodesk.AutoCAD.ApplicationServices.Application;

        """;

    private const string ClassStart = """
        public static class ClaudeScript
        {
            private static Database _db;
            public static ObjectId Id(string handle) => _db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            public static double Rad(double degrees) => degrees * Math.PI / 180.0;
            public static double Deg(double radians) => radians * 180.0 / Math.PI;
            public static BlockTableRecord Ms(Transaction tr) => (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForWrite);

            public static object Run(Document doc, Database db, Editor ed, Transaction tr, StringBuilder output)
            {
                _db = db;
        #line 1

        """;

    /// <summary>
    /// Paths of the assemblies that define Database, Document and Application, so compiled scripts
    /// can reference the AutoCAD API.
    /// </summary>
    private static IEnumerable<string> HostAssemblies() =>
    [
        typeof(Autodesk.AutoCAD.DatabaseServices.Database).Assembly.Location,
        typeof(Autodesk.AutoCAD.ApplicationServices.Document).Assembly.Location,
        typeof(Application).Assembly.Location,
    ];
}
