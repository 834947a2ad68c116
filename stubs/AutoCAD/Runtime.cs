// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Runtime: command registration, the extension-application entry point, API errors and class info.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Marks a public method as a command of the given global name.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) => GlobalName = globalName;

    public string GlobalName { get; }
}

/// <summary>Entry point of an add-in: called once when it loads and once when the host shuts down.</summary>
public interface IExtensionApplication
{
    void Initialize();

    void Terminate();
}

/// <summary>Status of a failed API call (the stand-in's own list).</summary>
public enum ErrorStatus
{
    OK = 0,
    NullObjectId,
    WasErased,
    NotOpenForWrite,
    NotInDatabase,
    AlreadyInDb,
    NoActiveTransactions,
    KeyNotFound,
    DuplicateKey,
    DuplicateRecordName,
    InvalidSymbolTableName,
    InvalidInput,
    InvalidContext,
    UndefinedLineType,
    InvalidPatternName,
    NotApplicable,
    NotImplementedYet,
    FileNotFound,
    InvalidIndex,
    DegenerateGeometry,
}

/// <summary>Error raised by the API; carries the status.</summary>
public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus)
        : this(errorStatus, "e" + errorStatus)
    {
    }

    public Exception(ErrorStatus errorStatus, string message)
        : base(message) => ErrorStatus = errorStatus;

    public ErrorStatus ErrorStatus { get; }
}

/// <summary>Run-time class of a database object.</summary>
public sealed class RXClass
{
    internal RXClass(string name, string dxfName)
    {
        Name = name;
        DxfName = dxfName;
    }

    public string Name { get; }

    public string DxfName { get; }
}
