namespace BradaRa.UI;

/// <summary>Estilos da aba Render: o rótulo do botão, o que vai no pedido e a fidelidade sugerida.</summary>
internal sealed record RenderStyle(string Label, string Description, string Fidelity)
{
    public static readonly RenderStyle[] All =
    [
        new("Fotorrealista", "foto de arquitetura realista, luz natural de dia", "strict"),
        new("Entardecer", "luz quente do fim de tarde, sombras longas", "strict"),
        new("Noturno", "noite com iluminação artificial acesa", "balanced"),
        new("Interiores", "interior aconchegante, materiais e mobiliário realistas", "balanced"),
        new("Maquete branca", "maquete física branca, sem texturas, luz suave", "strict"),
        new("Croqui aquarelado", "desenho à mão com aquarela, traço solto", "creative"),
    ];
}
