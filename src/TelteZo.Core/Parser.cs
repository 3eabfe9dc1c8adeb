/*
 * Builds a Script syntax tree from source text by recursive descent over the lexer's tokens, and
 * then checks the depth of the finished tree. Every parsing method reads and moves one shared
 * cursor, _index, and several flags shape what a token means at that point: the soft-newline
 * depth, whether 'record { ... }' may start a constructor, and whether 'await' is a keyword.
 * Methods that change a flag save the old value and restore it in a finally block, so a failed
 * nested parse leaves the outer state as it was. Each recursive method raises a shared depth
 * counter and throws past 128. Errors are TeltezoExceptions with a code and a flag that says whether
 * reaching the end of input means the user can still type more; IsComplete relies on that flag.
 */
namespace TelteZo.Core;

/// <summary>
/// Its constructor is private, so instances are made only by Parse and by the nested parsers that
/// read template interpolations.
/// </summary>
public sealed class Parser
{
    private readonly List<Token> _tokens;
    private int _index;
    /// <summary>
    /// When this is above zero, newlines are skipped before operators and postfix forms.
    /// Parentheses, brackets, argument lists, record literals and match bodies raise it, and Block
    /// sets it to zero.
    /// </summary>
    private int _softDepth;
    /// <summary>
    /// Counts recursion through Expression, Primary, MatchExpression, MatchPattern, Annotation,
    /// Block and RecordFields, and throws once it passes 128. Interpolation parsers start from the
    /// outer value, so nesting inside templates counts toward the same limit.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Set only for interpolation parsers. Reaching their End never marks an error as incomplete
    /// input, because the template literal around them is already closed.
    /// </summary>
    private bool _isEmbedded;
    /// <summary>
    /// True while parsing the body of an async paw. In that state 'await' is a prefix operator and
    /// can't be used as a name; a plain paw nested inside sets it back to false.
    /// </summary>
    private bool _asyncContext;
    // Control-flow conditions and match subjects reject 'record { ... }' constructors so a following brace
    // stays attached to the surrounding control flow.
    private bool _allowRecordConstructor = true;

    /// <summary>
    /// Reserved words can never be names. 'async', 'await', 'with', 'record' and 'dict' are not in
    /// this set: they act as keywords only where the code tests for them and are ordinary
    /// identifiers everywhere else.
    /// </summary>
    private static readonly HashSet<string> Reserved = new()
    {
        "let", "keep", "paw", "return", "if", "else", "while", "for", "in", "break", "continue",
        "true", "false", "none", "and", "or", "not", "match", "use", "as", "export"
    };

    private Parser(IReadOnlyList<Token> tokens, int depth = 0)
    {
        // ToList makes a private list. Annotation overwrites entries in it, so the caller's token
        // list is never changed.
        _tokens = tokens.ToList();
        _depth = depth;
    }

    public static Script Parse(string source, string file = "<input>")
    {
        var parser = new Parser(new Lexer(source, file).Scan());
        var script = new Script(parser.Statements(block: false), new SourceSpan(file, 1, 1, 1));
        // Parsing counts recursion, but left-associative chains are built in a loop. For example,
        // 'a + b + c ...' with 200 terms keeps _depth low yet produces a BinaryExpr about 200
        // levels deep, and this pass rejects it.
        ValidateDepth(script);
        return script;
    }

    /// <summary>
    /// Returns true when the source parses, and also when it fails with an error not marked as
    /// incomplete. A plain syntax error therefore counts as complete and gets reported instead of
    /// waiting for more lines. Only TeltezoException is caught.
    /// </summary>
    public static bool IsComplete(string source)
    {
        try
        {
            Parse(source);
            return true;
        }
        catch (TeltezoException error)
        {
            return !error.IsIncompleteInput;
        }
    }

