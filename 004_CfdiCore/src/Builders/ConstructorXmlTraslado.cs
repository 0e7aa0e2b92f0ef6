/*
 * Builds the unsigned XML of a transfer CFDI from a TrasladoDto. Construir fills the root
 * attributes with TipoDeComprobante fixed to "T", then writes issuer, receiver and concepts
 * through the base-class helpers. Only when the DTO carries a CartaPorte does it append a
 * Complemento holding a cartaporte31:CartaPorte tree. Element order in the output follows the
 * order of the AppendChild calls. Amounts, weights, quantities and dates go through FormatosSat,
 * so their text is always invariant culture.
 */
using System.Globalization;
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>
/// Construye el XML de un CFDI de traslado (tipo <c>T</c>) a partir de un
/// <see cref="TrasladoDto"/>, con el complemento Carta Porte 3.1 cuando el DTO lo trae.
/// El traslado no ampara cobro: sin forma ni método de pago y sin impuestos.
/// </summary>
public sealed class ConstructorXmlTraslado : XmlBuilderBase, IConstructorXmlTraslado
{
    /// <summary>
    /// The same URI is used to declare the prefix on the root and to create every complement
    /// element in Cp; if the two differ, the elements end up under a namespace the root never
    /// declared.
    /// </summary>
    private const string NsCartaPorte31 = "http://www.sat.gob.mx/CartaPorte31";
    private const string UrlXsdCartaPorte31 = "http://www.sat.gob.mx/sitio_internet/cfd/CartaPorte/CartaPorte31.xsd";

    public XmlDocument Construir(TrasladoDto traslado)
    {
        ArgumentNullException.ThrowIfNull(traslado);

        // The document is kept apart from the root because every complement node must be created
        // by this same XmlDocument before it can be appended under raiz.
        var (documento, raiz) = CrearDocumentoBase();

        SetOpcional(raiz, "Serie", traslado.Serie);
        SetRequerido(raiz, "Folio", traslado.FolioExterno);
        SetRequerido(raiz, "Fecha", FormatosSat.Fecha(traslado.Fecha));
        SetRequerido(raiz, "SubTotal", FormatosSat.Monto(traslado.SubTotal));
        SetRequerido(raiz, "Moneda", traslado.Moneda);
        SetRequerido(raiz, "Total", FormatosSat.Monto(traslado.Total));
        // Fixed to "T" whatever the DTO holds; this builder produces transfers only.
        SetRequerido(raiz, "TipoDeComprobante", "T");
        SetRequerido(raiz, "Exportacion", traslado.Exportacion);
        SetRequerido(raiz, "LugarExpedicion", traslado.LugarExpedicion);

        // These calls run before the complement, so Emisor, Receptor and Conceptos come first and
        // Complemento is the root's last child.
        EscribirEmisor(raiz, traslado.Emisor);
        EscribirReceptor(raiz, traslado.Receptor, traslado.UsoCFDI);
        EscribirConceptos(raiz, traslado.Conceptos);

        // With no CartaPorte the result is a plain transfer with no Complemento element and no
        // cartaporte31 namespace declaration.
        if (traslado.CartaPorte is { } cp)
        {
            EscribirCartaPorte(documento, raiz, cp);
        }

        return documento;
    }

    /// <summary>
    /// Creates every complement element with the cartaporte31 prefix in the CartaPorte 3.1
    /// namespace, owned by doc, so AppendChild accepts it.
    /// </summary>
    private static XmlElement Cp(XmlDocument doc, string local) =>
        doc.CreateElement("cartaporte31", local, NsCartaPorte31);

    /// <summary>
    /// No rounding and no fixed decimals: the decimal keeps its own scale, so 120.5m becomes
    /// "120.5" and 120.50m becomes "120.50".
    /// </summary>
    private static string Numero(decimal valor) => valor.ToString(CultureInfo.InvariantCulture);

