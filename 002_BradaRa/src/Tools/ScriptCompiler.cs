/*
 * Turns a model-supplied C# method body into a loadable assembly. Lines that are whole using
 * directives are lifted out and placed after Header, and the remaining lines become the body
 * between ClassStart and ClassEnd. Roslyn compiles the result against a reference set built on
 * first use and cached. A failed compile throws a ToolException listing up to 20 errors with
 * script line numbers; a successful one yields a CompiledScript holding a collectible load context
 * and the Run method. ScriptFrames later picks script frames out of exception stack traces, which
 * the portable PDB emitted here makes possible.
 */
namespace BradaRa.Tools;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

/// <summary>
/// Compilation of the code the model runs via execute_script with the Roslyn compiler.
/// </summary>
internal static partial class ScriptCompiler
{
    /// <summary>
    /// Matches a line that is only a using directive, optionally static or an alias, e.g. "using
    /// System.Linq;" or "using Geo = Autodesk.AutoCAD.Geometry;"; "using var s = File.OpenRead(p);"
    /// and "using (...)" do not match, so using statements stay in the body.
    /// </summary>
    private static readonly Regex UsingDirective = new(
        @"^\s*using\s+(static\s+)?[A-Za-z_][\w.]*(\s*=\s*[\w.<>, ]+)?\s*;\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Closes the wrapper: #line default ends any line remapping so these lines are not reported as
    /// script lines, and return null gives Run a result when the body finishes without returning.
    /// </summary>
    private const string ClassEnd = """

        #line default
                return null;
            }
        }

        """;

    private static List<MetadataReference> _references;
    /// <summary>
    /// Incremented atomically on each compilation so every assembly and load context gets a
    /// distinct name, e.g. ClaudeScript_1 then ClaudeScript_2.
    /// </summary>
    private static int _counter;

    public static CompiledScript Compile(string userCode)
    {
        var usings = new StringBuilder();
        var body = new StringBuilder();
        // Normalizing CRLF to LF before splitting keeps stray carriage returns out of the body
        // lines.
        foreach (string line in userCode.Replace("\r\n", "\n").Split('\n'))
        {
            if (UsingDirective.IsMatch(line))
            {
                usings.AppendLine(line.Trim());
                // An empty line replaces each lifted directive so every body line keeps its
                // position and compiler errors point at the line the model wrote.
                body.AppendLine();
            }
            else
            {
                body.AppendLine(line);
            }
        }
        // Directives must come before the class declaration, so they go between Header and
        // ClassStart.
        string tree = Header + usings + ClassStart + body + ClassEnd;

        var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, documentationMode: DocumentationMode.Parse);
        // This file name, together with the ClaudeScript type name, is what ScriptFrames looks for
        // in stack traces.
        SyntaxTree syntax = CSharpSyntaxTree.ParseText(tree, parseOptions, "ClaudeScript.cs", Encoding.UTF8);

        string assemblyName = "ClaudeScript_" + System.Threading.Interlocked.Increment(ref _counter);
        var compilation = CSharpCompilation.Create(
            assemblyName,
            [syntax],
            references: References,
            options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using var assemblyStream = new MemoryStream();
        using var symbolsStream = new MemoryStream();
        // The portable PDB is emitted alongside the assembly so runtime stack traces can carry
        // file and line information for script frames.
        EmitResult emit = compilation.Emit(
            assemblyStream,
            symbolsStream,
            options: new Microsoft.CodeAnalysis.Emit.EmitOptions(debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb));

        if (!emit.Success)
        {
            // Only errors are reported, capped at 20; warnings never fail the build.
            List<string> errors = emit.Diagnostics
                .Where(d => d.Severity == DiagnosticSeverity.Error)
                .Take(20)
                .Select(d =>
                {
                    FileLinePositionSpan span = d.Location.GetMappedLineSpan();
                    // Mapped line spans are zero-based, hence the +1; diagnostics with no source
                    // location, such as reference problems, get no line prefix.
                    string place = span.HasMappedPath || d.Location.IsInSource
                        ? $"linha {span.StartLinePosition.Line + 1}: "
                        : string.Empty;
                    return place + d.Id + " " + d.GetMessage();
                })
                .ToList();
            throw new ToolException(
                "Erros de compilação:\n" + string.Join("\n", errors) +
                "\nLembrete: o código é o corpo de um método (sem declarar classes); " +
                "variáveis: " + Variables + ".");
        }

        // Emit leaves both streams positioned at their end, so they are rewound before loading;
        // otherwise the loader would start reading at the end.
        assemblyStream.Position = 0;
        symbolsStream.Position = 0;
        // Collectible load context, so the script assembly can be unloaded.
        var context = new AssemblyLoadContext(assemblyName, isCollectible: true);
        Assembly assembly = context.LoadFromStream(assemblyStream, symbolsStream);
        // The wrapper class ClaudeScript and its Run method are found by name, so these names must
        // match the assembled source.
        MethodInfo method = assembly.GetType("ClaudeScript").GetMethod("Run");
        return new CompiledScript(context, method);
    }

    /// <summary>Frames from the script code (the "#line" map) within an exception; empty otherwise.</summary>
    public static string ScriptFrames(Exception ex)
    {
        string stack = ex.StackTrace;
        if (string.IsNullOrEmpty(stack))
        {
            return string.Empty;
        }
        // Keeps up to five trimmed stack lines that mention ClaudeScript (the wrapper type or file
        // name) and joins them with " | " after a newline prefix.
        List<string> lines = stack.Split('\n')
            .Where(l => l.Contains("ClaudeScript"))
            .Select(l => l.Trim())
            .Take(5)
            .ToList();
        return lines.Count == 0 ? string.Empty : "\nNo script: " + string.Join(" | ", lines);
    }

    /// <summary>
    /// Built on first use and reused by every later compilation.
    /// </summary>
    private static List<MetadataReference> References => _references ??= BuildReferences();

    private static List<MetadataReference> BuildReferences()
    {
        // The set is case-insensitive, so an assembly found by both discovery routes, or whose
        // paths differ only in letter case, is referenced once.
        var files = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Runtime directories: base framework + WPF.
        var compilerDirectories = new[]
            {
                Path.GetDirectoryName(typeof(object).Assembly.Location),
                Path.GetDirectoryName(typeof(System.Windows.Window).Assembly.Location),
            }
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(d => d.TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The runtime lists its platform assemblies as a single string separated by
        // Path.PathSeparator. Directories on both sides of the comparison are trimmed of a
        // trailing separator, so the match does not depend on one being present.
        string trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
        if (trusted is not null)
        {
            // Reference set = the trusted assemblies the runtime loads from those directories.
            foreach (string path in trusted.Split(Path.PathSeparator))
            {
                string dir = Path.GetDirectoryName(path)?.TrimEnd(Path.DirectorySeparatorChar);
                if (dir is not null && compilerDirectories.Contains(dir, System.StringComparer.OrdinalIgnoreCase))
                {
                    files.Add(path);
                }
            }
        }
        // Fewer than 20 matches is the threshold for scanning the directories directly; the set
        // drops files that were already added.
        if (files.Count < 20)
        {
            // Missing or short list: managed files from those directories.
            foreach (string dir in compilerDirectories)
            {
                foreach (string file in Directory.EnumerateFiles(dir, "*.dll"))
                {
                    // Native DLLs in the same folders are skipped because Roslyn can only
                    // reference files that carry metadata.
                    if (IsManaged(file))
                    {
                        files.Add(file);
                    }
                }
            }
        }
        // Whatever HostAssemblies returns is added regardless of directory, and paths that no
        // longer exist are dropped before references are created.
        files.UnionWith(HostAssemblies());
        return files.Where(File.Exists).Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
    }

    private static bool IsManaged(string file)
    {
        // Any failure opening or reading the file, such as a file that is not a PE image, makes it
        // count as not managed.
        try
        {
            using FileStream stream = File.OpenRead(file);
            using var reader = new PEReader(stream);
            return reader.HasMetadata;
        }
        catch
        {
            return false;
        }
    }
}