    private static void ValidateDepth(Script script)
    {
        // Check the nesting depth of the tree without recursion before later passes traverse it.
        var pending = new Stack<(Node node, int depth)>();
        pending.Push((script, 0));
        while (pending.TryPop(out var entry))
        {
            // Each child is pushed one level deeper than its parent, starting from the Script at
            // 0. The first node found deeper than 128 raises TL1002 at that node's span.
            if (entry.depth > 128)
            {
                throw new TeltezoException("TL1002", "Syntax tree nesting limit exceeded (128).", entry.node.Span);
            }
            // Absent children, such as a missing annotation, else branch, guard or return value,
            // are skipped.
            void Enqueue(Node? node)
            {
                if (node is not null)
                {
                    pending.Push((node, entry.depth + 1));
                }
            }
            // Node types with no case here, such as literals, names, break and use statements, and
            // binding, literal and wildcard patterns, are leaves and push nothing.
            switch (entry.node)
            {
                case Script s:
                    foreach (var statement in s.Statements) Enqueue(statement);
                    break;
                case ExportStmt s:
                    Enqueue(s.Declaration);
                    break;
                case BindingStmt s:
                    Enqueue(s.Annotation);
                    Enqueue(s.Value);
                    break;
                case DestructureStmt s:
                    Enqueue(s.Pattern);
                    Enqueue(s.Value);
                    break;
                case AssignStmt s:
                    Enqueue(s.Value);
                    break;
                case FunctionStmt s:
                    foreach (var annotation in s.ParameterTypes) Enqueue(annotation);
                    Enqueue(s.ReturnType);
                    Enqueue(s.Body);
                    break;
                case ReturnStmt s:
                    Enqueue(s.Value);
                    break;
                case ExprStmt s:
                    Enqueue(s.Expression);
                    break;
                case WhileStmt s:
                    Enqueue(s.Condition);
                    Enqueue(s.Body);
                    break;
                case ForStmt s:
                    Enqueue(s.Iterable);
                    Enqueue(s.Body);
                    break;
                case UnaryExpr s:
                    Enqueue(s.Right);
                    break;
                case BinaryExpr s:
                    Enqueue(s.Left);
                    Enqueue(s.Right);
                    break;
                case CallExpr s:
                    Enqueue(s.Callee);
                    foreach (var argument in s.Arguments) Enqueue(argument);
                    break;
                case FunctionExpr s:
                    foreach (var annotation in s.ParameterTypes) Enqueue(annotation);
                    Enqueue(s.ReturnType);
                    Enqueue(s.Body);
                    break;
                case AwaitExpr s:
                    Enqueue(s.Value);
                    break;
                case TypeAnnotation s:
                    Enqueue(s.Element);
                    break;
                case PipelineExpr s:
                    Enqueue(s.Value);
                    Enqueue(s.Call);
                    break;
                case BlockExpr s:
                    foreach (var statement in s.Statements) Enqueue(statement);
                    break;
                case IfExpr s:
                    Enqueue(s.Condition);
                    Enqueue(s.Then);
                    Enqueue(s.Else);
                    break;
                case ListExpr s:
                    foreach (var item in s.Items) Enqueue(item);
                    break;
                case IndexExpr s:
                    Enqueue(s.Target);
                    Enqueue(s.Index);
                    break;
                case InterpolationExpr s:
                    foreach (var part in s.Parts) Enqueue(part);
                    break;
                case RecordField s:
                    Enqueue(s.Value);
                    break;
                case RecordExpr s:
                    foreach (var field in s.Fields) Enqueue(field);
                    break;
                case FieldExpr s:
                    Enqueue(s.Target);
                    break;
                case WithExpr s:
                    Enqueue(s.Target);
                    foreach (var field in s.Fields) Enqueue(field);
                    break;
                case MatchExpr s:
                    Enqueue(s.Subject);
                    foreach (var arm in s.Arms) Enqueue(arm);
                    break;
                case MatchArm s:
                    Enqueue(s.Pattern);
                    Enqueue(s.Guard);
                    Enqueue(s.Value);
                    break;
                case RecordPattern s:
                    foreach (var field in s.Fields) Enqueue(field);
                    break;
                case DictionaryPattern s:
                    foreach (var field in s.Fields) Enqueue(field);
                    break;
                case ListPattern s:
                    foreach (var item in s.Items) Enqueue(item);
                    Enqueue(s.RestCapture);
                    break;
                case AlternativePattern s:
                    foreach (var alternative in s.Alternatives) Enqueue(alternative);
                    break;
                case PatternField s:
                    Enqueue(s.Pattern);
                    break;
            }
        }
    }

    /// <summary>
    /// With block false this reads up to End. With block true it stops before '}' and leaves that
    /// brace for Block's Expect. A 'use' is accepted only while every statement before it was also
    /// a 'use'.
    /// </summary>
    private List<Stmt> Statements(bool block)
    {
        var result = new List<Stmt>();
        var canUseImports = !block;
        SkipSeparators();
        while (Current.Kind != TokenKind.End && (!block || !At("}")))
        {
            var statement = Statement(topLevel: !block, importsAllowed: canUseImports);
            result.Add(statement);
            if (statement is not UseStmt)
            {
                canUseImports = false;
            }
            if (Current.Kind == TokenKind.End || (block && At("}")))
            {
                break;
            }
            // Two statements on one line need a separator between them, so 'a b' fails here. Runs
            // of newlines and ';' are then skipped together.
            if (!IsSeparator(Current))
            {
                throw Error("Expected a newline or ';' between statements.");
            }
            SkipSeparators();
        }
        return result;
    }

