// Stand-in for the source generator that Godot's build runs: every partial class deriving from
// GodotObject gets a nested MethodName class with one StringName per method it declares, so
// MethodName.SubmitInput and the like resolve.
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Godot.SourceGenerators;

[Generator]
public sealed class MethodNameGenerator : IIncrementalGenerator
{
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var classes = context.SyntaxProvider.CreateSyntaxProvider(
                static (node, _) => node is ClassDeclarationSyntax declaration
                    && declaration.Modifiers.Any(modifier => modifier.Text == "partial")
                    && declaration.Parent is BaseNamespaceDeclarationSyntax or CompilationUnitSyntax,
                static (syntax, _) => syntax.SemanticModel.GetDeclaredSymbol((ClassDeclarationSyntax)syntax.Node) as INamedTypeSymbol)
            .Where(static symbol => symbol is not null && DerivesFromGodotObject(symbol))
            .Collect();

        context.RegisterSourceOutput(classes, static (output, symbols) =>
        {
            foreach (var symbol in symbols.Distinct<INamedTypeSymbol?>(SymbolEqualityComparer.Default).OfType<INamedTypeSymbol>())
            {
                output.AddSource($"{symbol.ToDisplayString().Replace('<', '_').Replace('>', '_')}.MethodName.g.cs", Generate(symbol));
            }
        });
    }

    private static bool DerivesFromGodotObject(INamedTypeSymbol symbol)
    {
        for (var type = symbol.BaseType; type is not null; type = type.BaseType)
        {
            if (type.ToDisplayString() == "Godot.GodotObject")
            {
                return true;
            }
        }

        return false;
    }

    private static string Generate(INamedTypeSymbol symbol)
    {
        // Every ordinary method's name goes in here, whatever its parameter and return types.
        // Godot's own generator leaves out methods whose types it cannot marshal to Variant.
        var methods = symbol.GetMembers().OfType<IMethodSymbol>()
            .Where(method => method.MethodKind == MethodKind.Ordinary)
            .Select(method => method.Name)
            .Distinct();
        var text = new StringBuilder();
        if (!symbol.ContainingNamespace.IsGlobalNamespace)
        {
            text.Append("namespace ").Append(symbol.ContainingNamespace.ToDisplayString()).AppendLine(";");
        }

        text.Append("partial class ").AppendLine(symbol.Name).AppendLine("{");
        text.Append("    public new class MethodName : global::").Append(symbol.BaseType!.ToDisplayString()).AppendLine(".MethodName").AppendLine("    {");
        foreach (var method in methods)
        {
            text.Append("        public static readonly global::Godot.StringName ").Append(method).Append(" = \"").Append(method).AppendLine("\";");
        }

        text.AppendLine("    }").AppendLine("}");
        return text.ToString();
    }
}