    private static void EscribirCartaPorte(XmlDocument doc, XmlElement raiz, CartaPorteDto cp)
    {
        // Runs before any complement element is created, so the root has the prefix and its XSD
        // location by the time the tree is appended.
        AgregarNamespaceComplemento(raiz, "cartaporte31", NsCartaPorte31, UrlXsdCartaPorte31);

        var complemento = CrearElemento(doc, "Complemento");
        var cartaPorte = Cp(doc, "CartaPorte");
        // Fixed at "3.1" to match the namespace and XSD constants above.
        SetRequerido(cartaPorte, "Version", "3.1");
        SetRequerido(cartaPorte, "IdCCP", cp.IdCCP);
        SetRequerido(cartaPorte, "TranspInternac", cp.TranspInternac);
        SetRequerido(cartaPorte, "TotalDistRec", Numero(cp.TotalDistRec));

        var ubicaciones = Cp(doc, "Ubicaciones");
        // Writes one Ubicacion per DTO entry, in list order; an empty list still produces an empty
        // Ubicaciones element.
        foreach (var u in cp.Ubicaciones)
        {
            var ub = Cp(doc, "Ubicacion");
            SetRequerido(ub, "TipoUbicacion", u.TipoUbicacion);
            SetRequerido(ub, "RFCRemitenteDestinatario", u.RFCRemitenteDestinatario);
            SetOpcional(ub, "NombreRemitenteDestinatario", u.NombreRemitenteDestinatario);
            SetRequerido(ub, "FechaHoraSalidaLlegada", FormatosSat.Fecha(u.FechaHoraSalidaLlegada));
            // DistanciaRecorrida appears only when the DTO has a value; when it is null the
            // attribute is left out.
            if (u.DistanciaRecorrida is { } distancia)
            {
                SetRequerido(ub, "DistanciaRecorrida", Numero(distancia));
            }

            // Every ubicación gets a Domicilio element, with Estado, Pais and CodigoPostal always
            // written.
            var dom = Cp(doc, "Domicilio");
            SetOpcional(dom, "Calle", u.Domicilio.Calle);
            SetOpcional(dom, "NumeroExterior", u.Domicilio.NumeroExterior);
            SetOpcional(dom, "NumeroInterior", u.Domicilio.NumeroInterior);
            SetOpcional(dom, "Municipio", u.Domicilio.Municipio);
            SetRequerido(dom, "Estado", u.Domicilio.Estado);
            SetRequerido(dom, "Pais", u.Domicilio.Pais);
            SetRequerido(dom, "CodigoPostal", u.Domicilio.CodigoPostal);
            ub.AppendChild(dom);
            ubicaciones.AppendChild(ub);
        }
        cartaPorte.AppendChild(ubicaciones);

        var m = cp.Mercancias;
        var mercancias = Cp(doc, "Mercancias");
        // Weight uses three decimals, rounded away from zero: 1250.4567 becomes "1250.457".
        SetRequerido(mercancias, "PesoBrutoTotal", FormatosSat.Decimal(m.PesoBrutoTotal, 3));
        SetRequerido(mercancias, "UnidadPeso", m.UnidadPeso);
        // Written exactly as given in the DTO, not counted from the Mercancias list below.
        SetRequerido(mercancias, "NumTotalMercancias", m.NumTotalMercancias.ToString(CultureInfo.InvariantCulture));
        foreach (var merc in m.Mercancias)
        {
            var el = Cp(doc, "Mercancia");
            SetRequerido(el, "BienesTransp", merc.BienesTransp);
            SetRequerido(el, "Descripcion", merc.Descripcion);
            // Quantity uses six decimals: 2.5 becomes "2.500000".
            SetRequerido(el, "Cantidad", FormatosSat.Decimal(merc.Cantidad, 6));
            SetRequerido(el, "ClaveUnidad", merc.ClaveUnidad);
            SetOpcional(el, "MaterialPeligroso", merc.MaterialPeligroso);
            SetOpcional(el, "CveMaterialPeligroso", merc.CveMaterialPeligroso);
            SetOpcional(el, "Embalaje", merc.Embalaje);
            SetOpcional(el, "DescripEmbalaje", merc.DescripEmbalaje);
            SetRequerido(el, "PesoEnKg", FormatosSat.Decimal(merc.PesoEnKg, 3));
            SetRequerido(el, "ValorMercancia", FormatosSat.Monto(merc.ValorMercancia));
            SetRequerido(el, "Moneda", merc.Moneda);
            mercancias.AppendChild(el);
        }

        // Autotransporte is built after the loop and appended inside Mercancias, so it follows
        // every Mercancia element.
        var a = m.Autotransporte;
        var auto = Cp(doc, "Autotransporte");
        SetRequerido(auto, "PermSCT", a.PermSCT);
        SetRequerido(auto, "NumPermisoSCT", a.NumPermisoSCT);
        var vehiculo = Cp(doc, "IdentificacionVehicular");
        SetRequerido(vehiculo, "ConfigVehicular", a.IdentificacionVehicular.ConfigVehicular);
        SetRequerido(vehiculo, "PesoBrutoVehicular", Numero(a.IdentificacionVehicular.PesoBrutoVehicular));
        SetRequerido(vehiculo, "PlacaVM", a.IdentificacionVehicular.PlacaVM);
        SetRequerido(vehiculo, "AnioModeloVM", a.IdentificacionVehicular.AnioModeloVM.ToString(CultureInfo.InvariantCulture));
        auto.AppendChild(vehiculo);
        var seguros = Cp(doc, "Seguros");
        // Null insurer and policy values are written as empty strings instead of being dropped.
        SetRequerido(seguros, "AseguraRespCivil", a.Seguros.AseguraRespCivil ?? string.Empty);
        SetRequerido(seguros, "PolizaRespCivil", a.Seguros.PolizaRespCivil ?? string.Empty);
        auto.AppendChild(seguros);
        // A null or empty trailer list produces no Remolques node at all.
        if (a.Remolques is { Count: > 0 } remolques)
        {
            var nodo = Cp(doc, "Remolques");
            foreach (var r in remolques)
            {
                var rem = Cp(doc, "Remolque");
                SetRequerido(rem, "SubTipoRem", r.SubTipoRem);
                SetRequerido(rem, "Placa", r.Placa);
                nodo.AppendChild(rem);
            }
            auto.AppendChild(nodo);
        }
        mercancias.AppendChild(auto);
        cartaPorte.AppendChild(mercancias);

        var figura = Cp(doc, "FiguraTransporte");
        // FiguraTransporte is always appended, even when TiposFigura is empty.
        foreach (var f in cp.FiguraTransporte.TiposFigura)
        {
            var el = Cp(doc, "TiposFigura");
            SetRequerido(el, "TipoFigura", f.TipoFigura);
            SetOpcional(el, "RFCFigura", f.RFCFigura);
            SetOpcional(el, "NumLicencia", f.NumLicencia);
            SetRequerido(el, "NombreFigura", f.NombreFigura);
            figura.AppendChild(el);
        }
        cartaPorte.AppendChild(figura);

        // Attached to the root last, after the concepts written in Construir.
        complemento.AppendChild(cartaPorte);
        raiz.AppendChild(complemento);
    }
}
