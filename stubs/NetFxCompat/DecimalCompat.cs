// Stand-in for decimal.Abs, which net48 lacks (a C# 14 static extension member).
namespace System;

public static class DecimalCompat
{
    extension(decimal)
    {
        public static decimal Abs(decimal value) => Math.Abs(value);
    }
}
