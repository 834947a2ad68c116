using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Compila e executa o código C# do assistente na API do Revit, numa transação (erro = nada
/// gravado). Sempre pede aprovação.
/// </summary>
public sealed class ExecuteRevitCodeTool : RevitTool
{
    public override string Name => "execute_revit_code";
    public override string DisplayName => "Executar código C#";
    public override ToolRisk Risk => ToolRisk.RunsCode;
    public override bool AlwaysConfirm => true;

    public override string Description =>
        "Compila e executa código C# no Revit, com acesso à API completa (Autodesk.Revit.*). " +
        "Use só para o que as outras ferramentas não cobrem. " +
        "O código é o CORPO de um método `object Run(UIApplication app, UIDocument uidoc, Document doc, StringBuilder output)`, executado dentro de uma transação " +
        "(erro = nada gravado; não abra outra transação). Já importados: System, System.Linq, System.Collections.Generic, System.Text, " +
        "Autodesk.Revit.DB, DB.Architecture, DB.Structure e UI. Auxiliares: Id(long) -> ElementId, Ft(metros) -> pés, M(pés) -> metros, Rad(graus). " +
        "Coordenadas internas em pés. Use output.AppendLine(...) para relatar e `return` para devolver um valor (ElementId vira o número). " +
        "Erros de compilação e exceções voltam com o número da linha.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("description", S.Str("Resumo curto, em português, do que o código faz (mostrado ao usuário).")),
        S.Req("code", S.Str("Corpo do método em C#.")));

    public override ApprovalText DescribeForApproval(ToolContext context, ToolArgs args) => new(
        "Executar código C# no Revit",
        (args.OptString("description") ?? "Código sem descrição") + "\nRoda numa única transação: se der erro, nada é alterado.",
        args.OptString("code") ?? string.Empty);

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var script = ScriptCompiler.Compile(args.String("code"));
        var output = new StringBuilder();
        try
        {
            object? result = ctx.Transaction("Código do assistente", () =>
            {
                try { return script.Run.Invoke(null, [ctx.UiApp, ctx.UiDoc, ctx.Doc, output]); }
                catch (TargetInvocationException te) when (te.InnerException is not null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(te.InnerException).Throw();
                    throw;
                }
            });
            return new { output = output.ToString(), result = result is ElementId id ? (object)id.Value : result?.ToString() };
        }
        catch (ToolException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new ToolException($"Exceção durante a execução ({e.GetType().FullName}): {e.Message}" +
                ScriptCompiler.ScriptFrames(e) +
                (output.Length > 0 ? "\nSaída até o erro:\n" + output : string.Empty) +
                "\nA transação foi desfeita; nada foi alterado.");
        }
        finally
        {
            script.Context.Unload();
        }
    }
}
