using System.Collections.Generic;

namespace BradaRa.Tools
{
    /// <summary>Atalhos de schema (ponto, pontos, handles, cor, camada e espaço).</summary>
    public static class CadSchema
    {
        public static Dictionary<string, object> Point(string description)
            => S.Arr(new Dictionary<string, object> { ["type"] = "number" },
                     description + " Formato [x, y] ou [x, y, z], nas unidades do desenho.",
                     min: 2, maxItems: 3);

        public static Dictionary<string, object> Points(string description, int minItems = 2)
            => S.Arr(Point("Ponto."), description, min: minItems);

        public static Dictionary<string, object> Handles(string description)
            => S.Arr(new Dictionary<string, object> { ["type"] = "string" },
                     description + " Handles em hexadecimal, como devolvidos pelas consultas (ex.: \"2F1A\").");

        public static Dictionary<string, object> Color(string description)
            => S.Any(description + " Índice de cor do AutoCAD (1 = vermelho, 2 = amarelo, 3 = verde, 4 = ciano, "
                     + "5 = azul, 6 = magenta, 7 = branco/preto, 8 e 9 = cinzas, até 255), \"bylayer\", \"byblock\" "
                     + "ou RGB como \"255,128,0\" ou \"#FF8000\".");

        /// <summary>Camada: por nome, opcional (se informada e não existe, é criada com propriedades padrão).</summary>
        public static (string name, Dictionary<string, object> schema, bool required) Layer
            => S.Opt("layer", S.Str("Camada. Se não existir, é criada (cor 7, linha contínua). Padrão: a camada atual."));

        /// <summary>Espaço onde desenhar: ModelSpace por padrão; pode ser o espaço atual (inclusive de um Layout).</summary>
        public static (string name, Dictionary<string, object> schema, bool required) Space
            => S.Opt("space", S.Str("Onde desenhar: \"model\" (padrão) ou \"current\" (o espaço atual, ex.: o layout aberto).", "model", "current"));
    }
}
