/*
 * Holds one calculation's outcome: an optional value and its unit, measurements, step texts,
 * problems, warnings and element IDs, plus named linear stretches and relative point items. The
 * collections are get-only, so callers fill them in place.
 */
using Clipper2Lib;
using BradaRa.Normativo.Domain;

namespace BradaRa.Normativo.Motor;

internal sealed class CalcResult
{
    public double? Value { get; set; }
    /// <summary>
    /// Stays "razao" unless a calculation sets another unit.
    /// </summary>
    public string Unit { get; set; } = "razao";
    public List<Measurement> Measurements { get; } = [];
    public List<string> Steps { get; } = [];
    public List<string> Problems { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> ElementIds { get; } = [];

    /// <summary>Trechos lineares: referência, comprimento e elementos.</summary>
    public List<(string Name, double Length, List<string> Elements)> Sides { get; } = [];

    /// <summary>Itens pontuais: referência, diferença relativa e elementos.</summary>
    public List<(string Label, double Relative, List<string> Elements)> Items { get; } = [];
}
