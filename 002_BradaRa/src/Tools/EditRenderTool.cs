namespace BradaRa.Tools;

/// <summary>Ajusta com IA uma imagem já renderizada; edita um arquivo, não o modelo.</summary>
public sealed class EditRenderTool : AsyncRevitTool
{
    public override string Name => "edit_render";
    public override string DisplayName => "Ajustar render com IA";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override bool RequiresDocument => false;

    public override string Description =>
        "Ajusta uma imagem já renderizada com IA, mudando só o que for pedido: céu, horário e luz, vegetação, pessoas, carros, mobiliário, um material específico... O resto da imagem é mantido. " +
        "Use o caminho de um arquivo devolvido por render_view ou edit_render (ou uma imagem indicada pelo usuário). O novo arquivo fica na mesma pasta. " +
        "Cada imagem gerada é cobrada em créditos (R$) e entra no teto do pedido. " +
        "Um ajuste idêntico a um já feito reaproveita o arquivo sem nova cobrança.";

    public override Dictionary<string, object> Schema => RenderSupport.EditSchema;

    public override Task<object> ExecuteAsync(AsyncToolContext context, ToolArgs args, CancellationToken cancellationToken) =>
        RenderSupport.EditAsync(context.Settings, args, cancellationToken);
}
