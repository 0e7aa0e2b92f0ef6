// Part of the Microsoft.Data.SqlClient stand-in: one piece of a T-SQL statement, a token or a
// parenthesised group of pieces, as LexicoTSql reads it.
namespace Microsoft.Data.SqlClient;

internal sealed class PiezaTSql
{
    internal PiezaTSql(TipoPieza tipo, string texto, List<PiezaTSql>? hijos = null)
    {
        Tipo = tipo;
        Texto = texto;
        Hijos = hijos ?? new List<PiezaTSql>();
    }

    internal TipoPieza Tipo { get; }
    internal string Texto { get; }
    internal List<PiezaTSql> Hijos { get; set; }

    internal static PiezaTSql Palabra(string texto) => new(TipoPieza.Palabra, texto);
    internal static PiezaTSql Simbolo(string texto) => new(TipoPieza.Simbolo, texto);
    internal static PiezaTSql Crudo(string texto) => new(TipoPieza.Crudo, texto);
    internal static PiezaTSql Grupo(List<PiezaTSql> hijos) => new(TipoPieza.Grupo, string.Empty, hijos);

    /// <summary>Whether this is the keyword or identifier <paramref name="palabra"/>, in any case.</summary>
    internal bool Es(string palabra)
        => Tipo == TipoPieza.Palabra && string.Equals(Texto, palabra, StringComparison.OrdinalIgnoreCase);

    internal bool EsSimbolo(string simbolo) => Tipo == TipoPieza.Simbolo && Texto == simbolo;

    public override string ToString()
        => Tipo == TipoPieza.Grupo ? "(" + LexicoTSql.Escribir(Hijos) + ")" : Texto;
}
