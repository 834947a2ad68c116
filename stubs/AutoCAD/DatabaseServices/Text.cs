// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Text: single-line text (and the attribute definitions and references built on it) and multiline
// text. Without fonts, a character is taken as 0.6 of the text height wide for extents.
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public class DBText : Entity
{
    internal const double CharWidth = 0.6;

    private string _text = string.Empty;
    private Point3d _position;
    private Point3d _alignment;
    private double _height;
    private double _rotation;
    private ObjectId _styleId;
    private AttachmentPoint _justify = AttachmentPoint.BaseLeft;

    public string TextString
    {
        get => _text;
        set
        {
            Modifying();
            _text = value ?? string.Empty;
        }
    }

    /// <summary>Left end of the baseline.</summary>
    public Point3d Position
    {
        get => _position;
        set
        {
            Modifying();
            _position = value;
        }
    }

    /// <summary>The justification point of justified text (<see cref="AdjustAlignment"/> derives the position from it).</summary>
    public Point3d AlignmentPoint
    {
        get => _alignment;
        set
        {
            Modifying();
            _alignment = value;
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            if (value <= 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The height must be positive.");
            }

            Modifying();
            _height = value;
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            Modifying();
            _rotation = value;
        }
    }

    public ObjectId TextStyleId
    {
        get => _styleId;
        set
        {
            Modifying();
            _styleId = value;
        }
    }

    public string TextStyleName => (_styleId.Resolve() as TextStyleTableRecord)?.Name ?? string.Empty;

    public AttachmentPoint Justify
    {
        get => _justify;
        set
        {
            Modifying();
            _justify = value;
        }
    }

    /// <summary>Places the baseline so the text sits at its justification point.</summary>
    public void AdjustAlignment(Database alignmentDb)
    {
        Modifying();
        if (_justify == AttachmentPoint.BaseLeft)
        {
            _alignment = _position;
            return;
        }

        // The alignmentDb argument is ignored here. The width comes from the
        // 0.6-of-height-per-character estimate, so with height 2 and "ABC" it is 3 * 0.6 * 2 =
        // 3.6. AutoCAD measures the text with the style's font from that database.
        var (dx, dy) = Offset(_justify, TextWidth, _height);
        var cos = Math.Cos(_rotation);
        var sin = Math.Sin(_rotation);
        _position = new Point3d(_alignment.X + dx * cos - dy * sin, _alignment.Y + dx * sin + dy * cos, _alignment.Z);
    }

    private double TextWidth => _text.Length * CharWidth * _height;

    /// <summary>From the justification point to the start of the baseline, in the text's own axes.</summary>
    private static (double Dx, double Dy) Offset(AttachmentPoint justify, double width, double height)
    {
        var dx = justify switch
        {
            AttachmentPoint.BaseCenter or AttachmentPoint.TopCenter or AttachmentPoint.MiddleCenter or AttachmentPoint.BottomCenter => -width / 2,
            AttachmentPoint.BaseRight or AttachmentPoint.TopRight or AttachmentPoint.MiddleRight or AttachmentPoint.BottomRight => -width,
            _ => 0,
        };
        var dy = justify switch
        {
            AttachmentPoint.TopLeft or AttachmentPoint.TopCenter or AttachmentPoint.TopRight => -height,
            AttachmentPoint.MiddleLeft or AttachmentPoint.MiddleCenter or AttachmentPoint.MiddleRight => -height / 2,
            AttachmentPoint.BottomLeft or AttachmentPoint.BottomCenter or AttachmentPoint.BottomRight => height / 4,
            _ => 0,
        };
        return (dx, dy);
    }

    internal override string DxfName => "TEXT";

    private protected override void ApplyStyleDefaults(Database db)
    {
        _styleId = db.Textstyle;
        _height = db.Textsize;
    }

    private protected override void FillStyleDefaults(Database db)
    {
        if (_styleId.IsNull)
        {
            _styleId = db.Textstyle;
        }

        if (_height <= 0)
        {
            _height = db.Textsize;
        }
    }

    private protected override void Transform(Matrix3d m)
    {
        _position = _position.TransformBy(m);
        _alignment = _alignment.TransformBy(m);
        _height *= m.ScaleFactor;
        _rotation = Arcs.NormalizeAngle(_rotation + m.XRotation);
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        if (_text.Length == 0)
        {
            yield break;
        }

        yield return Box(_position, TextWidth, _height, _rotation);
    }

    internal static Point3d[] Box(Point3d origin, double width, double height, double rotation)
    {
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        Point3d At(double x, double y) => new(origin.X + x * cos - y * sin, origin.Y + x * sin + y * cos, origin.Z);
        return new[] { At(0, 0), At(width, 0), At(width, height), At(0, height), At(0, 0) };
    }

    /// <summary>Copies the text settings of another text (an attribute taking its definition's).</summary>
    internal void CopyTextFrom(DBText source, Matrix3d transform)
    {
        _text = source._text;
        _position = source._position.TransformBy(transform);
        _alignment = source._alignment.TransformBy(transform);
        _height = source._height * transform.ScaleFactor;
        _rotation = Arcs.NormalizeAngle(source._rotation + transform.XRotation);
        _styleId = source._styleId;
        _justify = source._justify;
        SetLayerInternally(source.LayerId);
    }
}

public class AttributeDefinition : DBText
{
    private string _tag = string.Empty;
    private string _prompt = string.Empty;
    private bool _constant;

