/*
 * Computes editor facts for one source file: diagnostics, the names visible at the cursor, member
 * completions after a dot, the symbol under the cursor and the call signature being typed. Analyze
 * loads the file through the module loader, with unsaved editor texts layered over the real module
 * source, and turns load or check failures into diagnostics. When no program is produced, it
 * parses the text alone, or tries Recover. Index walks the resulting tree and records nested
 * scopes as character-offset ranges, with each declared name and the offset from which it is
 * visible. Index.Result maps the cursor's line and column to an offset and answers every query
 * from those scopes and the lexer's tokens.
 */
namespace TelteZo.Core;

/// <summary>Editor analysis facts captured through the exact import/export rules used by the module loader.</summary>
public static class LanguageService
{
    /// <summary>
    /// Limits are checked before any loading: the edited text and each overlay may hold at most
    /// 1,048,576 characters, and at most 256 overlays are accepted. The edited text plus all
    /// overlays may total at most 8,388,608 characters. Line and column are 1-based, and a value
    /// below 1 in either is rejected.
    /// </summary>
    public static EditorAnalysis Analyze(string path, string text, int line, int column, IModuleSource? source = null, IReadOnlyDictionary<string, string>? documents = null, RuntimeHost? host = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > ModuleLoader.MaxSourceLength) throw new ArgumentException("Editor source is too large.");
        if (line < 1 || column < 1) throw new ArgumentOutOfRangeException(nameof(line));
        long retained = text.Length;
        if (documents != null)
        {
            if (documents.Count > 256) throw new ArgumentException("Too many editor document overlays.");
            foreach (var overlay in documents)
            {
                if (string.IsNullOrWhiteSpace(overlay.Key) || overlay.Value == null || overlay.Value.Length > ModuleLoader.MaxSourceLength) throw new ArgumentException("Editor overlays require a source path and bounded source text.");
                // retained starts at the edited text's length, so the total limit counts it too;
                // the first overlay that pushes the sum past the limit raises the error.
                if ((retained += overlay.Value.Length) > ModuleLoader.MaxTotalSourceLength) throw new ArgumentException("Editor document overlays exceed the total source-size limit.");
            }
        }
        source ??= new FileModuleSource();
        host ??= new RuntimeHost();
        // The entry id is path resolved with no importer, and Overlay compares later reads against
        // this id to serve the unsaved text.
        string id = source.Resolve(path, null);
        var overlaySource = new Overlay(source, documents, id, text);
        var diagnostics = new List<EditorDiagnostic>();
        var loader = new ModuleLoader(overlaySource, host);
        ModuleProgram? program = null;
        try { program = loader.Load(id); Resolver.Check(program); }
        catch (TeltezoException e) { diagnostics.Add(new EditorDiagnostic(e.Code, e.Message, e.Span)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { diagnostics.Add(new EditorDiagnostic("EDITOR_SOURCE", e.Message, new SourceSpan(id, 1, 1, 1))); }

        // script is null only when loading failed. The text is then parsed alone, and if that
        // throws, Recover is tried with the cursor position; recovered records whether it produced
        // a script.
        Script? script = program?.Entry.Script;
        bool recovered = false;
        if (script == null)
        {
            try { script = Parser.Parse(text, id); }
            catch (TeltezoException) { script = Recover(text, id, line, column); recovered = script != null; }
        }

        // The Index constructor lexes the text even when no script exists, so token-based answers
        // such as dot context and signatures still work.
        var index = new Index(id, text, host, overlaySource);
        // Partial source must still provide local model facts for the editor, even if the current import rule error prevents program loading.
        if (script != null) index.Build(script);
        return index.Result(line, column, diagnostics, recovered);
    }

    /// <summary>
    /// Parses copies of the text in which broken lines are blanked with spaces, so every span keeps
    /// its line and column, and the brackets still open are closed at the end. When the cursor's
    /// line does not parse alone, it is taken for the statement being typed and blanked first on an
    /// error at or after it; otherwise the nearest line at or above the error that still holds text
    /// is blanked. Gives up with null after 32 attempts or when no statement is left.
    /// </summary>
    private static Script? Recover(string text, string id, int line, int column)
    {
        var chars = text.ToCharArray();
        string Closed(string source)
        {
            var open = new Stack<string>();
            try
            {
                foreach (var token in new Lexer(source, id).Scan().Where(t => t.Kind == TokenKind.Operator))
                    if (token.Text is "(" or "[" or "{") open.Push(token.Text == "(" ? ")" : token.Text == "[" ? "]" : "}");
                    else if (token.Text is ")" or "]" or "}") open.TryPop(out _);
            }
            catch (TeltezoException) { }
            return source + string.Concat(open);
        }
        bool Blank(int offset)
        {
            bool changed = false;
            for (int i = offset > 0 ? Array.LastIndexOf(chars, '\n', offset - 1) + 1 : 0; i < chars.Length && chars[i] != '\n'; i++)
                if (!char.IsWhiteSpace(chars[i])) { chars[i] = ' '; changed = true; }
            return changed;
        }
        bool typing = false;
        try { Parser.Parse(Closed(text.Split('\n').ElementAtOrDefault(line - 1) ?? ""), id); }
        catch (TeltezoException) { typing = true; }
        for (int attempt = 0; attempt < 32; attempt++)
        {
            try { var script = Parser.Parse(Closed(new string(chars)), id); return script.Statements.Count > 0 ? script : null; }
            catch (TeltezoException e)
            {
                if (typing && e.Span.Line >= line && Blank(Offset(text, line, column))) continue;
                int end = text.IndexOf('\n', Offset(text, e.Span.Line, 1));
                int last = Array.FindLastIndex(chars, end < 0 ? chars.Length - 1 : end, c => !char.IsWhiteSpace(c));
                if (last < 0) return null;
                Blank(last);
            }
        }
        return null;
    }

    private static int Offset(string text, int line, int column)
    {
        int offset = 0;
        for (int current = 1; current < line && offset < text.Length; current++)
        {
            int next = text.IndexOf('\n', offset); if (next < 0) return text.Length;
            offset = next + 1;
        }
        // The sum is computed as long so a huge column cannot overflow before clamping; the upper
        // bound is the end of the whole text, not of the line.
        return (int)Math.Clamp(offset + column - 1L, offset, text.Length);
    }

    // Read-only overlays are used by first-stop editor diagnostics without mutating user files.
    private sealed class Overlay(IModuleSource source, IReadOnlyDictionary<string, string>? documents, string entry, string text) : IModuleSource
    {
        public StringComparer Comparer => source.Comparer;
        public string Resolve(string path, string? importer) => source.Resolve(path, importer);
        /// <summary>
        /// Lookup order: the edited text for the entry id first, then the first overlay whose key
        /// resolves (with no importer) to id under the source's comparer, then the underlying
        /// source. Overlay keys are re-resolved on every read.
        /// </summary>
        public string Read(string id)
        {
            if (Comparer.Equals(id, entry)) return text;
            if (documents != null)
                foreach (var document in documents) if (Comparer.Equals(Resolve(document.Key, null), id)) return document.Value;
            return source.Read(id);
        }
    }
    // Internal model structures never escape this facade.
    private sealed class Binding(EditorSymbol symbol, int visible, Dictionary<string, EditorSymbol>? members = null)
    {
        /// <summary>
        /// Visible is the offset from which the name may be seen, and Index.Visible compares it
        /// with the lookup position; builtins use -1 so they are seen everywhere. Members holds the
        /// names offered after a dot.
        /// </summary>
        public EditorSymbol Symbol => symbol; public int Visible => visible; public Dictionary<string, EditorSymbol>? Members => members;
    }
    /// <summary>
    /// Start and End bound a half-open offset range used to find the scope containing the cursor.
    /// ParentPosition is set only for function bodies and holds the function's start offset, which
    /// becomes the lookup position once name search climbs out of the body.
    /// </summary>
    private sealed class Scope(Scope? parent, int start, int end, int? parentPosition = null)
    {
        public Scope? Parent => parent;
        public int Start => start;
        public int End => end;
        public int? ParentPosition => parentPosition;
        public List<Binding> Bindings { get; } = [];
    }

    private sealed class Index
    {
        private readonly string id;
        private readonly string text;
        private readonly RuntimeHost host;
        private readonly IModuleSource source;
        private readonly IReadOnlyList<Token> tokens;
        private readonly Scope root;
        /// <summary>
        /// Every scope created, root first; Result picks the deepest one containing the cursor.
        /// </summary>
        private readonly List<Scope> scopes = [];
        /// <summary>
        /// Every declaration indexed in this file, in walk order; Result uses it to find the
        /// declaration under the cursor.
        /// </summary>
        private readonly List<EditorSymbol> symbols = [];
        /// <summary>
        /// Maps the offset of each matched '{' to the offset just past its '}'.
        /// </summary>
        private readonly Dictionary<int, int> blockEnds = new();

        public Index(string id, string text, RuntimeHost host, IModuleSource source)
        {
            this.id = id;
            this.text = text;
            this.host = host;
            this.source = source;
            // Exact lexical tokens provide block ends and symbol positions; no editor text parser is used.
            try { tokens = new Lexer(text, id).Scan(); } catch (TeltezoException) { tokens = []; }
            // The root ends at text.Length + 1 so a cursor at offset text.Length, the very end, is
            // still inside it.
            root = new Scope(null, 0, text.Length + 1);
            scopes.Add(root);
            var stack = new Stack<int>();
            // Braces are paired with a stack. An unmatched '}' is skipped by TryPop, and an
            // unmatched '{' gets no entry, so its block later runs to the end of the text. If
            // lexing failed, tokens is empty and no ends are known.
            foreach (var token in tokens)
            {
                if (token.Kind != TokenKind.Operator) continue;
                if (token.Text == "{") stack.Push(Position(token.Span));
                else if (token.Text == "}" && stack.TryPop(out int opening)) blockEnds[opening] = Position(token.Span) + 1;
            }
            foreach (string name in new[] { "purr", "ears", "len", "assert" })
                root.Bindings.Add(new Binding(new EditorSymbol(name, "function", name + " (builtin)", new SourceSpan("<builtin>", 1, 1, 1)), -1));
        }

        private int Position(SourceSpan span) => Offset(text, span.Line, span.Column);

        public void Build(Script script)
        {
            Statements(script.Statements, root);
        }
        /// <summary>
        /// Returns the span of the first identifier token spelled name at or after start's line and
        /// column. Given sourceText, that text is lexed afresh so the span refers to an imported
        /// file. The fallback keeps start's position but takes the name's length, so hit tests
        /// still cover a name-sized range.
        /// </summary>
        private SourceSpan NameSpan(string name, SourceSpan start, string? sourceText = null)
        {
            // Searching the declaration token window avoids marking an early keyword or literal as the name.
            // When no matching token is found, fall back to the start.
            var token = (sourceText == null ? tokens : new Lexer(sourceText, start.File).Scan()).FirstOrDefault(t => t.Kind == TokenKind.Identifier && t.Text == name && (t.Span.Line > start.Line || (t.Span.Line == start.Line && t.Span.Column >= start.Column)));
            return token?.Span ?? start with { Length = name.Length };
        }
        /// <summary>
        /// Each symbol goes into its scope for visibility and into the flat symbols list for lookup
        /// by span.
        /// </summary>
        private void Add(Scope scope, string name, string kind, string detail, SourceSpan at, int visible, IReadOnlyList<string>? parameters = null, Dictionary<string, EditorSymbol>? members = null)
        {
            var symbol = new EditorSymbol(name, kind, detail, NameSpan(name, at), parameters);
            scope.Bindings.Add(new Binding(symbol, visible, members)); symbols.Add(symbol);
        }
        private void Statements(IReadOnlyList<Stmt> statements, Scope scope)
        {
            for (int i = 0; i < statements.Count; i++)
            {
                // An export is indexed as its inner declaration, so exported names are visible
                // locally like any other.
                var statement = statements[i] is ExportStmt export ? export.Declaration : statements[i];
                // A name bound here becomes visible where the next statement starts, or just
                // before the scope's closing brace, moved back over whitespace. Example: in "let a
                // = 1\nlet b = a", effective starts at 10, the '\n' at 9 is skipped, and a is
                // visible from 9.
                int effective = i + 1 < statements.Count ? Position(statements[i + 1].Span) : Math.Min(text.Length, scope.End - 1);
                while (effective > Position(statement.Span) && char.IsWhiteSpace(text[effective - 1])) effective--;
                switch (statement)
                {
                    // The alias is visible from the use statement's own start, and its dotted
                    // members are gathered now by Members.
                    case UseStmt use: Add(scope, use.Alias, "module", use.Path, use.Span, Position(use.Span), members: Members(use)); break;
                    case BindingStmt binding:
                        // The initializer is walked for nested scopes, while the name becomes
                        // visible only at effective, so the initializer cannot see it.
                        // RecordMembers yields member completions only for a record literal.
                        Expression(binding.Value, scope);
                        Add(scope, binding.Name, "variable", (binding.IsConstant ? "keep " : "let ") + binding.Name + (binding.Annotation == null ? "" : ": " + binding.Annotation), binding.Span, effective, members: RecordMembers(binding.Value)); break;
                    case FunctionStmt function:
                        // Recursive bodies can see their declaration before the body is analyzed.
                        Add(scope, function.Name, "function", FunctionDetail(function), function.Span, Position(function.Span), function.Parameters);
                        Function(function.Parameters, function.Body, scope, function.Span);
                        break;
                    case DestructureStmt destructure:
                        Expression(destructure.Value, scope);
                        PatternNames(destructure.Pattern, scope, effective);
                        break;
                    case ForStmt loop:
                        Expression(loop.Iterable, scope);
                        // The loop scope is made without its statements so the loop variable can
                        // be added first, visible from the body's opening offset, before the body
                        // is walked into it.
                        var loopScope = Block(loop.Body, scope, build: false);
                        Add(loopScope, loop.Name, "variable", "loop binding " + loop.Name, loop.Span, loopScope.Start);
                        Statements(loop.Body.Statements, loopScope);
                        break;
                    case WhileStmt loop: Expression(loop.Condition, scope); Expression(loop.Body, scope); break;
                    case AssignStmt assign: Expression(assign.Value, scope); break;
                    // A return without a value has nothing to walk; statement kinds not matched
                    // here add no names.
                    case ReturnStmt { Value: not null } ret: Expression(ret.Value, scope); break;
                    case ExprStmt statementExpression: Expression(statementExpression.Expression, scope); break;
                }
            }
        }
        /// <summary>
        /// The scope starts at the block span's offset and ends where blockEnds says its brace
        /// closes; with no entry for that offset it runs to the end of the text. build false defers
        /// the statements so a caller can add bindings first.
        /// </summary>
        private Scope Block(BlockExpr block, Scope parent, bool build = true, int? parentPosition = null)
        {
            int start = Position(block.Span);
            var scope = new Scope(parent, start, blockEnds.GetValueOrDefault(start, text.Length + 1), parentPosition);
            scopes.Add(scope);
            if (build) Statements(block.Statements, scope);
            return scope;
        }
        /// <summary>
        /// Parameters are found by token: the first '(' at or after the function start, else the
        /// start itself, then for each parameter the first identifier of that name between that '('
        /// and the body. A parameter with no such token takes the function span. All parameters are
        /// visible from the body's start.
        /// </summary>
        private void Function(IReadOnlyList<string> parameters, BlockExpr body, Scope parent, SourceSpan at)
        {
            var scope = Block(body, parent, false, Position(at));
            int open = tokens.Where(t => t.Text == "(" && Position(t.Span) >= Position(at)).Select(t => Position(t.Span)).FirstOrDefault(Position(at));
            foreach (var parameter in parameters)
            {
                var span = tokens.FirstOrDefault(t => t.Kind == TokenKind.Identifier && t.Text == parameter && Position(t.Span) > open && Position(t.Span) < Position(body.Span))?.Span ?? at;
                Add(scope, parameter, "parameter", "parameter " + parameter, span, scope.Start);
            }
            Statements(body.Statements, scope);
        }
        /// <summary>
        /// Walks expressions only to reach blocks, functions and match arms, the places that create
        /// scopes; names, literals and other leaves add nothing.
        /// </summary>
        private void Expression(Expr expr, Scope scope)
        {
            switch (expr)
            {
                case BlockExpr block: Block(block, scope); break;
                case FunctionExpr function: Function(function.Parameters, function.Body, scope, function.Span); break;
                case IfExpr conditional: Expression(conditional.Condition, scope); Expression(conditional.Then, scope); if (conditional.Else != null) Expression(conditional.Else, scope); break;
                case UnaryExpr unary: Expression(unary.Right, scope); break;
                case AwaitExpr awaited: Expression(awaited.Value, scope); break;
                case BinaryExpr binary: Expression(binary.Left, scope); Expression(binary.Right, scope); break;
                case CallExpr call: Expression(call.Callee, scope); foreach (var argument in call.Arguments) Expression(argument, scope); break;
                case PipelineExpr pipeline: Expression(pipeline.Value, scope); Expression(pipeline.Call, scope); break;
                case ListExpr list: foreach (var item in list.Items) Expression(item, scope); break;
                case IndexExpr index: Expression(index.Target, scope); Expression(index.Index, scope); break;
                case FieldExpr field: Expression(field.Target, scope); break;
                case RecordExpr record: foreach (var field in record.Fields) Expression(field.Value, scope); break;
                case WithExpr with: Expression(with.Target, scope); foreach (var field in with.Fields) Expression(field.Value, scope); break;
                case InterpolationExpr interpolation: foreach (var part in interpolation.Parts) Expression(part, scope); break;
                case MatchExpr match:
                    Expression(match.Subject, scope);
                    for (int i = 0; i < match.Arms.Count; i++)
                    {
                        var arm = match.Arms[i];
                        int start = Position(arm.Span);
                        // Each arm runs from its start to the next arm's start. The last arm ends
                        // where the block opened by the first '{' at or after the match start
                        // closes, or at the enclosing scope's end when none is found.
                        int end = i + 1 < match.Arms.Count ? Position(match.Arms[i + 1].Span) : tokens.Where(t => t.Text == "{" && Position(t.Span) >= Position(match.Span)).Select(t => blockEnds.GetValueOrDefault(Position(t.Span), scope.End)).FirstOrDefault(scope.End);
                        var armScope = new Scope(scope, start, end);
                        scopes.Add(armScope);
                        // Pattern names are visible from the arm's start, so both the guard and
                        // the value see them.
                        PatternNames(arm.Pattern, armScope, start);
                        if (arm.Guard != null) Expression(arm.Guard, armScope);
                        Expression(arm.Value, armScope);
                    }
                    break;
            }
        }
        // Exact structured bindings already dictate visibility in Core; this only enumerates named locals.
        private void PatternNames(Pattern pattern, Scope scope, int visible)
        {
            // Only binding patterns add names, reached through record, dictionary and list
            // patterns, including a list's rest capture; every name shares one visibility offset.
            switch (pattern)
            {
                case BindingPattern binding: Add(scope, binding.Name, "variable", "pattern binding " + binding.Name, binding.Span, visible); break;
                case RecordPattern record: foreach (var field in record.Fields) PatternNames(field.Pattern, scope, visible); break;
                case DictionaryPattern dictionary: foreach (var field in dictionary.Fields) PatternNames(field.Pattern, scope, visible); break;
                case ListPattern list:
                    foreach (var item in list.Items) PatternNames(item, scope, visible);
                    if (list.RestCapture != null) PatternNames(list.RestCapture, scope, visible);
                    break;
            }
        }
        /// <summary>
        /// Only a record literal yields members; duplicate field names keep the first field's span.
        /// </summary>
        private Dictionary<string, EditorSymbol>? RecordMembers(Expr value)
            => value is RecordExpr record ? record.Fields.GroupBy(f => f.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => new EditorSymbol(g.Key, "field", "record field " + g.Key, g.First().Span), StringComparer.Ordinal) : null;
        // Native members are exact host data; source imports are exact exported declarations.
        private Dictionary<string, EditorSymbol> Members(UseStmt use)
        {
            var result = new Dictionary<string, EditorSymbol>(StringComparer.Ordinal);
            if (StandardLibrary.TryGetExports(use.Path, out var builtin))
                foreach (string name in builtin) result[name] = new EditorSymbol(name, "function", use.Path + "." + name, new SourceSpan(use.Path, 1, 1, 1));
            else if (host.Modules.TryGetValue(use.Path, out var native))
                foreach (var function in native.Functions)
                    // The native function's own span is unavailable here: synthesize a span that can be indexed.
                    result[function.Key] = new EditorSymbol(function.Key, "function", $"{use.Path}.{function.Key} ({function.Value.MinimumArguments}..{function.Value.MaximumArguments?.ToString() ?? "many"} arguments)\n{function.Value.Documentation}", new SourceSpan(use.Path, 1, 1, 1));
            else
            {
                try
                {
                    string resolved = source.Resolve(use.Path, id);
                    string imported = source.Read(resolved);
                    // The same per-document cap as Analyze applies; larger imports offer no
                    // members.
                    if (imported.Length > ModuleLoader.MaxSourceLength) return result;
                    foreach (var export in Parser.Parse(imported, resolved).Statements.OfType<ExportStmt>())
                        if (export.Declaration is FunctionStmt function) result[function.Name] = new EditorSymbol(function.Name, "function", FunctionDetail(function), NameSpan(function.Name, function.Span, imported), function.Parameters);
                        else if (export.Declaration is BindingStmt binding) result[binding.Name] = new EditorSymbol(binding.Name, "variable", "export keep " + binding.Name, NameSpan(binding.Name, binding.Span, imported));
                }
                catch (Exception e) when (e is TeltezoException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            }
            return result;
        }
        /// <summary>
        /// Climbs from the given scope to the root. Each scope's bindings are read newest first and
        /// TryAdd keeps the first hit, so later declarations shadow earlier ones and inner scopes
        /// shadow outer ones. Example: cursor 50 inside a function declared at 20; after leaving
        /// the body, position becomes 20, so an outer name visible from 30 is hidden.
        /// </summary>
        private Dictionary<string, Binding> Visible(Scope scope, int position)
        {
            var result = new Dictionary<string, Binding>(StringComparer.Ordinal);
            for (var current = scope; current != null; current = current.Parent)
            {
                foreach (var binding in current.Bindings.AsEnumerable().Reverse().Where(b => b.Visible <= position))
                    result.TryAdd(binding.Symbol.Name, binding);
                if (current.ParentPosition is int parent) position = parent;
            }
            return result;
        }
        public EditorAnalysis Result(int line, int column, List<EditorDiagnostic> diagnostics, bool recovered)
        {
            int cursor = Offset(text, line, column);
            // Ties in depth keep the order of scopes, so the earliest created wins.
            Scope current = scopes.Where(s => s.Start <= cursor && cursor < s.End).OrderByDescending(s => Depth(s)).FirstOrDefault() ?? root;
            var visible = Visible(current, cursor);
            var editorTokens = tokens.Where(t => t.Kind != TokenKind.End && t.Kind != TokenKind.Documentation).ToArray();
            // Takes the token covering the cursor, else the last token starting before it. A
            // cursor just after "foo" is not inside it but still picks it through the fallback.
            int tokenIndex = Array.FindIndex(editorTokens, t => t.Kind != TokenKind.Newline && Position(t.Span) <= cursor && cursor < Position(t.Span) + t.Span.Length);
            if (tokenIndex < 0) tokenIndex = Array.FindLastIndex(editorTokens, t => Position(t.Span) < cursor);
            Token? token = tokenIndex >= 0 ? editorTokens[tokenIndex] : null;
            string word = token?.Kind == TokenKind.Identifier ? token.Text : "";
            // A declaration whose name span in this file covers the cursor takes precedence;
            // otherwise the visible binding spelled like the current identifier is used.
            var selected = symbols.FirstOrDefault(symbol => Position(symbol.Span) <= cursor && cursor < Position(symbol.Span) + symbol.Span.Length && symbol.Span.File == id) ?? visible.GetValueOrDefault(word)?.Symbol;
            var completions = visible.Values.Select(b => b.Symbol).ToArray();
            // A dot is either the current token or the one just before it. Example: "m.fo" with
            // the cursor in fo gives memberStart 1, pointing at the dot.
            int memberStart = token?.Text == "." ? tokenIndex : tokenIndex > 0 && token?.Kind != TokenKind.Newline && editorTokens[tokenIndex - 1].Text == "." ? tokenIndex - 1 : -1;
            if (memberStart >= 0)
            {
                completions = [];
                selected = null;
                // Only a single-level access such as "m." offers members; in "a.b." the identifier
                // before the dot follows another dot, so completions stay empty.
                if (memberStart > 0 && editorTokens[memberStart - 1].Kind == TokenKind.Identifier && (memberStart < 2 || editorTokens[memberStart - 2].Text != "."))
                { var parent = visible.GetValueOrDefault(editorTokens[memberStart - 1].Text); if (parent?.Members != null) { completions = parent.Members.Values.ToArray(); selected = parent.Members.GetValueOrDefault(word); } }
            }
            EditorSignature? signature = null;
            int argument = 0, nested = 0;
            // Scans back from the last token before the cursor, counting closers as nesting and
            // top-level commas as arguments, until an unmatched opener. Example: "f(a, g(b), "
            // counts two commas and skips "g(b)", so f is shown with argument 2. An unmatched '['
            // or '{', or a callee that is not a function, gives no signature.
            for (int i = Array.FindLastIndex(editorTokens, t => Position(t.Span) < cursor); i >= 0; i--)
            {
                string text = editorTokens[i].Text;
                if (text is ")" or "]" or "}") nested++;
                else if (text is "(" or "[" or "{") { if (nested > 0) { nested--; continue; } if (text == "(" && i > 0) { string name = editorTokens[i - 1].Text; var callee = visible.GetValueOrDefault(name)?.Symbol; if (i >= 3 && editorTokens[i - 2].Text == ".") callee = i >= 4 && editorTokens[i - 4].Text == "." ? null : visible.GetValueOrDefault(editorTokens[i - 3].Text)?.Members?.GetValueOrDefault(name); signature = callee?.Kind == "function" ? new(callee, argument) : null; } break; }
                else if (text == "," && nested == 0) argument++;
            }
            // Completions are sorted ordinally by name; symbols covers every declaration indexed
            // in this file.
            return new EditorAnalysis(diagnostics.AsReadOnly(), Array.AsReadOnly(completions.OrderBy(s => s.Name, StringComparer.Ordinal).ToArray()), symbols.AsReadOnly(), selected, signature, recovered);
        }
        /// <summary>
        /// Counts ancestors, so the root has depth 0.
        /// </summary>
        private static int Depth(Scope scope) { int count = 0; for (var current = scope.Parent; current != null; current = current.Parent) count++; return count; }
        /// <summary>
        /// Builds text such as "async paw f(a: T, b): R": a parameter gets a type only when
        /// ParameterTypes has a TypeAnnotation at its index.
        /// </summary>
        private static string FunctionDetail(FunctionStmt function) => (function.IsAsync ? "async " : "") + "paw " + function.Name + "(" + string.Join(", ", function.Parameters.Select((name, index) => name + (index < function.ParameterTypes.Count && function.ParameterTypes[index] is TypeAnnotation type ? ": " + type : ""))) + ")" + (function.ReturnType == null ? "" : ": " + function.ReturnType);
    }
}
