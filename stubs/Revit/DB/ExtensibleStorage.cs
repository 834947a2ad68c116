// Stand-in of the Revit API for building and testing without Revit.
// Extensible storage: schemas (registered for the whole session, by GUID) and entities of simple
// fields stored on elements.
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel
{
    Public,
}

public class Schema
{
    private static readonly ConcurrentDictionary<Guid, Schema> Registered = new();

    private Schema(Guid guid, string name, IReadOnlyDictionary<string, Type> fields)
    {
        GUID = guid;
        SchemaName = name;
        Fields = fields;
    }

    internal Guid GUID { get; }

    internal string SchemaName { get; }

    internal IReadOnlyDictionary<string, Type> Fields { get; }

    /// <summary>The schema registered under the GUID in this session, or null.</summary>
    public static Schema? Lookup(Guid guid) => Registered.GetValueOrDefault(guid);

    internal static Schema Register(Guid guid, string name, IReadOnlyDictionary<string, Type> fields)
    {
        var schema = new Schema(guid, name, fields);
        return Registered.TryAdd(guid, schema)
            ? schema
            : throw new Exceptions.InvalidOperationException($"A schema with GUID {guid} is already registered.");
    }
}

public class SchemaBuilder
{
    private readonly Guid _guid;
    private readonly Dictionary<string, Type> _fields = new();
    private string _name = string.Empty;

    public SchemaBuilder(Guid guid) => _guid = guid;

    public void SetSchemaName(string schemaName)
    {
        if (string.IsNullOrEmpty(schemaName) || !char.IsLetter(schemaName[0]) || !schemaName.All(char.IsLetterOrDigit))
            throw new Exceptions.ArgumentException($"'{schemaName}' is not a valid schema name.");
        _name = schemaName;
    }

    /// <summary>The stand-in does not restrict access: every schema can be read and written by anyone.</summary>
    public void SetReadAccessLevel(AccessLevel readAccessLevel)
    {
    }

    public void SetWriteAccessLevel(AccessLevel writeAccessLevel)
    {
    }

    public void SetDocumentation(string documentation)
    {
    }

    /// <summary>A field of a simple type: string, bool, int, double, Guid or ElementId.</summary>
    public void AddSimpleField(string fieldName, Type fieldType)
    {
        if (fieldType != typeof(string) && fieldType != typeof(bool) && fieldType != typeof(int) && fieldType != typeof(double)
            && fieldType != typeof(Guid) && fieldType != typeof(ElementId))
            throw new Exceptions.ArgumentException($"{fieldType.Name} is not a simple field type.");
        if (!_fields.TryAdd(fieldName, fieldType))
            throw new Exceptions.ArgumentException($"The schema already has a field '{fieldName}'.");
    }

    public Schema Finish()
    {
        if (_name.Length == 0) throw new Exceptions.InvalidOperationException("The schema has no name.");
        return Schema.Register(_guid, _name, new Dictionary<string, Type>(_fields));
    }
}

/// <summary>Values of a schema's fields. An element holds a copy: changes count once set again with Element.SetEntity.</summary>
public class Entity
{
    private ImmutableDictionary<string, object> _values = ImmutableDictionary<string, object>.Empty;

    /// <summary>An invalid entity (what GetEntity returns when the element has none).</summary>
    public Entity()
    {
    }

    public Entity(Schema schema) => Schema = schema;

    internal Schema? Schema { get; }

    public bool IsValid() => Schema is not null;

    /// <summary>The field's value; default(T) when it was never set.</summary>
    public T Get<T>(string fieldName)
    {
        CheckField(fieldName, typeof(T));
        return _values.TryGetValue(fieldName, out var value) ? (T)value : default!;
    }

    public void Set<T>(string fieldName, T value)
    {
        CheckField(fieldName, typeof(T));
        _values = _values.SetItem(fieldName, value ?? throw new Exceptions.ArgumentException("The value cannot be null."));
    }

    internal Entity Copy() => new(Schema!) { _values = _values };

    private void CheckField(string fieldName, Type type)
    {
        if (Schema is null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
        if (!Schema.Fields.TryGetValue(fieldName, out var declared))
            throw new Exceptions.ArgumentException($"The schema has no field '{fieldName}'.");
        if (declared != type)
            throw new Exceptions.ArgumentException($"The field '{fieldName}' holds {declared.Name}, not {type.Name}.");
    }
}
