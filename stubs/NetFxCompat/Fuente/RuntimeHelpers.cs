// Stand-in for RuntimeHelpers.GetSubArray, which net48 lacks and which the compiler calls for a range
// over an array (a[^n..]). It must be compiled into the assembly that uses the range (an internal
// type there wins over mscorlib's RuntimeHelpers; a public one in a referenced assembly would clash),
// so projects include this file instead of referencing it through NetFxCompat.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (inicio, largo) = range.GetOffsetAndLength(array.Length);
        var copia = new T[largo];
        Array.Copy(array, inicio, copia, 0, largo);
        return copia;
    }
}
