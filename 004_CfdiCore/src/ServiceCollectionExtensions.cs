using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Almacen;
using Cfdi.Core.Builders;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Recovery;
using Cfdi.Core.Rules;
using Cfdi.Core.Secretos;
using Cfdi.Core.Sellado;
using Cfdi.Core.Servicios;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cfdi.Core;

/**
	* <summary>
	* Extensiones sobre <see cref="IServiceCollection"/> para que el host componga
	* el núcleo de Cfdi.Core en una línea sin conocer cada implementación.
	*
	* La auto-discovery de reglas usa Scrutor para encontrar todas las
	* clases concretas que implementan <see cref="IReglaSat"/> dentro del
	* assembly de Cfdi.Core y registrarlas como singletons. Añadir una regla
	* nueva al núcleo no requiere tocar este fichero.
	* </summary>
	*/
public static class ServiceCollectionExtensions
{
	/**
	 * <summary>
	 * Registra el <see cref="IValidadorCfdi"/> del núcleo con sus reglas como colección.
	 *
	 * El validador se registra como singleton y compone todas las reglas
	 * registradas en el contenedor que sean asignables a <see cref="IReglaSat"/>.
	 * El host puede añadir reglas propias con
	 * <c>services.AddSingleton&lt;IReglaSat, MiRegla&gt;()</c> antes o después
	 * de invocar este método.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreValidation(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Only concrete classes in the IReglaSat assembly are picked up; rules in other assemblies
		// must be registered by the host.
		services.Scan(scan => scan
			.FromAssemblyOf<IReglaSat>()
			.AddClasses(c => c.AssignableTo<IReglaSat>())
			.As<IReglaSat>()
			.WithSingletonLifetime());

		// ValidadorCompuesto is a singleton, so every rule it receives must be safe to share
		// across requests and must not depend on scoped services.
		services.AddSingleton<IValidadorCfdi, ValidadorCompuesto>();

		return services;
	}

	/**
	 * <summary>
	 * Registra los catálogos del sistema como singleton. Cada catálogo se
	 * expone tanto por su interfaz concreta como por <see cref="ICatalogoSat"/>.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreCatalogos(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Each catalog is one instance exposed under three service types; the factory lambdas
		// resolve the concrete singleton instead of building new copies.
		RegistrarCatalogo<ICatalogoFormaPago, CatalogoFormaPago>(services);
		RegistrarCatalogo<ICatalogoUsoCfdi, CatalogoUsoCfdi>(services);
		RegistrarCatalogo<ICatalogoMoneda, CatalogoMoneda>(services);
		RegistrarCatalogo<ICatalogoProductoServicio, CatalogoProductoServicio>(services);
		RegistrarCatalogo<ICatalogoUnidad, CatalogoUnidad>(services);
		RegistrarCatalogo<ICatalogoRegimenFiscal, CatalogoRegimenFiscal>(services);
		RegistrarCatalogo<ICatalogoPais, CatalogoPais>(services);
		RegistrarCatalogo<ICatalogoImpuesto, CatalogoImpuesto>(services);
		RegistrarCatalogo<ICatalogoTipoFactor, CatalogoTipoFactor>(services);
		RegistrarCatalogo<ICatalogoObjetoImp, CatalogoObjetoImp>(services);
		RegistrarCatalogo<ICatalogoPeriodicidad, CatalogoPeriodicidad>(services);
		RegistrarCatalogo<ICatalogoMeses, CatalogoMeses>(services);
		RegistrarCatalogo<ICatalogoFraccionArancelaria, CatalogoFraccionArancelaria>(services);
		RegistrarCatalogo<ICatalogoIncoterm, CatalogoIncoterm>(services);
		RegistrarCatalogo<ICatalogoClavePedimento, CatalogoClavePedimento>(services);
		RegistrarCatalogo<ICatalogoUnidadAduana, CatalogoUnidadAduana>(services);
		RegistrarCatalogo<ICatalogoMotivoTraslado, CatalogoMotivoTraslado>(services);
		RegistrarCatalogo<ICatalogoEstado, CatalogoEstado>(services);
		RegistrarCatalogo<ICatalogoMunicipio, CatalogoMunicipio>(services);

		// Catálogo TasaOCuota: registro manual, no se expone como ICatalogoSat.
		services.AddSingleton<CatalogoTasaOCuota>();
		// Forwarding to the concrete registration keeps a single shared instance for both service
		// types.
		services.AddSingleton<ICatalogoTasaOCuota>(sp => sp.GetRequiredService<CatalogoTasaOCuota>());

		return services;
	}

	private static void RegistrarCatalogo<TInterfaz, TImpl>(IServiceCollection services)
		where TInterfaz : class, ICatalogoSat
		where TImpl : class, TInterfaz
	{
		services.AddSingleton<TImpl>();
		services.AddSingleton<TInterfaz>(sp => sp.GetRequiredService<TImpl>());
		// Each call appends another ICatalogoSat registration; resolving IEnumerable<ICatalogoSat>
		// returns all of them, while a single resolve returns only the last one registered.
		services.AddSingleton<ICatalogoSat>(sp => sp.GetRequiredService<TImpl>());
	}

	/** <summary>
	 * Registra los servicios de persistencia: la fábrica de conexiones, el contexto de
	 * conexión al tenant, los repositorios y el ledger de timbrados.
	 *
	 * Se llama desde el arranque del host, junto a
	 * <see cref="AddCfdiCoreValidation"/> y <see cref="AddCfdiCoreCatalogos"/>. Las
	 * fachadas resuelven <see cref="IRepositorioCfdiTimbrado"/> por inyección en lugar
	 * de instanciarlo.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCorePersistencia(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// The connection factory is a singleton, while anything holding an open tenant connection
		// is scoped.
		services.AddSingleton<IDbConnectionFactory, SqlConnectionFactory>();

		// Puente de conexión ambiental al tenant.
		services.AddScoped<IContextoConexionTenant, ContextoConexionTenant>();
		// Tenant context and connection share one scope, so repositories resolved in the same
		// scope use the same tenant connection.
		services.AddScoped<IConexionTenant, ConexionTenant>();

		// Scoped: cada host (API HTTP, watcher) crea sus propios scopes para abrir su conexión.
		services.AddScoped<IRepositorioFactura, SqlRepositorioFactura>();
		services.AddScoped<IRepositorioPago, SqlRepositorioPago>();
		services.AddScoped<IRepositorioTraslado, SqlRepositorioTraslado>();
		services.AddScoped<IRepositorioDocumento, SqlRepositorioDocumento>();
		services.AddScoped<IRepositorioCancelacion, SqlRepositorioCancelacion>();
		services.AddScoped<IRepositorioSupervisionCfdi, SqlRepositorioSupervisionCfdi>();
		services.AddScoped<IRepositorioCfdiTimbrado, SqlRepositorioCfdiTimbrado>();
		services.AddScoped<IRepositorioErroresTimbrado, SqlRepositorioErroresTimbrado>();
		services.AddScoped<IListaEmpresasSupervision, SqlListaEmpresasSupervision>();
		services.AddScoped<IProveedorConfiguracionEmpresa, SqlProveedorConfiguracionEmpresa>();
		services.AddScoped<IRepositorioSeguimientoCancelacion, SqlRepositorioSeguimientoCancelacion>();

		// Credenciales de la API por empresa: repositorio de gestión y resolutor del emisor.
		services.AddScoped<IRepositorioApiKeys, SqlRepositorioApiKeys>();
		services.AddScoped<IResolutorEmisor, SqlResolutorEmisor>();

		// Ledger de timbrados: la implementación Sql es opt-in vía config;
		// si el flag queda desactivado, el puerto resuelve al no-op inerte.
		services.AddOptions<OpcionesLedger>();
		// Always registered so it can be resolved directly, but ILedgerTimbrado only reaches it
		// when the option is enabled.
		services.AddScoped<SqlLedgerTimbrado>();
		services.AddScoped<ILedgerTimbrado>(sp =>
		{
			var opciones = sp.GetRequiredService<IOptions<OpcionesLedger>>().Value;
			// Read per scope from IOptions, so the flag is fixed at first resolution and a
			// reloaded configuration does not switch it.
			return opciones.Habilitado
				? sp.GetRequiredService<SqlLedgerTimbrado>()
				: LedgerTimbradoNulo.Instancia;
		});

		return services;
	}

	/** <summary>
	 * Registra el proveedor de secretos del núcleo: cadena de fuentes con precedencia
	 * (variable de entorno primero, configuración del host después).
	 *
	 * Las implementaciones concretas se exponen también directamente para los
	 * consumidores que necesitan una fuente concreta en vez de pasar por la cadena.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreSecretos(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		services.AddSingleton<ProveedorSecretosEnvironment>();
		services.AddSingleton<ProveedorSecretosConfiguracion>();
		// Argument order sets precedence: environment first, host configuration second.
		services.AddSingleton<IProveedorSecretos>(sp => new ProveedorSecretosCompuesto(new IProveedorSecretos[] {
			sp.GetRequiredService<ProveedorSecretosEnvironment>(),
			sp.GetRequiredService<ProveedorSecretosConfiguracion>() }));

		return services;
	}

	/** <summary>
	 * Registra la generación de cadena original del núcleo basada en XSLT, como singleton.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreCadenaOriginal(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		services.AddSingleton<IProveedorCadenaOriginal, XsltCadenaOriginal>();

		return services;
	}

	/** <summary>
	 * Registra el sellador nativo del núcleo como singleton.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreSellado(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		services.AddSingleton<ISellador, SelladorNativo>();

		return services;
	}

	/** <summary>
	 * Registra el almacén en disco de CFDIs timbrados como singleton.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreAlmacen(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		services.AddSingleton<IAlmacenCfdi, AlmacenCfdiDisco>();

		return services;
	}

	/** <summary>
	 * Registra la orquestación transversal de timbrado: los constructores XML por dominio
	 * (factura, pago, traslado, documento) como singleton, los timbradores, la fábrica del
	 * despacho, el cancelador, la fachada, el guardado y el registro de errores, además de
	 * las opciones de configuración correspondientes.
	 *
	 * Los timbradores y el guardado se registran scoped.
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreOrquestadores(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Constructores XML como singleton.
		services.AddSingleton<IConstructorXmlFactura, ConstructorXmlFactura>();
		services.AddSingleton<IConstructorXmlPago, ConstructorXmlPago>();
		services.AddSingleton<IConstructorXmlTraslado, ConstructorXmlTraslado>();
		services.AddSingleton<IConstructorXmlDocumento, ConstructorXmlDocumento>();
		// The fatal block log is a singleton, but the error log is scoped because it writes
		// through the scoped SQL persistence.
		services.AddSingleton<IRegistroBloqueoFatal, RegistroBloqueoFatalLog>();
		services.AddScoped<IRegistroErrorTimbrado, RegistroErrorTimbradoSql>();
		services.AddSingleton<IResolutorAmbientePac, ResolutorAmbientePac>();
		services.AddScoped<TimbradorFactura>();
		services.AddScoped<TimbradorPago>();
		services.AddScoped<TimbradorTraslado>();
		services.AddScoped<TimbradorDocumento>();
		// The factory is scoped because it hands out the scoped stampers; registering it as a
		// singleton would capture a single scope.
		services.AddScoped<ITimbradorFactory, TimbradorFactory>();
		services.AddScoped<ICancelador, CanceladorEdicom>();
		services.AddScoped<IFachadaTimbrado, FachadaTimbrado>();
		// AddOptions only registers the options types; binding them to configuration values is
		// left to the host.
		services.AddOptions<OpcionesSeguimientoCancelacion>();
		services.AddScoped<IGuardadoTimbrado, GuardadoTimbrado>();
		services.AddOptions<OpcionesRecoveryTimbrado>();
		services.AddOptions<OpcionesComercioExterior>();
		services.AddOptions<OpcionesAnticipo>();

		return services;
	}

	/** <summary>
	 * Registra el recovery del subsistema de timbrado: política de reintento en base de
	 * datos y registro de pendientes (singleton), y los servicios de scan, consulta positiva
	 * al PAC, reconciliación y backfill del ledger y diagnóstico del PAC (scoped, para que
	 * los hosts creen scope y abran la conexión por invocación).
	 * </summary>
	 */
	public static IServiceCollection AddCfdiCoreRecovery(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Retry policy and pending-record registry are singletons, so they must not hold scoped
		// database connections.
		services.AddSingleton<IPoliticaReintentoBd, PoliticaReintentoBdFija>();
		services.AddSingleton<IRegistroPendientesRecovery, RegistroPendientesJson>();
		// Scoped so that each job run creates its own scope and opens its own tenant connection.
		services.AddScoped<IServicioRecoveryScan, ServicioRecoveryScan>();
		services.AddScoped<IConsultaPositivaPac, ConsultaPositivaPac>();
		services.AddScoped<IServicioReconciliacionLedger, ServicioReconciliacionLedger>();
		services.AddScoped<IServicioBackfillLedger, ServicioBackfillLedger>();
		services.AddScoped<IServicioDiagnosticoPac, ServicioDiagnosticoPac>();

		return services;
	}
}
