namespace Cfdi.Core.Catalogos;

/// <summary>Catálogo SAT indexado por clave, con vigencia por entrada.</summary>
public interface ICatalogoSat
{
    string Nombre { get; }
    int TotalEntradas { get; }
    bool EsCompleto { get; }
    bool Existe(string clave);
    bool EsVigente(string clave, DateTime fecha);
    string? Descripcion(string clave);
}
