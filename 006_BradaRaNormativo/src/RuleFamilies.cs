/*
 * Catalog of the rule families, giving each one's string id, title, description, element roles and
 * context inputs. NormativeDiagnostics resolves requested ids through Find. It uses each entry's
 * Roles to route role-tagged extraction gaps to the families they block.
 */
using System.Collections.Generic;
using System.Linq;

namespace BradaRa.Normativo;

public static class RuleFamilies
{
    /// <summary>
    /// These lowercase hyphenated ids are the family names callers pass in, and lookups compare
    /// them exactly, so "Gabarito" would not match.
    /// </summary>
    public const string TaxaOcupacao = "taxa-ocupacao";
    public const string CoeficienteAproveitamento = "coeficiente-aproveitamento";
    public const string Permeabilidade = "taxa-permeabilidade";
    public const string Recuos = "recuos";
    public const string Gabarito = "gabarito";
    public const string ConsistenciaAreas = "consistencia-areas";

    /// <summary>
    /// Roles lists the element roles whose gaps are routed to the family. ContextInputs names the
    /// context values listed for it.
    /// </summary>
    public sealed record Info(
        string Id,
        string Title,
        string Description,
        IReadOnlyList<ElementRole> Roles,
        IReadOnlyList<string> ContextInputs);

    /// <summary>
    /// Find scans entries in array order. ConsistenciaAreas lists only the default ElementRole and
    /// no context inputs, so gaps tagged with that default role reach it.
    /// </summary>
    public static readonly IReadOnlyList<Info> All = new[]
    {
        new Info(TaxaOcupacao, "Taxa de ocupação",
            "Projeção classificada da edificação dentro do terreno, dividida pela área do terreno.",
            new[] { ElementRole.Terreno, ElementRole.Projecao }, new[] { "zona", "uso", "intervencao" }),
        new Info(CoeficienteAproveitamento, "Coeficiente de aproveitamento",
            "Soma das áreas classificadas como computáveis, dividida pela área do terreno. Área bruta ou soma de pisos não substituem a classificação.",
            new[] { ElementRole.Terreno, ElementRole.AreaComputavel }, new[] { "zona", "uso", "intervencao" }),
        new Info(Permeabilidade, "Taxa de permeabilidade",
            "Superfícies classificadas como permeáveis dentro do terreno, divididas pela área do terreno. Material visual não prova enquadramento.",
            new[] { ElementRole.Terreno, ElementRole.Permeavel }, new[] { "zona", "uso", "intervencao" }),
        new Info(Recuos, "Recuos",
            "Menor distância entre a projeção classificada e cada divisa classificada (frente, laterais, fundos).",
            new[] { ElementRole.Projecao, ElementRole.DivisaFrente }, new[] { "zona", "uso", "intervencao" }),
        new Info(Gabarito, "Altura / gabarito",
            "Cota do ponto mais alto considerado menos a cota de referência informada pelo profissional.",
            new[] { ElementRole.PontoMaisAlto }, new[] { "zona", "cotaReferencia" }),
        new Info(ConsistenciaAreas, "Consistência de áreas declaradas",
            "Áreas declaradas (quadro, parâmetros, atributos, matrícula) comparadas com as medidas na geometria.",
            new ElementRole[] { default }, new string[] { }),
    };

    /// <summary>
    /// This is a linear ordinal match on Id that returns null for an unknown id, and Run skips such
    /// ids.
    /// </summary>
    public static Info? Find(string family) => All.FirstOrDefault(f => f.Id == family);
}
