/*
 * Holds the PAC's production web service endpoint as one constant.
 */
namespace Cfdi.Pac.Edicom;

internal static class PlaceholderPac
{
    public const string EndpointProduccion = "https://cfdiws.sedeb2b.com/EdiwinWS/services/CFDi";
}
