// Part of the Microsoft.Data.SqlClient stand-in: the kinds of piece TraductorTSql reads a
// statement into.
namespace Microsoft.Data.SqlClient;

internal enum TipoPieza
{
    /// <summary>Identifier or keyword (a [bracketed] name arrives without brackets).</summary>
    Palabra,
    /// <summary>@name or @@name.</summary>
    Parametro,
    /// <summary>'...' with its quotes (an N'...' arrives without the N).</summary>
    Cadena,
    Numero,
    Simbolo,
    /// <summary>A parenthesised list of pieces.</summary>
    Grupo,
    /// <summary>Text already written for PostgreSQL.</summary>
    Crudo,
}
