namespace BradaRa.Tools;

/// <summary>O que o script do Revit recebe: cabeçalho, assinatura e o assembly da API.</summary>
internal static partial class ScriptCompiler
{
    private const string Variables = "app, uidoc, doc, output";

    private const string Header = """
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using System.Text;
        using Autodesk.Revit.DB;
        using Autodesk.Revit.DB.Architecture;
        using Autodesk.Revit.DB.Structure;
        using Autodesk.Revit.UI;

        """;

    private const string ClassStart = """
        public static class ClaudeScript
        {
            public static ElementId Id(long id) => new ElementId(id);
            public static double Ft(double meters) => meters / 0.3048;
            public static double M(double feet) => feet * 0.3048;
            public static double Rad(double degrees) => degrees * Math.PI / 180.0;

            public static object Run(UIApplication app, UIDocument uidoc, Document doc, StringBuilder output)
            {
        #line 1

        """;

    private static IEnumerable<string> HostAssemblies() =>
    [
        typeof(Autodesk.Revit.DB.Document).Assembly.Location,
        typeof(Autodesk.Revit.UI.UIApplication).Assembly.Location,
    ];
}
