namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>Destino de los expedientes de cancelación: un archivo por folio.</summary>
public interface IEscritorVolcadoCancelacion
{
    /// <summary>Escribe el expediente en su destino.</summary>
    void Escribir(ExpedienteCancelacion expediente);
}
