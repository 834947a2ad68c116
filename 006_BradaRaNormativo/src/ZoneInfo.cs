/*
 * Describes a zone by its abbreviation, name, group and Quadro 3 flag, with a display label.
 */
namespace BradaRa.Normativo;

public sealed record ZoneInfo(string Sigla, string Name, string Group, bool InQuadro3)
{
    public string Label => Sigla + " — " + Name;
}
