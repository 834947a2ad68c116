using System.Reflection;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BradaRa.Tools;

/// <summary>Script já compilado: guarda o método de entrada e o contexto de carga descartável que contém o assembly.</summary>
internal sealed class CompiledScript
{
    public CompiledScript(AssemblyLoadContext context, MethodInfo run)
    {
        Context = context;
        Run = run;
    }

    public AssemblyLoadContext Context { get; }
    public MethodInfo Run { get; }
}
