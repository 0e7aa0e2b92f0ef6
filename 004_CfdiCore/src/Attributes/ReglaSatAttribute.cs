namespace Cfdi.Core.Attributes;

/// <summary>Marca una clase de regla con su código SAT.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ReglaSatAttribute : Attribute
{
    public ReglaSatAttribute(string codigo) => Codigo = codigo;

    public string Codigo { get; }
}
