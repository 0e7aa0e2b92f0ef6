namespace Cfdi.Core.Modelo
{
    public sealed partial record SeguimientoCancelacion
    {
        /// <summary>
        /// The SAT can only be asked with the whole tuple: UUID, both RFCs and the total.
        /// </summary>
        public bool TieneTuplaConsultable =>
            !string.IsNullOrWhiteSpace(Uuid)
            && !string.IsNullOrWhiteSpace(RfcEmisor)
            && !string.IsNullOrWhiteSpace(RfcReceptor)
            && Total is not null;
    }
}
