/*
 * Lets the model run arbitrary C#. ScriptCompiler turns the supplied method body into a loaded
 * entry method, which is invoked with the active document, its database, its editor, an optional
 * transaction and a shared output buffer. The call returns the buffered text and a simplified form
 * of the returned value. With transaction on, the invocation happens inside ctx.Write. Runtime
 * failures become a ToolException carrying script frames and any output produced so far, and the
 * generated load context is unloaded whether the run succeeds or fails.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

/// <summary>
/// A rede de segurança genérica: compila e executa código C# arbitrário contra a API .NET completa do AutoCAD,
/// numa única transação. Serve para tudo que as ferramentas específicas não cobrem (sólidos, alinhamentos,
/// tabelas, layouts, viewports, hatches com furos...). É a ferramenta mais poderosa e também a mais arriscada, por isso
/// sempre pede confirmação do usuário.
/// </summary>
public sealed class ExecuteAutoCadCodeTool : CadTool
{
    public override string Name => "execute_autocad_code";
    public override string DisplayName => "Executar código C#";
    public override ToolRisk Risk => ToolRisk.RunsCode;
    /// <summary>
    /// Together with the RunsCode risk, this makes CadToolHost ask for approval under every
    /// approval mode and keeps the tool out of bulk approval.
    /// </summary>
    public override bool AlwaysConfirm => true;

    /// <summary>
    /// The parameter order stated here must match the arguments RunScript passes: document,
    /// database, editor, transaction, output.
    /// </summary>
    public override string Description =>
        "Compila e executa código C# no AutoCAD, com acesso à API .NET completa (Autodesk.AutoCAD.*). " +
        "Use para tudo que as outras ferramentas não cobrem: definir blocos, tabelas, " +
        "chamadas (MLEADER), offsets, trims, regiões e áreas com TraceBoundary, sólidos 3D, layouts e viewports, " +
        "propriedades em massa, exportações etc.\n" +
        "O código é o CORPO de um método `object Run(Document doc, Database db, Editor ed, Transaction tr, StringBuilder output)`. " +
        "O desenho já está travado; com transaction=true (padrão) `tr` é uma transação aberta, confirmada no fim (erro = nada gravado); " +
        "com transaction=false, `tr` é null e o código gerencia as próprias transações. " +
        "Já importados: System, System.Linq, System.Collections.Generic, System.Text, " +
        "Autodesk.AutoCAD.ApplicationServices, DatabaseServices, EditorInput, Geometry e Colors (outros: nome completo ou `using X;` no início). " +
        "Auxiliares: Id(\"2F1A\") -> ObjectId do handle, Rad(graus), Deg(radianos), Ms(tr) -> Model space aberto para escrita. " +
        "Coordenadas nas unidades do desenho. Novos objetos: AppendEntity + tr.AddNewlyCreatedDBObject. " +
        "Use output.AppendLine(...) para relatar e `return` para devolver valores (ObjectId vira handle). " +
        "Não abra diálogos nem use ed.Command/GetPoint (o código roda fora de um comando). " +
        "Erros de compilação e exceções voltam com o número da linha.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("description", S.Str("Resumo curto, em português, do que o código faz (mostrado ao usuário).")),
        S.Req("code", S.Str("Corpo do método em C#.")),
        S.Opt("transaction", S.Bool("Executa dentro de uma transação (padrão true).")));

    /// <summary>
    /// The approval shows the model's own summary and the full code text, so the user can check one
    /// against the other.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext context, ToolArgs args) => new(
        "Executar código C# no AutoCAD",
        (args.OptString("description") ?? "Código sem descrição") + "\n" +
        (args.Bool("transaction", true) ? "Roda numa única transação: se der erro, nada é alterado." : "Roda sem transação própria (somente leitura, ou o código gerencia as próprias transações)."),
        args.OptString("code") ?? string.Empty);

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        var code = args.String("code");
        var transaction = args.Bool("transaction", true);
        object? result = null;
        var output = new StringBuilder();

        // Compilation happens before the try block, so a compile failure escapes without reaching
        // the unload in finally.
        var script = ScriptCompiler.Compile(code);
        try
        {
            // Simplify runs inside the write delegate, before ctx.Write finishes, so any work it
            // does on the returned value happens while the transaction is still open.
            if (transaction)
                ctx.Write(tr => { RunScript(tr); result = ScriptResult.Simplify(result); return true; });
            else
            {
                RunScript(null);
                result = ScriptResult.Simplify(result);
            }

            return new { output = output.ToString(), result };
        }
        catch (ToolException)
        {
            // ToolExceptions are passed through unchanged, without being wrapped again.
            throw;
        }
        catch (Exception e)
        {
            // Only AutoCAD runtime exceptions get their ErrorStatus added, for example "
            // [eInvalidInput]".
            var apiStatus = e is Autodesk.AutoCAD.Runtime.Exception ax ? $" [{ax.ErrorStatus}]" : string.Empty;
            throw new ToolException(
                $"Exceção durante a execução ({e.GetType().FullName}{apiStatus}): {e.Message}" +
                ScriptCompiler.ScriptFrames(e) +
                (output.Length > 0 ? "\nSaída até o erro:\n" + output : string.Empty) +
                (transaction ? "\nA transação foi desfeita; nada foi alterado." : string.Empty));
        }
        finally
        {
            // Sem isto, cada execução manteria carregados o contexto e o assembly gerado.
            script.Context.Unload();
        }

        // A local function that stores the script's return value in the captured result variable.
        void RunScript(Transaction? tr)
        {
            try
            {
                // The target is null because the entry method is static. When transaction is off,
                // tr is null, and the ! only silences the compiler.
                result = script.Run.Invoke(null, [ctx.Doc!, ctx.Doc!.Database, ctx.Doc.Editor, tr!, output]);
            }
            catch (TargetInvocationException te) when (te.InnerException is not null)
            {
                // Rethrowing the inner exception keeps its original stack trace, so the outer
                // catch sees the script's own exception type and ScriptFrames can read its frames.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(te.InnerException).Throw();
            }
        }
    }
}
