namespace BradaRa.UI
{
    /// <summary>
    /// As grandes secções do painel.
    /// </summary>
    public enum PaneTab { Assistant, Render, Model, Tools, History }
}
