// Part of the Microsoft.Data.SqlClient stand-in: maps a SQL Server connection string
// (Server=host,port;Database=..;User Id=..;Password=..) to an Npgsql one; an Npgsql string passes as is.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

internal static class CadenaConexion
{
    internal static string Traducir(string cadena)
    {
        var origen = new DbConnectionStringBuilder { ConnectionString = cadena };
        if (origen.ContainsKey("Host")) return cadena;

        var destino = new NpgsqlConnectionStringBuilder();
        foreach (string clave in origen.Keys)
        {
            var valor = Convert.ToString(origen[clave]) ?? string.Empty;
            // Keys with no case below, such as Encrypt or Integrated Security, are dropped without
            // error, whereas SqlClient would act on them.
            switch (clave.Replace(" ", string.Empty).ToLowerInvariant())
            {
                case "server":
                case "datasource":
                case "address":
                    var partes = valor.Replace("tcp:", string.Empty).Split(',');
                    destino.Host = partes[0];
                    if (partes.Length > 1) destino.Port = int.Parse(partes[1].Trim());
                    break;
                case "database":
                case "initialcatalog":
                    destino.Database = valor;
                    break;
                case "userid":
                case "uid":
                case "user":
                    destino.Username = valor;
                    break;
                case "password":
                case "pwd":
                    destino.Password = valor;
                    break;
                case "connecttimeout":
                case "connectiontimeout":
                    destino.Timeout = int.Parse(valor);
                    break;
            }
        }
        return destino.ConnectionString;
    }
}
