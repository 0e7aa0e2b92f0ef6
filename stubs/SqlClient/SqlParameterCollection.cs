// Stand-in for Microsoft.Data.SqlClient.SqlParameterCollection: a list of SqlParameter looked up by name.
using System.Collections;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _lista = new();

    public SqlParameter Add(SqlParameter value)
    {
        _lista.Add(value);
        return value;
    }

    public void AddRange(SqlParameter[] values) => _lista.AddRange(values);

    public new SqlParameter this[string parameterName] => (SqlParameter)GetParameter(parameterName);

    public new SqlParameter this[int index] => _lista[index];

    public override int Count => _lista.Count;
    public override object SyncRoot => ((ICollection)_lista).SyncRoot;

    public override int Add(object value)
    {
        _lista.Add((SqlParameter)value);
        return _lista.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var v in values) Add(v!);
    }

    public override void Clear() => _lista.Clear();
    public override bool Contains(object value) => _lista.Contains((SqlParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_lista).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _lista.GetEnumerator();
    public override int IndexOf(object value) => _lista.IndexOf((SqlParameter)value);

    public override int IndexOf(string parameterName)
        => _lista.FindIndex(p => string.Equals(SinArroba(p.ParameterName), SinArroba(parameterName), StringComparison.OrdinalIgnoreCase));

    public override void Insert(int index, object value) => _lista.Insert(index, (SqlParameter)value);
    public override void Remove(object value) => _lista.Remove((SqlParameter)value);
    public override void RemoveAt(int index) => _lista.RemoveAt(index);
    /// <summary>
    /// A missing name makes the list throw ArgumentOutOfRangeException here, as it does in
    /// SetParameter by name; SqlClient throws IndexOutOfRangeException, as GetParameter does.
    /// </summary>
    public override void RemoveAt(string parameterName) => _lista.RemoveAt(IndexOf(parameterName));

    protected override DbParameter GetParameter(int index) => _lista[index];

    protected override DbParameter GetParameter(string parameterName)
    {
        var i = IndexOf(parameterName);
        if (i < 0) throw new IndexOutOfRangeException($"No parameter named {parameterName}.");
        return _lista[i];
    }

    protected override void SetParameter(int index, DbParameter value) => _lista[index] = (SqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => _lista[IndexOf(parameterName)] = (SqlParameter)value;

    internal IReadOnlyList<SqlParameter> Lista => _lista;

    private static string SinArroba(string nombre) => nombre.TrimStart('@');
}
