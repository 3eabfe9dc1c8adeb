/*
 * Checks type annotations against the types the language has: any, number, string, bool and none
 * take no element type, list and dict take exactly one, and any of them may be nullable.
 * TypeAnnotations checks one annotation or one function's parameter and return types;
 * AnnotationChecker applies the same checks to every annotation in a script before it runs.
 */
namespace TelteZo.Core;

internal static class TypeAnnotations
{
    /// <summary>
    /// No annotation passes. The element type is checked as well, so list&lt;foo&gt; fails at
    /// foo's span.
    /// </summary>
    public static void Validate(TypeAnnotation? annotation, string code)
    {
        if (annotation is null) return;
        switch (annotation.Name)
        {
            case "any" or "number" or "string" or "bool" or "none":
                if (annotation.Element is not null)
                    throw new TeltezoException(code, $"Type '{annotation.Name}' takes no element type.", annotation.Span);
                break;
            case "list" or "dict":
                if (annotation.Element is null)
                    throw new TeltezoException(code, $"Type '{annotation.Name}' requires one element type, as in {annotation.Name}<T>.", annotation.Span);
                Validate(annotation.Element, code);
                break;
            default:
                throw new TeltezoException(code, $"Unknown type '{annotation.Name}'. Expected any, number, string, bool, none, list<T>, or dict<T>.", annotation.Span);
        }
    }

    /// <summary>
    /// An empty parameterTypes means no parameter is annotated; otherwise it needs one entry per
    /// parameter, null where a parameter has no annotation.
    /// </summary>
    public static void ValidateParameters(IReadOnlyList<string> parameters, IReadOnlyList<TypeAnnotation?> parameterTypes, TypeAnnotation? returnType, SourceSpan span, string code)
    {
        if (parameterTypes.Count != 0 && parameterTypes.Count != parameters.Count)
            throw new TeltezoException(code, $"Parameter types do not match the parameters: expected {parameters.Count}, received {parameterTypes.Count}.", span);
        foreach (var type in parameterTypes) Validate(type, code);
        Validate(returnType, code);
    }
}

internal static class AnnotationChecker
{
    /// <summary>
    /// Throws TL2141 at the first annotation that TypeAnnotations rejects, in source order.
    /// </summary>
    public static void Check(Script script)
    {
        foreach (var statement in script.Statements) Walk(statement);
    }

    /// <summary>
    /// Patterns hold no expressions or annotations, so the walk does not enter them.
    /// </summary>
    private static void Walk(Node? node)
    {
        switch (node)
        {
            case ExportStmt s:
                Walk(s.Declaration);
                break;
            case BindingStmt s:
                TypeAnnotations.Validate(s.Annotation, "TL2141");
                Walk(s.Value);
                break;
            case DestructureStmt s:
                Walk(s.Value);
                break;
            case AssignStmt s:
                Walk(s.Value);
                break;
            case FunctionStmt s:
                TypeAnnotations.ValidateParameters(s.Parameters, s.ParameterTypes, s.ReturnType, s.Span, "TL2141");
                Walk(s.Body);
                break;
            case ReturnStmt s:
                Walk(s.Value);
                break;
            case ExprStmt s:
                Walk(s.Expression);
                break;
            case WhileStmt s:
                Walk(s.Condition);
                Walk(s.Body);
                break;
            case ForStmt s:
                Walk(s.Iterable);
                Walk(s.Body);
                break;
            case UnaryExpr s:
                Walk(s.Right);
                break;
            case BinaryExpr s:
                Walk(s.Left);
                Walk(s.Right);
                break;
            case CallExpr s:
                Walk(s.Callee);
                foreach (var argument in s.Arguments) Walk(argument);
                break;
            case FunctionExpr s:
                TypeAnnotations.ValidateParameters(s.Parameters, s.ParameterTypes, s.ReturnType, s.Span, "TL2141");
                Walk(s.Body);
                break;
            case AwaitExpr s:
                Walk(s.Value);
                break;
            case PipelineExpr s:
                Walk(s.Value);
                Walk(s.Call);
                break;
            case BlockExpr s:
                foreach (var statement in s.Statements) Walk(statement);
                break;
            case IfExpr s:
                Walk(s.Condition);
                Walk(s.Then);
                Walk(s.Else);
                break;
            case ListExpr s:
                foreach (var item in s.Items) Walk(item);
                break;
            case IndexExpr s:
                Walk(s.Target);
                Walk(s.Index);
                break;
            case InterpolationExpr s:
                foreach (var part in s.Parts) Walk(part);
                break;
            case RecordExpr s:
                foreach (var field in s.Fields) Walk(field.Value);
                break;
            case FieldExpr s:
                Walk(s.Target);
                break;
            case WithExpr s:
                Walk(s.Target);
                foreach (var field in s.Fields) Walk(field.Value);
                break;
            case MatchExpr s:
                Walk(s.Subject);
                foreach (var arm in s.Arms)
                {
                    Walk(arm.Guard);
                    Walk(arm.Value);
                }
                break;
        }
    }
}
