// Stand-in of the Revit API for building and testing without Revit.
// Attributes an external command is marked with.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Manual,
}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode)
    {
    }
}