    public string Tag
    {
        get => _tag;
        set
        {
            Modifying();
            _tag = (value ?? string.Empty).ToUpperInvariant();
        }
    }

    public string Prompt
    {
        get => _prompt;
        set
        {
            Modifying();
            _prompt = value ?? string.Empty;
        }
    }

    /// <summary>A constant attribute shows its definition's value; inserts get no reference for it.</summary>
    public bool Constant
    {
        get => _constant;
        set
        {
            Modifying();
            _constant = value;
        }
    }

    internal override string DxfName => "ATTDEF";

    /// <summary>A definition is part of the block's geometry only as its tag.</summary>
    internal override IEnumerable<Point3d[]> Outline() => Array.Empty<Point3d[]>();
}

public class AttributeReference : DBText
{
    private string _tag = string.Empty;

    public string Tag
    {
        get => _tag;
        set
        {
            Modifying();
            _tag = (value ?? string.Empty).ToUpperInvariant();
        }
    }

    /// <summary>The stand-in keeps attributes single-line.</summary>
    public bool IsMTextAttribute => false;

    public void UpdateMTextAttribute() => Modifying();

    /// <summary>Takes the definition's tag, value, text settings and layer, placed by the block's transform.</summary>
    public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blockTransform)
    {
        Modifying();
        _tag = attDef.Tag;
        CopyTextFrom(attDef, blockTransform);
    }

    internal override string DxfName => "ATTRIB";
}

/// <summary>Multiline text. Contents keeps the format codes (\P ends a paragraph); Text is the plain text.</summary>
public class MText : Entity
{
    private static readonly Regex Codes = new(@"\\[ACFHQTWfp][^;]*;|\\[LlOoKk]|\\S([^;]*);|\\P|\\~|\\\\|\\\{|\\\}|[{}]", RegexOptions.Compiled);

    private string _contents = string.Empty;
    private Point3d _location;
    private double _textHeight;
    private double _width;
    private double _rotation;
    private ObjectId _styleId;
    private AttachmentPoint _attachment = AttachmentPoint.TopLeft;

    public string Contents
    {
        get => _contents;
        set
        {
            Modifying();
            _contents = value ?? string.Empty;
        }
    }

    /// <summary>The contents without format codes; paragraphs are separated by "\r\n".</summary>
    public string Text => Codes.Replace(_contents, m => m.Value switch
    {
        @"\P" => "\r\n",
        @"\~" => " ",
        @"\\" => "\\",
        @"\{" => "{",
        @"\}" => "}",
        _ when m.Value.StartsWith(@"\S", StringComparison.Ordinal) => m.Groups[1].Value.Replace('^', '/').Replace('#', '/'),
        _ => string.Empty,
    });

    public Point3d Location
    {
        get => _location;
        set
        {
            Modifying();
            _location = value;
        }
    }

    public double TextHeight
    {
        get => _textHeight;
        set
        {
            if (value <= 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The height must be positive.");
            }

            Modifying();
            _textHeight = value;
        }
    }

    /// <summary>Wrapping width; 0 for no wrapping.</summary>
    public double Width
    {
        get => _width;
        set
        {
            Modifying();
            _width = value;
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            Modifying();
            _rotation = value;
        }
    }

    public ObjectId TextStyleId
    {
        get => _styleId;
        set
        {
            Modifying();
            _styleId = value;
        }
    }

    public string TextStyleName => (_styleId.Resolve() as TextStyleTableRecord)?.Name ?? string.Empty;

    public AttachmentPoint Attachment
    {
        get => _attachment;
        set
        {
            if (value is AttachmentPoint.BaseLeft or AttachmentPoint.BaseCenter or AttachmentPoint.BaseRight)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Multiline text has no baseline attachment.");
            }

            Modifying();
            _attachment = value;
        }
    }

    internal override string DxfName => "MTEXT";

    private protected override void ApplyStyleDefaults(Database db)
    {
        _styleId = db.Textstyle;
        _textHeight = db.Textsize;
    }

    private protected override void FillStyleDefaults(Database db)
    {
        if (_styleId.IsNull)
        {
            _styleId = db.Textstyle;
        }

        if (_textHeight <= 0)
        {
            _textHeight = db.Textsize;
        }
    }

    private protected override void Transform(Matrix3d m)
    {
        _location = _location.TransformBy(m);
        _textHeight *= m.ScaleFactor;
        _width *= m.ScaleFactor;
        _rotation = Arcs.NormalizeAngle(_rotation + m.XRotation);
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        var lines = Text.Split("\r\n");
        if (lines.All(string.IsNullOrEmpty))
        {
            yield break;
        }

        var width = _width > 0 ? _width : lines.Max(l => l.Length) * DBText.CharWidth * _textHeight;
        var lineCount = _width > 0
            ? lines.Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * DBText.CharWidth * _textHeight / _width)))
            : lines.Length;
        var height = _textHeight * (1 + (lineCount - 1) * 5.0 / 3);
        var column = ((int)_attachment - 1) % 3;
        var row = ((int)_attachment - 1) / 3;
        var dx = -width * column / 2;
        var dy = -height + height * row / 2;
        var cos = Math.Cos(_rotation);
        var sin = Math.Sin(_rotation);
        var origin = new Point3d(_location.X + dx * cos - dy * sin, _location.Y + dx * sin + dy * cos, _location.Z);
        yield return DBText.Box(origin, width, height, _rotation);
    }
}