    /// <summary>
    /// Dispatches on the leading keyword. topLevel is true only for direct calls from the top-level
    /// statement list; the nested call for an exported declaration passes false, so 'export export
    /// ...' fails.
    /// </summary>
    private Stmt Statement(bool topLevel = false, bool importsAllowed = false)
    {
        var start = Current;
        if (Match("use"))
        {
            if (!topLevel)
            {
                throw new TeltezoException("TL1009", "'use' is only allowed at the top level of a file.", start.Span);
            }
            if (!importsAllowed)
            {
                throw new TeltezoException("TL1009", "'use' is only allowed at the beginning of a file, before other statements.", start.Span);
            }
            SkipNewlines();
            if (Current.Kind != TokenKind.String)
            {
                throw Required("TL1009", "A 'use' path must be an ordinary string literal.");
            }
            var path = (string)Advance().Value!;
            SkipNewlines();
            if (!Match("as"))
            {
                throw Required("TL1009", "Expected 'as' after the module path.");
            }
            SkipNewlines();
            // The alias must be an identifier that isn't reserved.
            if (Current.Kind != TokenKind.Identifier || Reserved.Contains(Current.Text))
            {
                throw Required("TL1009", "Expected an alias name after 'as'.");
            }
            return new UseStmt(path, Advance().Text, start.Span);
        }
        if (Match("export"))
        {
            if (!topLevel)
            {
                throw new TeltezoException("TL1009", "'export' is only allowed at the top level of a file.", start.Span);
            }
            SkipNewlines();
            if (!At("paw") && !At("keep") && !(At("async") && Look(1).Text == "paw"))
            {
                throw Required("TL1009", "Only 'paw' functions and 'keep' bindings can be exported.");
            }
            // This call uses the default arguments, so the exported declaration is parsed as a
            // non-top-level statement.
            var declaration = Statement();
            if (declaration is DestructureStmt)
            {
                throw new TeltezoException("TL1009", "Destructuring declarations cannot be exported; export a named keep binding instead.", start.Span);
            }
            return new ExportStmt(declaration, start.Span);
        }

        if (Match("let") || Match("keep"))
        {
            // A pattern replaces the name when '{', '[' or 'dict {' follows the keyword. The empty
            // set passed in collects bindings, so 'let [a, a] = xs' fails as a duplicate.
            if (At("{") || At("[") || (At("dict") && Look(1).Text == "{"))
            {
                var pattern = MatchPattern([]);
                Expect("=");
                SkipNewlines();
                // start is the 'let' or 'keep' token that was just matched, so its text decides
                // whether the binding is a keep binding.
                return new DestructureStmt(pattern, start.Text == "keep", Expression(), start.Span);
            }

            var name = Name("Expected a variable name.");
            var annotation = Match(":") ? Annotation() : null;
            Expect("=");
            SkipNewlines();
            return new BindingStmt(name.Text, start.Text == "keep", Expression(), start.Span) { Annotation = annotation };
        }
        // 'paw name(' declares a function. 'paw(', even with newlines between, is an anonymous
        // function, and the line falls through to the expression statement below. Offset 2 skips
        // the 'async' token.
        if ((At("paw") && !PawHasAnonymousParameters()) || (At("async") && Look(1).Text == "paw" && !PawHasAnonymousParameters(2)))
        {
            var isAsync = Match("async");
            // Consumes 'paw'; 'async' was already taken by the Match above.
            Advance();
            var name = Name("Expected a function name after 'paw'.");
            var savedAsyncContext = _asyncContext;
            _asyncContext = isAsync;
            try
            {
                var parameters = Parameters(out var signature);
                var returnType = Match(":") ? Annotation() : null;
                SkipNewlines();
                return new FunctionStmt(name.Text, parameters, Block(), start.Span) { ParameterTypes = signature, ReturnType = returnType, IsAsync = isAsync };
            }
            finally
            {
                _asyncContext = savedAsyncContext;
            }
        }
        if (Match("return"))
        {
            // A bare 'return' is one followed by a separator, '}' or End; anything else is parsed
            // as its value.
            return new ReturnStmt(IsSeparator(Current) || At("}") || Current.Kind == TokenKind.End ? null : Expression(), start.Span);
        }
        if (Match("while"))
        {
            // The condition is parsed without record constructors. The SkipNewlines lets the
            // body's brace start on the next line.
            var condition = ControlExpression();
            SkipNewlines();
            return new WhileStmt(condition, Block(), start.Span);
        }
        if (Match("for"))
        {
            var name = Name("Expected an iteration variable.").Text;
            Expect("in");
            SkipNewlines();
            var iterable = ControlExpression();
            SkipNewlines();
            return new ForStmt(name, iterable, Block(), start.Span);
        }
        if (Match("break")) return new BreakStmt(start.Span);
        if (Match("continue")) return new ContinueStmt(start.Span);
        // Simple assignment needs an identifier followed directly by '='. '==' is a separate
        // token, so 'x == y' goes on to the expression path.
        if (Current.Kind == TokenKind.Identifier && !Reserved.Contains(Current.Text) && Look(1).Text == "=")
        {
            Advance();
            Advance();
            SkipNewlines();
            return new AssignStmt(start.Text, Expression(), start.Span);
        }
        var expression = Expression();
        // 'a.b = 1' parses 'a.b' as an expression and stops at '='. That case is reported here
        // with TL1004 rather than as a missing separator.
        if (expression is FieldExpr && At("="))
        {
            throw new TeltezoException("TL1004", "Record fields and module exports are immutable. For records, create an updated record with 'with { field: value }'; module exports cannot be updated.", expression.Span);
        }
        return new ExprStmt(expression, start.Span);
    }

