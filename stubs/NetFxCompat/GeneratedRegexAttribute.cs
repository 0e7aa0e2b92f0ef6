// Stand-in for .NET's GeneratedRegexAttribute on net48; the NetFxCompat.Regex generator writes
// the partial methods it marks.
namespace System.Text.RegularExpressions;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options)
    {
        Pattern = pattern;
        Options = options;
    }

    public string Pattern { get; }
    public RegexOptions Options { get; }
}
