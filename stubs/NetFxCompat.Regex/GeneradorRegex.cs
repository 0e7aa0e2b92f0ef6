// Stand-in for .NET's regex source generator on .NET Framework builds: each
// [GeneratedRegex(args)] partial method becomes a lazily built new Regex(args).
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NetFxCompat.Regex;

[Generator]
public sealed class GeneradorRegex : IIncrementalGenerator
{
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var metodos = context.SyntaxProvider.ForAttributeWithMetadataName(
            "System.Text.RegularExpressions.GeneratedRegexAttribute",
            static (nodo, _) => nodo is MethodDeclarationSyntax,
            static (ctx, _) => Generar((MethodDeclarationSyntax)ctx.TargetNode));
        context.RegisterSourceOutput(metodos, static (spc, fuente) => spc.AddSource(fuente.Nombre, fuente.Codigo));
    }

    private static (string Nombre, string Codigo) Generar(MethodDeclarationSyntax metodo)
    {
        var tipo = (TypeDeclarationSyntax)metodo.Parent!;
        var atributo = metodo.AttributeLists.SelectMany(l => l.Attributes)
            .First(a => a.Name.ToString().Contains("GeneratedRegex"));
        var campo = "__regex_" + metodo.Identifier.Text;

        var sb = new StringBuilder("using System.Text.RegularExpressions;\n");
        var ns = tipo.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault();
        if (ns is not null) sb.Append("namespace ").Append(ns.Name).Append(";\n");
        // Unlike .NET's generator, which writes a dedicated matcher and rejects a bad pattern at
        // compile time, this writes a lazily built new Regex, so a bad pattern throws on first
        // call; containing types of a nested type and partial properties are not handled.
        sb.Append(tipo.Modifiers).Append(' ').Append(tipo.Keyword.Text).Append(' ').Append(tipo.Identifier.Text).Append("\n{\n")
          .Append("    private static Regex? ").Append(campo).Append(";\n")
          .Append("    ").Append(metodo.Modifiers).Append(" Regex ").Append(metodo.Identifier.Text).Append("() => ")
          .Append(campo).Append(" ??= new Regex(").Append(atributo.ArgumentList!.Arguments).Append(");\n}\n");
        return (tipo.Identifier.Text + "." + metodo.Identifier.Text + ".g.cs", sb.ToString());
    }
}