    /// <summary>
    /// Works by precedence climbing: parse an operand and its postfix forms, then consume operators
    /// whose precedence is at least the minimum. Each right operand is parsed with precedence + 1,
    /// which makes operators left-associative. For 'a - b - c', the right side of the first '-' is
    /// Expression(8); it stops at the second '-' because 7 &lt; 8, giving (a - b) - c.
    /// </summary>
    private Expr Expression(int minimumPrecedence = 1)
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Expression nesting limit exceeded (128).", canContinue: false);
        }
        try
        {
        SoftNewlines();
        Expr left;
        if (_asyncContext && Match("await"))
        {
            var span = _tokens[_index - 1].Span;
            SkipNewlines();
            // The operand is parsed with minimum 9, above every binary operator, so 'await x + 1'
            // is (await x) + 1.
            left = new AwaitExpr(Expression(minimumPrecedence: Precedence("*") + 1), span);
        }
        else if (At("-") || At("+") || At("not"))
        {
            var op = Advance();
            SkipNewlines();
            // Because the operand's minimum is 9, '-a * b' is (-a) * b, while postfix forms still
            // bind tighter: '-a.b' negates a.b.
            left = new UnaryExpr(op.Text, Expression(minimumPrecedence: Precedence("*") + 1), op.Span);
        }
        else left = Primary();
        left = Postfix(left);

        while (true)
        {
            SoftNewlines();
            // Only the outermost level, where the minimum is 1, looks past newlines for '|>'. This
            // lets a pipeline continue on the next line outside parentheses; right operands,
            // parsed with a minimum of 2 or more, don't do this.
            if (minimumPrecedence == 1)
            {
                PipelineNewlines();
            }
            var precedence = Precedence(Current.Text);
            // Tokens that aren't binary operators have precedence 0, so they always end the loop.
            if (precedence < minimumPrecedence) break;
            var op = Advance();
            SkipNewlines();
            var right = Expression(precedence + 1);
            if (op.Text == "|>")
            {
                // The right side is parsed at precedence 2, so 'xs |> f() |> g()' nests from left
                // to right and each step must be a call.
                if (right is not CallExpr call) throw new TeltezoException("TL1010", "The right side of '|>' must be a call, such as list.map(paw(item) { item * 2 }).", op.Span);
                left = new PipelineExpr(left, call, op.Span);
            }
            else left = new BinaryExpr(left, op.Text, right, op.Span);
        }
        return left;
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>
    /// Counts its own depth level, so every nested parenthesis or 'else if' raises the counter.
    /// </summary>
    private Expr Primary()
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Expression nesting limit exceeded (128).", canContinue: false);
        }
        try
        {
        return PrimaryCore();
        }
        finally
        {
            _depth--;
        }
    }

    private Expr PrimaryCore()
    {
        var token = Current;
        if (token.Kind is TokenKind.Number or TokenKind.String)
        {
            Advance();
            return new LiteralExpr(token.Value, token.Span);
        }
        if (token.Kind == TokenKind.Template)
        {
            Advance();
            var parts = new List<Expr>();
            // A template token's Value holds its parts. Text parts become literals, and each
            // embedded part is parsed by a fresh Parser over that part's own tokens.
            foreach (var part in (IReadOnlyList<TemplatePart>)token.Value!)
            {
                if (part.Text is not null)
                {
                    parts.Add(new LiteralExpr(part.Text, part.Span));
                }
                else
                {
                    // The nested parser inherits the depth and async state. It starts with soft
                    // depth 1 so newlines inside the interpolation are allowed, and it is marked
                    // as embedded for error reporting.
                    var parser = new Parser(part.Tokens, _depth) { _softDepth = 1, _isEmbedded = true, _asyncContext = _asyncContext };
                    var expression = parser.Expression();
                    parser.SkipNewlines();
                    // Exactly one expression is allowed, so an interpolation holding 'a b' fails
                    // here.
                    if (parser.Current.Kind != TokenKind.End)
                    {
                        throw parser.Error("Expected one expression inside interpolation.");
                    }
                    parts.Add(expression);
                }
            }
            return new InterpolationExpr(parts, token.Span);
        }
        if (Match("true")) return new LiteralExpr(true, token.Span);
        if (Match("false")) return new LiteralExpr(false, token.Span);
        if (Match("none")) return new LiteralExpr(null, token.Span);
        if (At("paw") || (At("async") && Look(1).Text == "paw"))
        {
            var isAsync = Match("async");
            Expect("paw");
            SkipNewlines();
            var savedAsyncContext = _asyncContext;
            _asyncContext = isAsync;
            try
            {
                var parameters = Parameters(out var signature);
                var returnType = Match(":") ? Annotation() : null;
                SkipNewlines();
                return new FunctionExpr(parameters, Block(), token.Span) { ParameterTypes = signature, ReturnType = returnType, IsAsync = isAsync };
            }
            finally
            {
                _asyncContext = savedAsyncContext;
            }
        }
        if (Match("match")) return MatchExpression(token.Span);
        if (Match("if"))
        {
            var condition = ControlExpression();
            SkipNewlines();
            var thenBlock = Block();
            Expr? elseBranch = null;
            var rememberedIf = _index;
            SkipNewlines();
            if (Match("else"))
            {
                SkipNewlines();
                // 'else if' parses the nested if through Primary, which yields an IfExpr as the
                // else branch; otherwise the else branch must be a block.
                elseBranch = At("if") ? Primary() : Block();
            }
            else _index = rememberedIf;
            return new IfExpr(condition, thenBlock, elseBranch, token.Span);
        }
        if (token.Kind == TokenKind.Identifier && token.Text == "record" && _allowRecordConstructor && Look(1).Text == "{")
        {
            Advance();
            return new RecordExpr(RecordFields(allowShorthand: true), token.Span);
        }
        if (At("{"))
        {
            // A bare '{' is a record literal only when the first token after it, past any
            // newlines, is an identifier followed by ':'. '{}' and '{ x }' are blocks, and bare
            // record literals accept no shorthand fields.
            if (!LooksLikeRecord()) return Block();
            return new RecordExpr(RecordFields(), token.Span);
        }
        if (Match("("))
        {
            _softDepth++;
            var savedAllowRecordConstructor = _allowRecordConstructor;
            // Inside parentheses record constructors are allowed again, so 'if (record { a: 1 })
            // == r { ... }' works.
            _allowRecordConstructor = true;
            try
            {
                var expression = Expression();
                SkipNewlines();
                Expect(")");
                return expression;
            }
            finally
            {
                _softDepth--;
                _allowRecordConstructor = savedAllowRecordConstructor;
            }
        }
        if (Match("["))
        {
            return new ListExpr(CommaExpressions("]"), token.Span);
        }
        // Any other identifier that isn't reserved becomes a name, including 'with', 'record',
        // 'dict', 'async', and 'await' outside async functions.
        if (token.Kind == TokenKind.Identifier && !Reserved.Contains(token.Text))
        {
            Advance();
            return new NameExpr(token.Text, token.Span);
        }
        throw Error($"Expected an expression, found {Describe(token)}.");
    }

    /// <summary>
    /// Applies calls, indexing, field access and 'with' updates left to right, so 'a.b(c)[0]' nests
    /// outward from 'a'. SoftNewlines lets a chain continue on the next line inside brackets;
    /// outside them, a newline ends it.
    /// </summary>
    private Expr Postfix(Expr expression)
    {
        while (true)
        {
            SoftNewlines();
            if (Match("("))
            {
                expression = new CallExpr(expression, CommaExpressions(")"), expression.Span);
            }
            else if (Match("["))
            {
                _softDepth++;
                var savedAllowRecordConstructor = _allowRecordConstructor;
                _allowRecordConstructor = true;
                try
                {
                    var index = Expression();
                    SkipNewlines();
                    Expect("]");
                    expression = new IndexExpr(expression, index, expression.Span);
                }
                finally
                {
                    _softDepth--;
                    _allowRecordConstructor = savedAllowRecordConstructor;
                }
            }
            else if (Match("."))
            {
                var name = FieldName();
                expression = new FieldExpr(expression, name.Text, name.Span);
            }
            else if (Current.Kind == TokenKind.Identifier && At("with") && WithHasFields())
            {
                var with = Advance();
                SkipNewlines();
                expression = new WithExpr(expression, RecordFields(allowShorthand: true), with.Span);
            }
            else break;
        }
        return expression;
    }

    private MatchExpr MatchExpression(SourceSpan span)
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Match nesting limit exceeded (128).", canContinue: false);
        }
        var savedSoftDepth = _softDepth;
        var savedAllowRecordConstructor = _allowRecordConstructor;
        try
        {
            SkipNewlines();
            // The subject is parsed without record constructors, so the '{' after it opens the
            // arms.
            var subject = ControlExpression();
            SkipNewlines();
            Expect("{");
            _softDepth++;
            _allowRecordConstructor = true;
            SkipNewlines();
            var result = new List<MatchArm>();
            while (!At("}"))
            {
                if (Current.Kind == TokenKind.End) throw Error("Expected '}' to close the match expression.");
                // An unguarded '_' arm followed by another arm is rejected at the start of that
                // later arm.
                if (result.Count > 0 && result[^1] is { Pattern: WildcardPattern, Guard: null })
                {
                    throw new TeltezoException("TL1005", "An unguarded '_' fallback must be the last match arm.", Current.Span);
                }
                // Each arm gets a fresh binding set, so duplicate names are checked only within
                // one pattern, and the guard and value may use them.
                var pattern = MatchPattern([]);
                SkipNewlines();
                // Catches arms such as 'x + 1 => ...' before looking for a guard or '=>'.
                RejectPatternExpression();
                Expr? guard = null;
                if (Match("if"))
                {
                    SkipNewlines();
                    guard = Expression();
                    SkipNewlines();
                }
                if (!Match("=>")) throw Required("TL1005", "Expected '=>' after the match pattern or guard.");
                SkipNewlines();
                var value = Expression();
                result.Add(new MatchArm(pattern, guard, value, pattern.Span));
                SkipNewlines();
                if (At("}")) break;
                if (!Match(",")) throw Required("TL1005", "Expected ',' between match arms.");
                SkipNewlines();
            }
            var close = Expect("}");
            // An empty match fails here too, reported at the closing brace.
            if (result.Count == 0 || result[^1] is not { Pattern: WildcardPattern, Guard: null })
            {
                throw new TeltezoException("TL1005", "A match expression requires a final unguarded '_' fallback arm.", close.Span);
            }
            return new MatchExpr(subject, result, span);
        }
        finally
        {
            // The saved values are restored directly rather than undoing each change, which also
            // covers the paths that threw.
            _softDepth = savedSoftDepth;
            _allowRecordConstructor = savedAllowRecordConstructor;
            _depth--;
        }
    }

    /// <summary>
    /// Parses one atom, then optional '|' alternatives, all of which must be literals. '1 | 2 |
    /// "a"' becomes an AlternativePattern of three LiteralPatterns; 'x | 1' is rejected because x
    /// is a BindingPattern.
    /// </summary>
    private Pattern MatchPattern(HashSet<string> bindings)
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Pattern nesting limit exceeded (128).", canContinue: false);
        }
        try
        {
        var pattern = PatternAtom(bindings);
        SkipNewlines();
        if (!At("|")) return pattern;
        if (pattern is not LiteralPattern first)
        {
            throw new TeltezoException("TL1006", "Alternative patterns may contain only literals, without captures or wildcards.", pattern.Span);
        }
        var alternatives = new List<LiteralPattern> { first };
        while (Match("|"))
        {
            var next = PatternAtom(bindings);
            if (next is not LiteralPattern literal)
            {
                throw new TeltezoException("TL1006", "Alternative patterns may contain only literals, without captures or wildcards.", next.Span);
            }
            alternatives.Add(literal);
            SkipNewlines();
        }
        return new AlternativePattern(alternatives, pattern.Span);
        }
        finally
        {
            _depth--;
        }
    }

    private Pattern PatternAtom(HashSet<string> bindings)
    {
        SkipNewlines();
        var token = Current;
        if (token.Kind is TokenKind.Number or TokenKind.String)
        {
            Advance();
            return new LiteralPattern(token.Value, token.Span);
        }
        if (At("+") || At("-"))
        {
            Advance();
            SkipNewlines();
            if (Current.Kind != TokenKind.Number)
            {
                throw Required("TL1006", "A signed pattern must contain a numeric literal.");
            }
            var number = Advance();
            // The sign is applied to the number's value, cast to double: '-3' gives
            // LiteralPattern(-3.0) and '+3' gives 3.0.
            return new LiteralPattern(token.Text == "-" ? -(double)number.Value! : (double)number.Value!, token.Span);
        }
        if (Match("true")) return new LiteralPattern(true, token.Span);
        if (Match("false")) return new LiteralPattern(false, token.Span);
        if (Match("none")) return new LiteralPattern(null, token.Span);
        // '_' is matched before the identifier case, so it never becomes a BindingPattern.
        if (Match("_")) return new WildcardPattern(token.Span);
        // Keys must be string literals and are checked for duplicates by ordinal comparison. A
        // trailing comma is accepted because the loop checks for '}' again after each comma.
        if (At("dict") && Look(1).Text == "{")
        {
            Advance();
            Expect("{");
            SkipNewlines();
            var fields = new List<PatternField>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (!At("}"))
            {
                if (Current.Kind != TokenKind.String) throw Required("TL1006", "Dictionary pattern keys must be ordinary string literals.");
                var key = Advance();
                var name = (string)key.Value!;
                if (!seen.Add(name)) throw new TeltezoException("TL1007", $"Duplicate dictionary pattern key '{name}'.", key.Span);
                SkipNewlines();
                Expect(":");
                fields.Add(new PatternField(name, MatchPattern(bindings), key.Span));
                SkipNewlines();
                RejectPatternExpression();
                if (At("}")) break;
                Expect(",");
                SkipNewlines();
            }
            Expect("}");
            return new DictionaryPattern(fields, token.Span);
        }
        // A field alone binds a variable of the same name; 'field: pattern' nests a pattern.
        // Bindings from nested patterns share the same set.
        if (Match("{"))
        {
            SkipNewlines();
            var fields = new List<PatternField>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (!At("}"))
            {
                var name = FieldName();
                if (!seen.Add(name.Text)) throw new TeltezoException("TL1007", $"Duplicate record pattern field '{name.Text}'.", name.Span);
                SkipNewlines();
                Pattern pattern;
                if (Match(":")) pattern = MatchPattern(bindings);
                else
                {
                    if (!IsPatternBindingName(name.Text))
                    {
                        // Marked incomplete when at End, because input that ends right after a
                        // reserved field name could still be completed with ': pattern'.
                        throw new TeltezoException("TL1006", "A shorthand pattern field must be a non-reserved binding name other than '_'; use an explicit field pattern instead.", name.Span) { IsIncompleteInput = Current.Kind == TokenKind.End && !_isEmbedded };
                    }
                    AddPatternBinding(name, bindings);
                    pattern = new BindingPattern(name.Text, name.Span);
                }
                fields.Add(new PatternField(name.Text, pattern, name.Span));
                SkipNewlines();
                RejectPatternExpression();
                if (At("}")) break;
                Expect(",");
                SkipNewlines();
            }
            Expect("}");
            return new RecordPattern(fields, token.Span);
        }
        if (Match("["))
        {
            var items = new List<Pattern>();
            var rest = false;
            BindingPattern? restCapture = null;
            SkipNewlines();
            while (!At("]"))
            {
                // '..' or '..name' marks the rest of the list and must come last, with an optional
                // trailing comma. '[first, ..rest]' gives items [first], rest true and RestCapture
                // 'rest'; a bare '..' sets rest without a capture.
                if (Match(".."))
                {
                    rest = true;
                    SkipNewlines();
                    if (Current.Kind == TokenKind.Identifier)
                    {
                        var restBinding = Name("Expected a binding name after '..'.");
                        if (!IsPatternBindingName(restBinding.Text))
                        {
                            throw new TeltezoException("TL1006", "A rest capture requires a binding name other than '_'.", restBinding.Span);
                        }
                        AddPatternBinding(restBinding, bindings);
                        restCapture = new BindingPattern(restBinding.Text, restBinding.Span);
                        SkipNewlines();
                    }
                    if (Match(","))
                    {
                        SkipNewlines();
                    }
                    if (At("]")) break;
                    throw Required("TL1006", "A list rest marker or capture must be last.");
                }
                items.Add(MatchPattern(bindings));
                SkipNewlines();
                RejectPatternExpression();
                if (At("]")) break;
                Expect(",");
                SkipNewlines();
            }
            Expect("]");
            return new ListPattern(items, rest, token.Span) { RestCapture = restCapture };
        }
        if (token.Kind == TokenKind.Identifier && !Reserved.Contains(token.Text))
        {
            Advance();
            AddPatternBinding(token, bindings);
            return new BindingPattern(token.Text, token.Span);
        }
        throw Required("TL1006", "Expected a literal, '_', binding name, record pattern, or list pattern.");
    }

    /// <summary>
    /// One set is shared across a whole pattern, including nested record, dictionary and list
    /// patterns, so a name may be bound only once per pattern.
    /// </summary>
    private void AddPatternBinding(Token token, HashSet<string> bindings)
    {
        if (_asyncContext && token.Text == "await")
        {
            throw new TeltezoException("TL1006", "'await' cannot be captured as a name inside an async function.", token.Span);
        }
        if (!bindings.Add(token.Text))
        {
            throw new TeltezoException("TL1008", $"Duplicate pattern binding '{token.Text}'.", token.Span);
        }
    }

    /// <summary>
    /// True for a non-empty string whose first character is a letter or '_' and whose other
    /// characters are letters, digits or '_'. char.IsLetter accepts any Unicode letter.
    /// </summary>
    internal static bool IsIdentifierName(string name)
    {
        return !string.IsNullOrEmpty(name) &&
               (char.IsLetter(name[0]) || name[0] == '_') &&
               name.All(character => char.IsLetterOrDigit(character) || character == '_');
    }

    internal static bool IsPatternBindingName(string name)
    {
        return IsIdentifierName(name) && name != "_" && !Reserved.Contains(name);
    }

    private void RejectPatternExpression()
    {
        // Binary operators, calls, indexing, field access and '=' may not follow a pattern. '=>',
        // ',' and '|' have precedence 0, so they pass.
        if (Precedence(Current.Text) > 0 || At("(") || At("[") || At(".") || At("="))
            throw new TeltezoException("TL1006", "Patterns cannot contain expressions; use 'if' for a guard.", Current.Span);
    }

    /// <summary>
    /// Handles empty lists and trailing commas. Raising the soft depth and allowing record
    /// constructors lets an argument list span several lines and contain record literals even
    /// inside a condition.
    /// </summary>
    private List<Expr> CommaExpressions(string end)
    {
        _softDepth++;
        var savedAllowRecordConstructor = _allowRecordConstructor;
        _allowRecordConstructor = true;
        try
        {
            var expressions = new List<Expr>();
            SkipNewlines();
            while (!At(end))
            {
                expressions.Add(Expression());
                SkipNewlines();
                if (At(end)) break;
                Expect(",");
                SkipNewlines();
            }
            Expect(end);
            return expressions;
        }
        finally
        {
            _softDepth--;
            _allowRecordConstructor = savedAllowRecordConstructor;
        }
    }

    /// <summary>
    /// Looks past newlines after 'paw' (or 'async paw' with offset 2); a '(' there means the
    /// function has no name.
    /// </summary>
    private bool PawHasAnonymousParameters(int offset = 1)
    {
        while (Look(offset).Kind == TokenKind.Newline) offset++;
        return Look(offset).Text == "(";
    }

    /// <summary>
    /// annotations is empty when no parameter is annotated; otherwise it has one entry per
    /// parameter, null where there is no annotation. For example, 'paw f(a, b: number)' gives
    /// [null, number].
    /// </summary>
    private List<string> Parameters(out IReadOnlyList<TypeAnnotation?> annotations)
    {
        Expect("(");
        var parameters = new List<string>();
        var types = new List<TypeAnnotation?>();
        SkipNewlines();
        while (!At(")"))
        {
            parameters.Add(Name("Expected a parameter name.").Text);
            types.Add(Match(":") ? Annotation() : null);
            SkipNewlines();
            if (At(")")) break;
            Expect(",");
            SkipNewlines();
        }
        Expect(")");
        // Skipping newlines after ')' lets the return type or the body start on the next line.
        SkipNewlines();
        annotations = types.Any(type => type is not null) ? types.AsReadOnly() : Array.Empty<TypeAnnotation?>();
        return parameters;
    }
    /// <summary>
    /// Accepts only the listed type names. list and dict require one element type in '&lt;...&gt;',
    /// and a trailing '?' is stored as a flag on the annotation.
    /// </summary>
    private TypeAnnotation Annotation()
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Type annotation nesting limit exceeded (128).", canContinue: false);
        }
        try
        {
        SkipNewlines();
        if (Current.Kind != TokenKind.Identifier)
        {
            throw Required("TL1013", "Expected a type annotation.");
        }
        var name = Advance();
        if (name.Text is not ("any" or "number" or "string" or "bool" or "none" or "list" or "dict"))
        {
            throw new TeltezoException("TL1013", $"Unknown type '{name.Text}'. Expected any, number, string, bool, none, list<T>, or dict<T>.", name.Span);
        }
        TypeAnnotation? element = null;
        if (name.Text is "list" or "dict")
        {
            Expect("<");
            element = Annotation();
            SkipNewlines();
            // The lexer can read '>=' as one token, as in 'let xs: list<number>= []'. That token
            // is rewritten in place as '=' one column later, without advancing, so the '>' counts
            // as consumed and Statement's Expect("=") takes the rest.
            if (At(">="))
            {
                var first = Current;
                _tokens[_index] = new Token(TokenKind.Operator, "=", null, first.Span with { Column = first.Span.Column + 1, Length = 1 });
            }
            else
            {
                Expect(">");
            }
        }
        return new TypeAnnotation(name.Text, element, Match("?"), name.Span);
        }
        finally
        {
            _depth--;
        }
    }

    private void PipelineNewlines()
    {
        if (Current.Kind != TokenKind.Newline) return;
        var offset = 0;
        while (Look(offset).Kind == TokenKind.Newline) offset++;
        // The newlines are skipped only when '|>' follows them; otherwise they stay and end the
        // statement.
        if (Look(offset).Text == "|>") SkipNewlines();
    }

    /// <summary>
    /// Resets the soft depth to zero so statements inside a block still split at newlines, even
    /// when the block belongs to a function literal passed inside parentheses. Record constructors
    /// are allowed again inside the block.
    /// </summary>
    private BlockExpr Block()
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Block nesting limit exceeded (128).", canContinue: false);
        }
        var savedSoftDepth = _softDepth;
        var savedAllowRecordConstructor = _allowRecordConstructor;
        _softDepth = 0;
        _allowRecordConstructor = true;
        try
        {
        var open = Expect("{");
        var statements = Statements(block: true);
        Expect("}");
        return new BlockExpr(statements, open.Span);
        }
        finally
        {
            _softDepth = savedSoftDepth;
            _allowRecordConstructor = savedAllowRecordConstructor;
            _depth--;
        }
    }

    private Expr ControlExpression()
    {
        var savedAllowRecordConstructor = _allowRecordConstructor;
        _allowRecordConstructor = false;
        try
        {
            return Expression();
        }
        finally
        {
            _allowRecordConstructor = savedAllowRecordConstructor;
        }
    }

    private bool LooksLikeRecord()
    {
        var offset = 1;
        while (Look(offset).Kind == TokenKind.Newline) offset++;
        // '{' followed by 'name:' counts as a record literal; any other first token makes it a
        // block.
        return Look(offset).Kind == TokenKind.Identifier && Look(offset + 1).Text == ":";
    }

    private bool WithHasFields()
    {
        var offset = 1;
        while (Look(offset).Kind == TokenKind.Newline) offset++;
        return Look(offset).Text == "{";
    }

    private Token FieldName()
    {
        if (Current.Kind != TokenKind.Identifier) throw Error("Expected a record field name.");
        return Advance();
    }

    /// <summary>
    /// Reads '{ field: expr, ... }'. When allowShorthand is set, a bare field name means a NameExpr
    /// of that name, so 'record { x, y: 2 }' gives x: x and y: 2. A repeated field name fails with
    /// TL1003.
    /// </summary>
    private List<RecordField> RecordFields(bool allowShorthand = false)
    {
        _depth++;
        if (_depth > 128)
        {
            throw Error("Record nesting limit exceeded (128).", canContinue: false);
        }
        var savedSoftDepth = _softDepth;
        var savedAllowRecordConstructor = _allowRecordConstructor;
        _softDepth++;
        _allowRecordConstructor = true;
        try
        {
        Expect("{");
        SkipNewlines();
        var fields = new List<RecordField>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        while (!At("}"))
        {
            var name = FieldName();
            if (!names.Add(name.Text)) throw new TeltezoException("TL1003", $"Duplicate record field '{name.Text}'.", name.Span);
            if (Match(":"))
            {
                SkipNewlines();
                fields.Add(new RecordField(name.Text, Expression(), name.Span));
            }
            else if (allowShorthand && !Reserved.Contains(name.Text) && (!_asyncContext || name.Text != "await"))
            {
                fields.Add(new RecordField(name.Text, new NameExpr(name.Text, name.Span), name.Span));
            }
            else
            {
                throw Error("Expected ':' and a field value; shorthand requires an ordinary binding name in record { ... } or with { ... }.");
            }
            SkipNewlines();
            if (At("}")) break;
            Expect(",");
            SkipNewlines();
        }
        Expect("}");
        return fields;
        }
        finally
        {
            _softDepth = savedSoftDepth;
            _allowRecordConstructor = savedAllowRecordConstructor;
            _depth--;
        }
    }

    /// <summary>
    /// Higher numbers bind tighter. 0 marks a token that is not a binary operator, which both
    /// Expression and RejectPatternExpression depend on.
    /// </summary>
    private static int Precedence(string op) => op switch
            {
            "|>" => 1,
            "or" => 2,
            "and" => 3,
            "==" or "!=" => 4,
            "<" or "<=" or ">" or ">=" => 5,
            "..<" => 6,
            "+" or "-" => 7,
            "*" or "/" or "%" => 8,
            _ => 0
        };

    private Token Name(string message)
    {
        // Also rejects 'await' as a name inside async functions, where it is an operator.
        if (Current.Kind != TokenKind.Identifier || Reserved.Contains(Current.Text) || (_asyncContext && Current.Text == "await")) throw Error(message);
        return Advance();
    }

    private Token Expect(string text)
    {
        if (!At(text)) throw Error($"Expected '{text}', found {Describe(Current)}.");
        return Advance();
    }

    private Token Current => Look(0);
    /// <summary>
    /// Offsets past the end are clamped to the last token, so looking ahead never goes out of range
    /// and returns the final token.
    /// </summary>
    private Token Look(int offset) => _tokens[Math.Min(_index + offset, _tokens.Count - 1)];
    private bool At(string text) => Current.Text == text;
    private bool Match(string text)
    {
        if (!At(text)) return false;
        Advance();
        return true;
    }

    private Token Advance()
    {
        var token = Current;
        // The cursor never moves past End, so loops that stop on End or on a missing token always
        // finish.
        if (token.Kind != TokenKind.End) _index++;
        return token;
    }

    private void SoftNewlines()
    {
        if (_softDepth > 0) SkipNewlines();
    }

    private void SkipNewlines()
    {
        while (Current.Kind == TokenKind.Newline) Advance();
    }

    private void SkipSeparators()
    {
        while (IsSeparator(Current)) Advance();
    }
    private static bool IsSeparator(Token token) => token.Kind == TokenKind.Newline || token.Text == ";";

    private static string Describe(Token token) => token.Kind switch
    {
        TokenKind.End => "end of input",
        TokenKind.Newline => "a newline",
        _ => $"'{token.Text}'",
    };
    /// <summary>
    /// Keeps the caller's error code and marks the error as incomplete when parsing stopped at End
    /// outside an interpolation.
    /// </summary>
    private TeltezoException Required(string code, string message)
        => new(code, message, Current.Span) { IsIncompleteInput = Current.Kind == TokenKind.End && !_isEmbedded };

    /// <summary>
    /// Uses the generic TL1002 code. Nesting-limit errors pass canContinue false, because typing
    /// more input could never fix them.
    /// </summary>
    private TeltezoException Error(string message, bool canContinue = true)
        => new("TL1002", message, Current.Span) { IsIncompleteInput = canContinue && Current.Kind == TokenKind.End && !_isEmbedded };
}
