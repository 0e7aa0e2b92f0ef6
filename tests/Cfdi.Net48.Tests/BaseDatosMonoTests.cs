using Cfdi.Core.Persistencia;
using Cfdi.Tests.Persistencia;
using Microsoft.Extensions.DependencyInjection;

namespace Cfdi.Net48.Tests;

/// <summary>The SQL Server stand-in on .NET Framework under Mono, where the real client dies.</summary>
public class BaseDatosMonoTests
{
    [Fact]
    public async Task Lee_la_empresa_sembrada_con_su_csd()
    {
        var empresa = await BaseDatosErp.Servicios().GetRequiredService<IProveedorConfiguracionEmpresa>()
            .ObtenerAsync("EKU9003173C9");
        Assert.Equal(("EKU9003173C9", "12345678a"), (empresa.Pac.Usuario, empresa.Certificado.PasswordKey));
        Assert.NotEmpty(empresa.Certificado.KeyBytes!);
    }
}
