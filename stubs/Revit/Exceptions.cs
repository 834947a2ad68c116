// Stand-in of the Revit API for building and testing without Revit.
// The API exceptions the add-in catches and the stand-in model throws.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
    public ApplicationException(string message) : base(message)
    {
    }
}

/// <summary>A bad argument: an element of the wrong kind, a name in use, a value out of range...</summary>
public class ArgumentException : ApplicationException
{
    public ArgumentException(string message) : base(message)
    {
    }
}

/// <summary>The call does not fit the current state (no transaction, read-only document...).</summary>
public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message)
    {
    }
}
