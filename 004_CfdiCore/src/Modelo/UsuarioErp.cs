namespace Cfdi.Core.Modelo;

/// <summary>Usuario del ERP.</summary>
public sealed record UsuarioErp(
    int Clave,
    string Nombre,
    byte[] ContrasenaCifrada,
    DateTime? FechaBaja)
{
    /// <summary>Alta = fecha de baja en NULL.</summary>
    public bool EstaActivo => FechaBaja is null;
}
