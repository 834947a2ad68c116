using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BradaRa.UI;

/// <summary>
/// O markdown das respostas num FlowDocument: títulos (#), listas (- , * , 1.), blocos de código
/// (```), negrito (**), itálico (*) e código em linha (`). O resto fica como texto.
/// </summary>
internal static partial class Markdown
{
    [GeneratedRegex(@"(\*\*[^*]+\*\*|`[^`]+`|\*[^*\s][^*]*\*)")]
    private static partial Regex InlinePattern();

    [GeneratedRegex(@"^\s*([-*]|\d+[.)])\s+")]
    private static partial Regex ListPattern();

    public static FlowDocument ToDocument(string text, Palette p, double fontSize)
    {
        var doc = new FlowDocument { FontSize = fontSize, Foreground = p.Text, PagePadding = new Thickness(0) };
        List? list = null;
        Paragraph? code = null;
        foreach (var raw in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.TrimStart().StartsWith("```"))
            {
                if (code is null)
                {
                    code = new Paragraph { FontFamily = new FontFamily("Consolas"), Background = p.CodeBackground, Padding = new Thickness(6) };
                    doc.Blocks.Add(code);
                    list = null;
                }
                else code = null;
                continue;
            }
            if (code is not null)
            {
                if (code.Inlines.Count > 0) code.Inlines.Add(new LineBreak());
                code.Inlines.Add(new Run(raw));
                continue;
            }
            if (raw.Trim().Length == 0) { list = null; continue; }

            var item = ListPattern().Match(raw);
            if (item.Success)
            {
                list ??= AddList(doc, char.IsDigit(item.Groups[1].Value[0]));
                list.ListItems.Add(new ListItem(Inline(raw[item.Length..], new Paragraph { Margin = new Thickness(0) })));
                continue;
            }
            list = null;
            int level = raw.TakeWhile(c => c == '#').Count();
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
            if (level > 0 && level < raw.Length && raw[level] == ' ')
            {
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.FontSize = fontSize + Math.Max(0, 4 - level) * 2;
                doc.Blocks.Add(Inline(raw[(level + 1)..], paragraph));
            }
            else doc.Blocks.Add(Inline(raw, paragraph));
        }
        return doc;
    }

    private static List AddList(FlowDocument doc, bool numbered)
    {
        var list = new List { MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 6) };
        doc.Blocks.Add(list);
        return list;
    }

    private static Paragraph Inline(string text, Paragraph paragraph)
    {
        foreach (var part in InlinePattern().Split(text))
        {
            if (part.Length == 0) continue;
            if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                paragraph.Inlines.Add(new Bold(new Run(part[2..^2])));
            else if (part.StartsWith('`') && part.EndsWith('`') && part.Length > 2)
                paragraph.Inlines.Add(new Run(part[1..^1]) { FontFamily = new FontFamily("Consolas") });
            else if (part.StartsWith('*') && part.EndsWith('*') && part.Length > 2)
                paragraph.Inlines.Add(new Italic(new Run(part[1..^1])));
            else
                paragraph.Inlines.Add(new Run(part));
        }
        return paragraph;
    }
}
