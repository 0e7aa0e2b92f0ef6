/*
 * Supplies small comprobantes of every kind, built on one emisor and one receptor, plus a freshly
 * generated signing certificate for the core tests. Each factory returns a new record, so tests
 * adjust it with "with" expressions without affecting one another. Amounts are chosen to add up: a
 * single 100.00 concept with 16% IVA yields 16.00 tax and a 116.00 total, and the pago settles
 * that 116.00 in full.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

namespace Cfdi.Tests.Core;

/// <summary>Comprobantes pequeños del emisor del seed y un CSD de prueba hecho en proceso.</summary>
internal static class DatosPrueba
{
    /// <summary>
    /// This is also the serial number written into the generated certificate, so a seal's reported
    /// number can be compared with it.
    /// </summary>
    public const string NoCertificado = "30001000000500003416";
    /// <summary>
    /// The related document that the pago settles and the nota de crédito points to.
    /// </summary>
    public const string UuidOrigen = "9F1B2C3D-4E5F-4A6B-8C7D-0E1F2A3B4C5D";

    public static readonly DateTime Fecha = new(2026, 1, 15, 10, 0, 0);
    public static readonly EmisorDto Emisor = new("EKU9003173C9", "ESCUELA KEMPER URGATE", "601");
    public static readonly ReceptorDto Receptor = new("XIA190128J61", "XENON INDUSTRIAL ARTICLES", "76343", "601");

    /// <summary>
    /// The tax amount is the base times 0.16 without rounding, so 100.00 gives 16.00.
    /// </summary>
    public static ImpuestoDto Iva16(decimal baseImp) => new("002", "Tasa", 0.16m, baseImp, baseImp * 0.16m);

    /// <summary>
    /// Quantity is 1, so the unit value and the amount are the same number; the discount is zero
    /// and withheld taxes are empty.
    /// </summary>
    public static ConceptoDto Laptop(decimal valor, string objetoImp, params ImpuestoDto[] traslados) =>
        new("43211503", "H87", 1m, "Laptop", valor, valor, 0m, objetoImp, traslados, [], Unidad: "Pieza");

    /// <summary>
    /// The three parameters let catalog tests swap a single value while the rest stays valid; the
    /// subtotal of 100.00 plus 16.00 tax makes the 116.00 total.
    /// </summary>
    public static FacturaDto Factura(string usoCfdi = "G03", string formaPago = "01", string moneda = "MXN") =>
        new(123, "A", "123", Fecha, "I", formaPago, "PUE", null, moneda, null, 100.00m, 0m, 116.00m, "42501", "01", usoCfdi,
            Emisor, Receptor, [Laptop(100.00m, "02", Iva16(100.00m))],
            new ImpuestosComprobanteDto(16.00m, 0m, [Iva16(100.00m)], []));

    /// <summary>
    /// Priced in USD at an exchange rate of 17.5 with no taxes, so the total equals the subtotal;
    /// the concept's identification number matches the foreign-trade goods line so the two can be
    /// tied together.
    /// </summary>
    public static FacturaDto FacturaExportacion() =>
        new(124, "A", "124", Fecha, "I", "03", "PUE", null, "USD", 17.5m, 100.00m, 0m, 100.00m, "42501", "02", "S01",
            Emisor, new ReceptorDto("XEXX010101000", "ACME INC", "42501", "616", "USA", "123456789"),
            [Laptop(100.00m, "01") with { NumeroIdentificacion = "LAP-01" }], ImpuestosComprobanteDto.Vacio,
            ComercioExterior: new ComercioExteriorDto("A1", 0, "", "", "FOB", "", 17.5m, 100.00m,
                new EmisorCceDto("", new DomicilioCceDto("Av. Juárez", "10", null, null, null, null, "003", "HID", "MEX", "42501")),
                new ReceptorCceDto("123456789", new DomicilioCceDto("Main St", "1", null, null, null, null, "Dallas", "TX", "USA", "75001")),
                [new MercanciaCceDto("LAP-01", "8471300100", 1m, "06", 100m, 100.00m)]));

    /// <summary>
    /// One payment of 116.00 against one document with a previous balance of 116.00 and a paid
    /// amount of 116.00, which leaves 0 unpaid; the totals split it into a 100.00 base and 16.00
    /// IVA.
    /// </summary>
    public static PagoDto Pago() =>
        new(7, "P", "7", new DateTime(2026, 1, 20, 12, 0, 0), "42501", Emisor, Receptor,
            new TotalesPagosDto(116.00m, 100.00m, 16.00m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m),
            [new PagoIndividualDto(new DateTime(2026, 1, 20, 12, 0, 0), "03", "MXN", 1m, 116.00m,
                null, null, null, null, null, null, null, null, null, null,
                [new DocumentoRelacionadoDto(UuidOrigen, "MXN", 1m, 1, 116.00m, 116.00m, 0m, "02", [Iva16(100.00m)], [])],
                new ImpuestosPagoDto([Iva16(100.00m)], []))]);

    /// <summary>
    /// Mirrors the factura's amounts and relates to UuidOrigen.
    /// </summary>
    public static DocumentoDto NotaCredito() =>
        new(5, "NC", "5", Fecha, "E", "01", "PUE", "MXN", null, 100.00m, 116.00m, "42501", "01", Emisor, Receptor,
            [Laptop(100.00m, "02", Iva16(100.00m))], new ImpuestosComprobanteDto(16.00m, 0m, [Iva16(100.00m)], []),
            [new UuidRelacionadoDto(UuidOrigen, "01")], "01", "G02");

    public static TrasladoDto Traslado()
    {
        var domicilio = new DomicilioDto("Av. Juárez", "10", "003", "HID", "MEX", "42501");
        // The single merchandise line of 10.5 kg is also the gross total weight. The 120 distance
        // appears in the header and on the destination. The destination is three hours after the
        // origin, with a different municipality and postal code.
        var cartaPorte = new CartaPorteDto("CCCAB12C-1A2B-4C3D-8E9F-0A1B2C3D4E5F", "No", 120m,
            [new UbicacionDto("Origen", "EKU9003173C9", "ESCUELA KEMPER URGATE", Fecha, domicilio),
             new UbicacionDto("Destino", "XIA190128J61", "XENON INDUSTRIAL ARTICLES", Fecha.AddHours(3),
                 domicilio with { Municipio = "048", CodigoPostal = "42000" }, 120m)],
            new MercanciasDto(10.5m, "KGM", 1, [new MercanciaDto("43211503", "Laptop", 1m, "H87", 10.5m, "MXN", 15000m)],
                new AutotransporteDto("TPAF01", "0123456789", new IdentificacionVehicularDto("C2", "ABC1234", 2020, 10.5m),
                    new SegurosDto("ASEGURADORA DEL CENTRO", "POL123456"))),
            new FiguraTransporteDto([new TipoFiguraDto("01", "JUAN PEREZ", "PEGJ800101AB1", "LIC123456")]));
        // The receptor uses the emisor's own RFC, and the only concept has zero value.
        return new TrasladoDto(9, "T", "9", Fecha, "XXX", 0m, 0m, "42501", "01", Emisor,
            new ReceptorDto("EKU9003173C9", "ESCUELA KEMPER URGATE", "42501", "601"),
            [Laptop(0m, "01")], CartaPorte: cartaPorte);
    }

    /// <summary>
    /// CSD de prueba como los del SAT: RSA 2048, número de serie = los 20 dígitos ASCII, llave PKCS#8
    /// cifrada con contraseña.
    /// </summary>
    public static CertificadoSello Csd()
    {
        // A new key pair is made on every call, so every seal made with it differs and each call
        // pays for RSA key generation.
        using var rsa = RSA.Create(2048);
        var sujeto = new X500DistinguishedName("CN=ESCUELA KEMPER URGATE, OID.2.5.4.45=EKU9003173C9");
        var solicitud = new CertificateRequest(sujeto, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Self-signed and valid from one day back to four years ahead; the serial number bytes are
        // the ASCII digits of NoCertificado.
        using var cert = solicitud.Create(sujeto, X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(4), Encoding.ASCII.GetBytes(NoCertificado));
        var llave = rsa.ExportEncryptedPkcs8PrivateKey("12345678a",
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
        // The certificate and the encrypted key go through the same loader used for values read
        // from the database, along with the password that encrypted the key.
        return CertificadoSello.DesdeBd(cert.RawData, llave, "12345678a");
    }
}
