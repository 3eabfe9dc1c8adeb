/*
 * Runs parsed statements and expressions by recursively walking the tree over a chain of Scope
 * objects, and produces plain .NET objects as values: double, bool, string, List<object>, records,
 * dictionaries and functions. Statement handles each kind of statement and passes expressions to
 * Evaluate, which guards nesting depth before EvaluateCore does the per-node work. Function calls
 * go through Call, which binds arguments in a fresh scope over the closure. Return, break and
 * continue travel as thrown signal exceptions that loops and Call catch. The shared counters
 * evaluationDepth and callDepth are always restored in finally blocks, and FormatValue renders any
 * value iteratively with an explicit stack.
 */
using System.Text;
using System.Globalization;

namespace TelteZo.Core;
public sealed partial class Interpreter
{
    /// <summary>
    /// Only expression statements yield a value. Declarations, assignments and loops return null,
    /// and return, break and continue leave by throwing a signal.
    /// </summary>
    private object Statement(Stmt statement,Scope scope)
    {
        Tick(statement.Span);
        switch(statement)
        {
            case UseStmt use:
                // Reference equality with topLevelScope rejects 'use' in every nested block or
                // function scope, even one whose parent is the top-level scope.
                if(!ReferenceEquals(scope,topLevelScope))throw Fail("TL2070","'use' is only valid at module top level.",use.Span);
                if(currentModule==null)throw Fail("TL2070","'use' requires a loaded module program. Load modules before executing this script.",use.Span);
                // Both lookups must succeed. The alias must be one of the current module's
                // imports, and that module's value must already be stored in moduleValues.
                // Otherwise the import fails at this statement instead of at a later use.
                if(!currentModule.Imports.TryGetValue(use.Alias,out var module)||!moduleValues.TryGetValue(module.Id,out var value))
                    throw Fail("TL2070","Imported module '"+use.Alias+"' is unavailable. Modules must initialize in dependency order.",use.Span);
                // Imported aliases are defined as constant, so a later assignment to one fails
                // with TL2021.
                scope.Define(use.Alias,value,true,use.Span);
                return null;
            case ExportStmt export:
                if(!ReferenceEquals(scope,topLevelScope))throw Fail("TL2070","'export' is only valid at module top level.",export.Span);
                // Only a function statement or a binding with IsConstant true passes. A mutable
                // binding is rejected before anything runs, and an accepted declaration then runs
                // exactly as if it were not exported.
                if(!(export.Declaration is FunctionStmt or BindingStmt{IsConstant:true}))throw Fail("TL2070","Only 'paw' functions and 'keep' bindings can be exported.",export.Span);
                return Statement(export.Declaration,scope);
            case ExprStmt expression:return Evaluate(expression.Expression,scope);
            case BindingStmt binding:
                // The duplicate check runs before the value is evaluated, so a clashing name fails
                // without running the initializer. The new binding is defined only after its value
                // is computed.
                scope.EnsureNew(binding.Name,binding.Span);
                var bindingValue=Evaluate(binding.Value,scope);
                // The annotation is checked before Define, so a value that fails it leaves no
                // binding behind. Storing the annotation on the cell lets later assignments be
                // checked against it too.
                CheckAnnotatedValue(bindingValue,binding.Annotation,binding.Span);
                scope.Define(binding.Name,bindingValue,binding.IsConstant,binding.Span).Annotation=binding.Annotation;
                return null;
            case DestructureStmt destructure:
                Destructure(destructure,scope);
                return null;
            case AssignStmt assignment:
                // Assignment writes into the cell that Find returns from the scope chain and never
                // creates a new local binding.
                var cell=scope.Find(assignment.Name,assignment.Span);
                // The constant check comes before evaluation, so the right-hand side never runs
                // for a fixed binding.
                if(cell.IsConstant)throw Fail("TL2021","Cannot reassign fixed binding '"+assignment.Name+"'.",assignment.Span);
                var assigned=Evaluate(assignment.Value,scope);
                CheckAnnotatedValue(assigned,cell.Annotation,assignment.Span);
                cell.Value=assigned;
                return null;
            case FunctionStmt function:
                // This tree-walking path has no async support, so async functions and await always
                // fail with TL2130.
                if(function.IsAsync)throw Fail("TL2130","async paw requires the vm or jit engine.",function.Span);
                TypeAnnotations.ValidateParameters(function.Parameters,function.ParameterTypes,function.ReturnType,function.Span,"TL2141");
                // Names are compared ordinally, so names that differ only by case are distinct.
                // For example, (a, b, a) has 3 names but 2 distinct ones, which raises TL2022.
                if(function.Parameters.Distinct(StringComparer.Ordinal).Count()!=function.Parameters.Count)
                    throw Fail("TL2022","Function '"+function.Name+"' has duplicate parameter names.",function.Span);
                // The cell is defined with a null value before the UserFunction is built. The
                // binding therefore already exists when scope.Snapshot() runs, and the function
                // value is written into that cell afterwards.
                scope.Define(function.Name,null,true,function.Span).Value=new UserFunction(function.Name,function.Parameters,function.Body,scope.Snapshot()){ParameterTypes=function.ParameterTypes,ReturnType=function.ReturnType};
                return null;
            // The value travels inside the exception up to Call, which unwraps it. A bare return
            // carries null.
            case ReturnStmt returnStatement:throw new ReturnSignal(returnStatement.Value==null?null:Evaluate(returnStatement.Value,scope),returnStatement.Span);
            case BreakStmt break_:throw new BreakSignal(break_.Span);
            case ContinueStmt continue_:throw new ContinueSignal(continue_.Span);
            case WhileStmt loop:
                // The condition must be a real boolean. Unlike the for loop, the body runs in the
                // loop's own scope, with no child scope per iteration.
                while(Boolean(Evaluate(loop.Condition,scope),loop.Condition.Span))
                {
                    // Break exits the C# loop, and continue is swallowed so the condition is
                    // checked again. ReturnSignal is not caught here and passes out to the
                    // enclosing Call.
                    try{Evaluate(loop.Body,scope);}
                    catch(BreakSignal){break;}
                    catch(ContinueSignal){}
                }
                return null;
            case ForStmt loop:
                // The iterable is evaluated once, and Items yields its elements lazily.
                foreach(var item in Items(Evaluate(loop.Iterable,scope),loop.Iterable.Span))
                {
                    // Ticks once per item, in addition to the ticks made while evaluating the
                    // body.
                    Tick(loop.Span);
                    // Each item gets its own mutable binding in a fresh child scope, and that
                    // binding does not outlive the loop.
                    var child=new Scope(scope);child.Define(loop.Name,item,false,loop.Span);
                    try{Evaluate(loop.Body,child);}
                    catch(BreakSignal){break;}catch(ContinueSignal){}
                }
                return null;
            default:throw new InvalidOperationException("Unsupported statement "+statement.GetType().Name+".");
        }
    }
    /// <summary>
    /// Every expression node passes through here. The depth check comes before the increment, so a
    /// node at depth 63 may run but its child at depth 64 fails with TL2092. The finally block
    /// restores the counter even when a signal or error escapes.
    /// </summary>
    private object Evaluate(Expr expression,Scope scope)
    {
        Tick(expression.Span);
        if(evaluationDepth>=MaxEvaluationDepth)throw Fail("TL2092", $"Maximum evaluation nesting of {MaxEvaluationDepth} reached.",expression.Span);
        evaluationDepth++;
        try { return EvaluateCore(expression,scope); }finally{evaluationDepth--;}
    }
    private object EvaluateCore(Expr expression,Scope scope)
    {
        switch(expression)
        {
            case LiteralExpr literal:
                // String literals are checked against the length limit each time they are
                // evaluated.
                if(literal.Value is string textValue)CheckTextLength(textValue.Length,literal.Span);
                return literal.Value;
            case NameExpr name:return scope.Find(name.Name,name.Span).Value;
            case BlockExpr block:return Statements(block.Statements,new Scope(scope));
            // An if without an else yields null when its condition is false.
            case IfExpr conditional:return Boolean(Evaluate(conditional.Condition,scope),conditional.Condition.Span)?Evaluate(conditional.Then,scope):conditional.Else==null?null:Evaluate(conditional.Else,scope);
            case UnaryExpr unary:
                return UnaryValue(unary.Op,Evaluate(unary.Right,scope),unary.Span);
            case BinaryExpr binary:return Binary(binary,scope);
            case AwaitExpr awaitExpression:throw Fail("TL2130","await requires the vm or jit engine.",awaitExpression.Span);
            case FunctionExpr functionExpression:
                if(functionExpression.IsAsync)throw Fail("TL2130","async paw requires the vm or jit engine.",functionExpression.Span);
                TypeAnnotations.ValidateParameters(functionExpression.Parameters,functionExpression.ParameterTypes,functionExpression.ReturnType,functionExpression.Span,"TL2141");
                if(functionExpression.Parameters.Distinct(StringComparer.Ordinal).Count()!=functionExpression.Parameters.Count)
                    throw Fail("TL2022","Anonymous function has duplicate parameter names.",functionExpression.Span);
                // Anonymous functions take the name "anonymous", which is what call-stack entries
                // and formatting show for them.
                return new UserFunction("anonymous",functionExpression.Parameters,functionExpression.Body,scope.Snapshot()){ParameterTypes=functionExpression.ParameterTypes,ReturnType=functionExpression.ReturnType};
            case PipelineExpr pipeline:
                // The piped value is evaluated first, then the callee, then the call's own
                // arguments. Piping v into f(1, 2) calls f with (v, 1, 2).
                var piped=Evaluate(pipeline.Value,scope);
                var pipedCallable=RequireCallable(Evaluate(pipeline.Call.Callee,scope),pipeline.Call.Span);
                var pipedArguments=new List<object>{piped};
                foreach(var argument in pipeline.Call.Arguments)pipedArguments.Add(Evaluate(argument,scope));
                return Call(pipedCallable,pipedArguments,pipeline.Call.Span);
            // Each list literal builds a new List<object>. Since Equal compares lists by
            // reference, two identical literals are not equal.
            case ListExpr list:return list.Items.Select(item=>Evaluate(item,scope)).ToList();
            case RecordExpr record:return CreateRecord(record,scope);
            case FieldExpr field:return ReadField(field,scope);
            case WithExpr update:return UpdateRecord(update,scope);
            case MatchExpr match:return Match(match,scope);
            case IndexExpr index:return Index(Evaluate(index.Target,scope),Evaluate(index.Index,scope),index.Span);
            case InterpolationExpr interpolation:
                var output=new StringBuilder();
                foreach(var part in interpolation.Parts)
                {
                    var text=FormatAt(Evaluate(part,scope),part.Span);
                    // The running length plus the new text is checked before appending. The cast
                    // to long keeps the sum from overflowing int.
                    CheckTextLength((long)output.Length+text.Length,part.Span);
                    output.Append(text);
                }
                return output.ToString();
            case CallExpr call:
                var callable=Evaluate(call.Callee,scope);
                // The callee's type is checked before any argument is evaluated, so a call on a
                // non-function evaluates no arguments.
                if(callable is not Builtin && callable is not UserFunction)
                    throw Fail("TL2030","Cannot call a "+TypeName(callable)+" value.",call.Span);
                var arguments=call.Arguments.Select(argument=>Evaluate(argument,scope)).ToList();
                return Call(callable,arguments,call.Span);
            default:throw new InvalidOperationException("Unsupported expression "+expression.GetType().Name+".");
        }
    }
    /// <summary>
    /// Duplicate names are rejected before any field value is evaluated. Values are then evaluated
    /// in source order, and the record keeps that order.
    /// </summary>
    private object CreateRecord(RecordExpr expression,Scope scope)
    {
        ValidateFields(expression.Fields);
        var fields=new List<KeyValuePair<string,object>>(expression.Fields.Count);
        foreach(var field in expression.Fields)fields.Add(new(field.Name,Evaluate(field.Value,scope)));
        return new RecordValue(fields);
    }
    private object ReadField(FieldExpr expression,Scope scope)=>ReadFieldValue(Evaluate(expression.Target,scope),expression.Name,expression.Span);
    /// <summary>
    /// Builds a new record and leaves the original unchanged. The record type, duplicate names and
    /// unknown fields are all checked before any replacement value is evaluated.
    /// </summary>
    private object UpdateRecord(WithExpr expression,Scope scope)
    {
        var target=Evaluate(expression.Target,scope);
        if(target is not RecordValue record)throw Fail("TL2010","'with' expects a record, received "+TypeName(target)+".",expression.Span);
        ValidateFields(expression.Fields);
        foreach(var field in expression.Fields)
            if(!record.TryGet(field.Name,out _))throw Fail("TL2051","Cannot update unknown field '"+field.Name+"'. 'with' only replaces existing fields.",field.Span);
        var replacements=new Dictionary<string,object>(StringComparer.Ordinal);
        foreach(var field in expression.Fields)replacements.Add(field.Name,Evaluate(field.Value,scope));
        // The result keeps the original field order. For example, {a: 1, b: 2} with b replaced by
        // 5 gives {a: 1, b: 5}.
        return new RecordValue(record.Fields.Select(field=>new KeyValuePair<string,object>(field.Key,replacements.TryGetValue(field.Key,out var value)?value:field.Value)));
    }
    private static void ValidateFields(IReadOnlyList<RecordField> fields)
    {
        var names=new HashSet<string>(StringComparer.Ordinal);
        foreach(var field in fields)if(!names.Add(field.Name))throw Fail("TL2050","Duplicate record field '"+field.Name+"'.",field.Span);
    }
    private object Binary(BinaryExpr expression,Scope scope)
    {
        // 'and' and 'or' short-circuit, so the right side is evaluated only when it can change the
        // result. Both sides must be booleans: false and X never evaluates X.
        var left=Evaluate(expression.Left,scope);
        if(expression.Op=="and")return Boolean(left,expression.Left.Span)&&Boolean(Evaluate(expression.Right,scope),expression.Right.Span);
        if(expression.Op=="or")return Boolean(left,expression.Left.Span)||Boolean(Evaluate(expression.Right,scope),expression.Right.Span);
        var right=Evaluate(expression.Right,scope);
        return BinaryValue(expression.Op,left,right,expression.Span,expression.Left.Span,expression.Right.Span);
    }
    /// <summary>
    /// Under the Vm or Jit engine, the call is handed entirely to InvokeBytecode and none of the
    /// depth or arity checks below apply.
    /// </summary>
    private object Call(object callable,IReadOnlyList<object> arguments,SourceSpan at)
    {
        if(engine is ExecutionEngine.Vm or ExecutionEngine.Jit)return InvokeBytecode(callable,arguments,at);
        // The cast assumes the callable is a Builtin or UserFunction. CallExpr checks this before
        // it reaches here.
        var name=callable is Builtin calledBuiltin?calledBuiltin.Name:((UserFunction)callable).Name;
        if(callDepth>=MaxCallDepth)throw Fail("TL2091", $"Maximum function call depth of {MaxCallDepth} reached.",at);
        callDepth++;
        try
        {
            if(callable is Builtin builtin)
            {
                if(arguments.Count<builtin.Min||(builtin.Max.HasValue&&arguments.Count>builtin.Max.Value))
                    throw Fail("TL2031",$"{name}() expects {(builtin.Max==builtin.Min?builtin.Min.ToString(CultureInfo.InvariantCulture):builtin.Max==null?"at least "+builtin.Min:builtin.Min+" to "+builtin.Max)} argument(s), received {arguments.Count}.",at);
                return builtin.Body(arguments,at);
            }
            var user=(UserFunction)callable;
            if(arguments.Count!=user.Parameters.Count)throw Fail("TL2031",$"{name}() expects {user.Parameters.Count} argument(s), received {arguments.Count}.",at);
            var scope=new Scope(user.Closure);
            for(var index=0;index<arguments.Count;index++)
            {
                // An empty ParameterTypes list means no parameter is annotated. Otherwise each
                // parameter takes the annotation at its own index.
                var parameterType=user.ParameterTypes.Count==0?null:user.ParameterTypes[index];
                CheckAnnotatedValue(arguments[index],parameterType,at);
                scope.Define(user.Parameters[index],arguments[index],false,at).Annotation=parameterType;
            }
            object value;
            // A ReturnSignal becomes the call's value. Break or continue reaching this point was
            // not caught by any loop inside the function, so it becomes an error.
            try{value=Evaluate(user.Body,scope);}
            catch(ReturnSignal signal){value=signal.Value;}
            catch(BreakSignal signal){throw Fail("TL2002","'break' cannot cross a function boundary.",signal.Span);}
            catch(ContinueSignal signal){throw Fail("TL2003","'continue' cannot cross a function boundary.",signal.Span);}
            // A value that fails the return annotation is reported at that annotation, or at the
            // body when the function has none.
            CheckAnnotatedValue(value,user.ReturnType,user.ReturnType?.Span??user.Body.Span);
            return value;
        }
        catch(TeltezoException exception){exception.CallStack.Add($"{name} at {at.File}:{at.Line}:{at.Column}");throw;}
        finally{callDepth--;}
    }
    private static object Index(object target,object index,SourceSpan at)
    {
        if(target is DictionaryValue dictionary)
        {
            // Dictionary keys must be text, and a missing key is an error, not null.
            var key=RequireText(index,at);
            return dictionary.TryGet(key,out var value)?value:throw Fail("TL2040","Dictionary key was not found. Use dict.has() or dict.get() for optional keys.",at);
        }
        var number=Number(index,at);
        // The index must be a whole number from 0 up to int.MaxValue, so 1.5 and -1 are both
        // rejected. Negative indexing from the end is not supported.
        if(!SafeInteger(number)||number<0||number>int.MaxValue)
            throw Fail("TL2040","An index must be a non-negative integer within the collection.",at);
        var intIndex=(int)number;
        if(target is List<object> list)
            return intIndex<list.Count?list[intIndex]:throw Fail("TL2040",$"Index {intIndex} is outside a list of length {list.Count}.",at);
        if(target is string text)
        {
            var position=0;
            // Strings are indexed by Unicode scalar value (rune), not by UTF-16 char, by scanning
            // from the start. When the index is out of range, position ends up as the rune count
            // used in the error.
            foreach(var rune in text.EnumerateRunes())if(position++==intIndex)return rune.ToString();
            throw Fail("TL2040",$"Index {intIndex} is outside a string of length {position}.",at);
        }
        throw Fail("TL2010","Only strings, lists, and dictionaries can be indexed.",at);
    }
    private static IEnumerable<object> Items(object value,SourceSpan at)
    {
        // As an iterator, this method raises its type error only when enumeration starts. A range
        // yields Start up to but not including End in steps of 1, and a dictionary yields only its
        // keys, in Entries order.
        if(value is List<object> list)foreach(var item in list)yield return item;
        else if(value is string text)foreach(var rune in text.EnumerateRunes())yield return rune.ToString();
        else if(value is NumberRange range)for(var number=range.Start;number<range.End;number++)yield return number;
        else if(value is DictionaryValue dictionary)
        {
            foreach(var entry in dictionary.Entries)yield return entry.Key;
        }
        else throw Fail("TL2010","A for loop expects a list, string, range, or dictionary.",at);
    }
    /// <summary>
    /// Collections, modules, ranges and functions compare by identity. Other values such as
    /// numbers, strings, booleans and null use Equals value equality.
    /// </summary>
    private static bool Equal(object left,object right)
    {
        if(left is List<object> or RecordValue or DictionaryValue or ModuleValue or UserFunction or VmClosure or Builtin or NumberRange)
            return ReferenceEquals(left,right);
        return Equals(left,right);
    }
    /// <summary>
    /// A value counts as a safe integer only if it is finite, has no fractional part and has a
    /// magnitude no larger than MaxSafeInteger.
    /// </summary>
    private static bool SafeInteger(double value) => double.IsFinite(value)&&Math.Abs(value)<=MaxSafeInteger&&Math.Truncate(value)==value;
    private static bool Boolean(object value,SourceSpan at)=>value is bool result?result:throw Fail("TL2010","Expected a boolean, received "+TypeName(value)+". Conditions do not use implicit truthiness.",at);
    /// <summary>
    /// NaN and infinities are rejected just like non-numbers.
    /// </summary>
    private static double Number(object value,SourceSpan at)=>value is double result&&double.IsFinite(result)?result:throw Fail("TL2010","Expected a finite number, received "+TypeName(value)+".",at);
    private static TeltezoException Fail(string code,string message,SourceSpan at)=>new(code,message,at);
    private static string TypeName(object value)=>value switch{null=>"none",double=>"number",bool=>"boolean",string=>"string",List<object> =>"list",RecordValue=>"record",DictionaryValue=>"dictionary",ModuleValue=>"module",NumberRange=>"range",Builtin or UserFunction or VmClosure=>"function",VmTask=>"task",_=>"unknown"};
    private static void CheckTextLength(long length,SourceSpan at)
    {
        if(length>MaxValueLength)throw Fail("TL2093", $"String or formatted output exceeds the {MaxValueLength} character limit.",at);
    }
    /// <summary>
    /// Arguments are joined with single spaces. The length check counts the separator before
    /// anything is appended.
    /// </summary>
    private static string FormatArguments(IReadOnlyList<object> arguments,SourceSpan at)
    {
        var output=new StringBuilder();
        var first=true;
        foreach(var argument in arguments)
        {
            var text=FormatAt(argument,at);
            CheckTextLength((long)output.Length+text.Length+(first?0:1),at);
            if(!first)output.Append(' ');
            output.Append(text);
            first=false;
        }
        return output.ToString();
    }
    /// <summary>
    /// Rethrows a formatting error with the caller's span in place of the synthetic
    /// "&lt;format&gt;" span.
    /// </summary>
    private static string FormatAt(object value,SourceSpan at)
    {
        try{return FormatValue(value);}
        catch(TeltezoException exception){throw Fail(exception.Code,exception.Message,at);}
    }
    /// <summary>
    /// Uses an explicit stack instead of recursion. Closing brackets and separators are pushed as
    /// string frames, and children are pushed in reverse so they pop in order. Each nested
    /// collection adds one to the depth, which is limited to 128.
    /// </summary>
    public static string FormatValue(object value)
    {
        var output=new StringBuilder();
        var stack=new Stack<(object Value,int Depth)>();
        stack.Push((value,0));
        var synthetic=new SourceSpan("<format>",1,1,1);
        while(stack.TryPop(out var frame))
        {
            if(frame.Value is List<object> list)
            {
                if(frame.Depth>=MaxFormatDepth)throw Fail("TL2092", $"Maximum collection formatting depth of {MaxFormatDepth} reached.",synthetic);
                CheckTextLength(output.Length+1,synthetic);
                output.Append('[');
                // Pushed before the items so it pops last. For [1, 2] the pushes are "]", 2, ", ",
                // 1, which pop as 1, ", ", 2, "]".
                stack.Push(("]",frame.Depth));
                for(var index=list.Count-1;index>=0;index--)
                {
                    stack.Push((list[index],frame.Depth+1));
                    if(index>0)stack.Push((", ",frame.Depth));
                }
            }
            else if(frame.Value is DictionaryValue dictionary)
            {
                if(frame.Depth>=MaxFormatDepth)throw Fail("TL2092", $"Maximum collection formatting depth of {MaxFormatDepth} reached.",synthetic);
                // An empty dictionary renders as "dict {}" with no closing frame pushed. A
                // non-empty one opens with "dict {".
                var dictionaryStart=dictionary.Entries.Count==0?"dict {}":"dict {";
                CheckTextLength((long)output.Length+dictionaryStart.Length,synthetic);
                output.Append(dictionaryStart);
                if(dictionary.Entries.Count>0)
                {
                    stack.Push(("}",frame.Depth));
                    for(var index=dictionary.Entries.Count-1;index>=0;index--)
                    {
                        stack.Push((dictionary.Entries[index].Value,frame.Depth+1));
                        stack.Push((": ",frame.Depth));
                        // Keys are formatted right away and pushed as strings, so they are printed
                        // verbatim when popped.
                        stack.Push((FormatDictionaryKey(dictionary.Entries[index].Key,synthetic),frame.Depth));
                        if(index>0)stack.Push((", ",frame.Depth));
                    }
                }
            }
            else if(frame.Value is RecordValue record)
            {
                if(frame.Depth>=MaxFormatDepth)throw Fail("TL2092", $"Maximum collection formatting depth of {MaxFormatDepth} reached.",synthetic);
                // Non-empty records open with a plain "{", but an empty record renders as "record
                // {}".
                var start=record.Fields.Count==0?"record {}":"{";
                CheckTextLength((long)output.Length+start.Length,synthetic);
                output.Append(start);
                if(record.Fields.Count>0)
                {
                    stack.Push(("}",frame.Depth));
                    for(var index=record.Fields.Count-1;index>=0;index--)
                    {
                        stack.Push((record.Fields[index].Value,frame.Depth+1));
                        stack.Push((": ",frame.Depth));
                        stack.Push((record.Fields[index].Key,frame.Depth));
                        if(index>0)stack.Push((", ",frame.Depth));
                    }
                }
            }
            else
            {
                var text=frame.Value switch
                {
                    null=>"none",
                    bool result=>result?"true":"false",
                    double result=>result.ToString("G",CultureInfo.InvariantCulture),
                    string result=>result,
                    NumberRange range=>range.Start.ToString("G",CultureInfo.InvariantCulture)+"..<"+range.End.ToString("G",CultureInfo.InvariantCulture),
                    UserFunction function=>"<paw "+function.Name+">",
                    VmTask task=>DebugDisplay(task),VmClosure closure=>"<paw "+closure.Function.Name+">",Builtin builtin=>"<builtin "+builtin.Name+">",ModuleValue module=>"<module "+module.Name+">",_=>"<unknown>"
                };
                CheckTextLength((long)output.Length+text.Length,synthetic);
                output.Append(text);
            }
        }
        return output.ToString();
    }
}
