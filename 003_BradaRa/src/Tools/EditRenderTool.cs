using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BradaRa.Agent.Account;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Ajuste iterativo de um render já feito: céu, horário, vegetação, materiais, cores.
/// Trabalha sobre o arquivo (não precisa do AutoCAD aberto no projeto) e salva ao lado.
/// </summary>
public sealed class EditRenderTool : AsyncCadTool
{
    public override string Name => "edit_render";
    public override string DisplayName => "Ajustar render com IA";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    // Edita um arquivo, não o desenho: não há projeto obrigatório.
    public override bool RequiresDocument => false;

    public override string Description =>
        "Ajusta uma imagem já renderizada com IA, mudando só o que for pedido: céu, horário e luz, vegetação, pessoas, carros, mobiliário, um material específico... O resto da imagem é mantido. " +
        "Use o caminho de um arquivo devolvido por render_view ou edit_render (ou uma imagem indicada pelo usuário). O novo arquivo fica na mesma pasta. " +
        "Cada imagem gerada é cobrada em créditos (R$) e entra no teto do pedido. " +
        "Um ajuste idêntico a um já feito reaproveita o arquivo sem nova cobrança.";

    public override Dictionary<string, object> Schema => RenderSupport.EditSchema;

    public override Task<object> ExecuteAsync(AsyncCadContext context, ToolArgs args, CancellationToken cancellationToken) =>
        RenderSupport.EditAsync(context.Settings, args, cancellationToken);
}
