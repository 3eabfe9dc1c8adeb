/*
 * Implements the interpreter's built-in JSON module, a small JIT for straight-line bytecode
 * functions, a reentrancy guard, and the bridge to host-registered native modules. JSON parse
 * checks the raw text for surrogates and nesting before System.Text.Json reads it. It then
 * converts elements into script lists, dictionaries, doubles and strings, counting visited nodes
 * against MaxValueLength; stringify walks script values back out with cycle, depth and node
 * checks, and both report data problems as a result record. The JIT caches one DynamicMethod
 * delegate per bytecode function, or null when the function uses anything outside a small set of
 * operations, and the emitted IL calls static helpers that keep the step and nesting accounting.
 * Native calls copy arguments into read-only plain data, charge steps through a callback, and turn
 * host exceptions into script failures.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TelteZo.Core;

public sealed partial class Interpreter
{
    /// <summary>
    /// Both builtins return a result record rather than throwing for bad JSON; only a non-string
    /// input to parse raises TL2010 directly. Pretty output is used only when stringify gets a
    /// second argument that evaluates to true.
    /// </summary>
    private ModuleValue CreateJsonModule(ModuleUnit unit)
    {
        var functions=new Dictionary<string,object?>(StringComparer.Ordinal)
        {
            ["parse"]=new Builtin("std:json.parse",1,1,(args,at)=>args[0] is string text
                ? JsonResult(()=>ParseJson(text,at))
                : throw Fail("TL2010","json.parse() expects a string.",at),VmCallbackKind.None),
            ["stringify"]=new Builtin("std:json.stringify",1,2,(args,at)=>{var pretty=args.Count==2&&Boolean(args[1],at);return JsonResult(()=>StringifyJson(args[0],pretty,at));},VmCallbackKind.None)
        };
        return new ModuleValue(unit,functions);
    }

    /// <summary>
    /// Wraps success as ResultRecord(true, value, null) and failure as ResultRecord(false, null,
    /// {code, message}). A JsonDataException keeps its own code, while any other JsonException from
    /// the reader becomes "invalid_json". Other exceptions, such as step-limit or cancellation
    /// failures raised by Tick, are not caught and still abort the script.
    /// </summary>
    private static RecordValue JsonResult(Func<object?> operation)
    {
        try { return ResultRecord(true,operation(),null); }
        catch(JsonDataException exception) { return ResultRecord(false,null,new RecordValue(new Dictionary<string,object?>{["code"]=exception.Code,["message"]=exception.Message})); }
        catch(JsonException exception) { return ResultRecord(false,null,new RecordValue(new Dictionary<string,object?>{["code"]="invalid_json",["message"]=exception.Message})); }
    }

    private object? ParseJson(string text,SourceSpan at)
    {
        // The length check runs first, so oversized input is rejected before any scanning or
        // parsing.
        if(text.Length>MaxValueLength) throw JsonTooLarge();
        // Runs before JsonDocument.Parse so that unpaired surrogates and nesting deeper than 64
        // get this module's own codes rather than a generic reader error.
        ValidateJsonSource(text);
        // MaxDepth matches the 64-level limit enforced by ValidateJsonSource and by the stringify
        // path.
        var options=new JsonDocumentOptions{MaxDepth=MaxJsonDepth,AllowTrailingCommas=false,CommentHandling=JsonCommentHandling.Disallow};
        using var document=JsonDocument.Parse(text,options);
        // nodes is passed by reference through the whole recursion, so the limit applies to the
        // total count of values in the document, not to each container.
        var nodes=0;
        return ReadJsonValue(document.RootElement,at,ref nodes);
    }

    private object? ReadJsonValue(JsonElement value,SourceSpan at,ref int nodes)
    {
        // Every element, scalars included, costs one step and one node.
        CountJsonNode(at,ref nodes);
        switch(value.ValueKind)
        {
            case JsonValueKind.Null: return null;
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return value.GetString()!;
            case JsonValueKind.Number:
                // Numbers outside double range, such as 1e400, fail here with invalid_number
                // instead of becoming infinity.
                if(!value.TryGetDouble(out var number) || !double.IsFinite(number)) throw new JsonDataException("invalid_number","JSON numbers must fit a finite double-precision number.");
                return number;
            case JsonValueKind.Array:
                var values=new List<object?>();
                foreach(var element in value.EnumerateArray()) values.Add(ReadJsonValue(element,at,ref nodes));
                return values;
            case JsonValueKind.Object:
                var fields=new List<KeyValuePair<string,object?>>();
                var names=new HashSet<string>(StringComparer.Ordinal);
                foreach(var field in value.EnumerateObject())
                {
                    // Each property costs one step on top of the node charged for its value.
                    Tick(at);
                    // EnumerateObject yields properties as written, so a repeated name as in
                    // {"a":1,"a":2} is reported here instead of one value silently winning.
                    if(!names.Add(field.Name)) throw new JsonDataException("duplicate_key","JSON objects cannot contain duplicate keys.");
                    fields.Add(new KeyValuePair<string,object?>(field.Name,ReadJsonValue(field.Value,at,ref nodes)));
                }
                // Field order from the text is preserved in the DictionaryValue.
                return new DictionaryValue(fields);
            default: throw new JsonDataException("invalid_json","Unsupported JSON token.");
        }
    }

    /// <summary>
    /// A single linear pass that tracks only whether it is inside a string and how many containers
    /// are open. Brackets inside strings are ignored, so a string value "[[" adds nothing to the
    /// depth. The counter is only a pre-check; bracket balance and all other syntax are left to
    /// JsonDocument.
    /// </summary>
    private static void ValidateJsonSource(string text)
    {
        ValidateJsonUnicode(text);
        var inString=false; var containers=0;
        for(var i=0;i<text.Length;i++)
        {
            var character=text[i];
            if(inString)
            {
                if(character=='"') inString=false;
                else if(character=='\\' && ++i<text.Length && text[i]=='u' && TryJsonHex(text,i+1,out var escape))
                {
                    // Skips the four hex digits: i now sits on the last digit, and the loop
                    // increment moves past it.
                    i+=4;
                    if(char.IsLowSurrogate(escape)) throw JsonInvalidUnicode();
                    if(char.IsHighSurrogate(escape))
                    {
                        if(i+6>=text.Length || text[i+1]!='\\' || text[i+2]!='u' || !TryJsonHex(text,i+3,out var paired) || !char.IsLowSurrogate(paired)) throw JsonInvalidUnicode();
                        i+=6;
                    }
                }
            }
            else if(character=='"') inString=true;
            else if(character=='[' || character=='{') { if(++containers>MaxJsonDepth) throw JsonTooDeep(); }
            else if(character==']' || character=='}') containers--;
        }
    }

    /// <summary>
    /// Reads exactly four hex digits of either case starting at start; for example, "00e9" gives 0,
    /// 0, 14, 9, which shift together to 0xE9. Returns false without reading when fewer than four
    /// characters remain, and on the first non-hex character.
    /// </summary>
    private static bool TryJsonHex(string text,int start,out char value)
    {
        var result=0; value='\0';
        if(start+4>text.Length) return false;
        for(var i=start;i<start+4;i++)
        {
            var digit=text[i] is >= '0' and <= '9' ? text[i]-'0' : text[i] is >= 'a' and <= 'f' ? text[i]-'a'+10 : text[i] is >= 'A' and <= 'F' ? text[i]-'A'+10 : -1;
            if(digit<0) return false;
            result=(result<<4)|digit;
        }
        value=(char)result;
        return true;
    }

    private string StringifyJson(object? value,bool pretty,SourceSpan at)
    {
        var output=new BoundedJsonText();
        var nodes=0;
        // active holds only the containers on the current path, compared by reference. A value
        // reached again through its own descendant is therefore a cycle, while the same list
        // appearing twice as siblings is allowed.
        var active=new HashSet<object>(ReferenceEqualityComparer.Instance);
        WriteJsonValue(value,output,pretty,0,at,ref nodes,active);
        return output.ToString();
    }

    private void WriteJsonValue(object? value,BoundedJsonText output,bool pretty,int depth,SourceSpan at,ref int nodes,HashSet<object> active)
    {
        // Charges every written value the same way parse does, so the node limit also caps how
        // many values one stringify call can emit.
        CountJsonNode(at,ref nodes);
        switch(value)
        {
            case null: output.Add("null"); break;
            case bool boolean: output.Add(boolean ? "true" : "false"); break;
            case double number:
                if(!double.IsFinite(number)) throw new JsonDataException("invalid_number","JSON numbers must be finite.");
                // "R" with the invariant culture gives a round-trippable form with a '.' decimal
                // separator whatever the host's locale.
                output.Add(number.ToString("R",CultureInfo.InvariantCulture)); break;
            case string text:
                WriteJsonString(text,output);break;
            case List<object?> array:
                // The finally removes the list from the active path even when a nested write
                // throws, keeping the set consistent for the caller.
                BeginJsonContainer(value,depth,active);
                try
                {
                    output.Add('[');
                    for(var i=0;i<array.Count;i++)
                    {
                        if(i>0) output.Add(',');
                        JsonIndent(output,pretty,depth+1);
                        WriteJsonValue(array[i],output,pretty,depth+1,at,ref nodes,active);
                    }
                    // Empty containers stay as [] even when pretty; otherwise the closing bracket
                    // goes on its own line at the parent's indent.
                    if(array.Count>0) JsonIndent(output,pretty,depth);
                    output.Add(']');
                }
                finally { active.Remove(value); }
                break;
            case RecordValue record:
                // The script value itself is passed as identity, so cycle tracking keys on the
                // record or dictionary object rather than on its field list.
                WriteJsonObject(value,record.Fields,output,pretty,depth,at,ref nodes,active); break;
            case DictionaryValue map:
                WriteJsonObject(value,map.Entries,output,pretty,depth,at,ref nodes,active); break;
            default:
                throw new JsonDataException("unsupported_value","JSON cannot represent a "+TypeName(value)+" value.");
        }
    }

    /// <summary>
    /// Shared by records and dictionaries. Keys are written in their stored order, one step is
    /// charged per field on top of each value's node, and pretty output puts a space after the
    /// colon.
    /// </summary>
    private void WriteJsonObject(object identity,IReadOnlyList<KeyValuePair<string,object?>> fields,BoundedJsonText output,bool pretty,int depth,SourceSpan at,ref int nodes,HashSet<object> active)
    {
        BeginJsonContainer(identity,depth,active);
        try
        {
            output.Add('{');
            for(var i=0;i<fields.Count;i++)
            {
                Tick(at);
                if(i>0) output.Add(',');
                JsonIndent(output,pretty,depth+1);
                WriteJsonString(fields[i].Key,output); output.Add(pretty ? ": " : ":");
                WriteJsonValue(fields[i].Value,output,pretty,depth+1,at,ref nodes,active);
            }
            if(fields.Count>0) JsonIndent(output,pretty,depth);
            output.Add('}');
        }
        finally { active.Remove(identity); }
    }

    private static void BeginJsonContainer(object value,int depth,HashSet<object> active)
    {
        // depth counts the containers already open above this one, starting at 0 for the root. So
        // 64 nested containers are allowed, and the 65th, which begins at depth 64, fails with
        // too_deep.
        if(depth>=MaxJsonDepth) throw JsonTooDeep();
        // The depth check comes first, so a container that is both too deep and cyclic reports
        // too_deep.
        if(!active.Add(value)) throw new JsonDataException("unsupported_value","JSON cannot represent cyclic values.");
    }

    /// <summary>
    /// Per-value charge shared by parse and stringify: one interpreter step, then one node against
    /// MaxValueLength, the same constant that caps the parse input length.
    /// </summary>
    private void CountJsonNode(SourceSpan at,ref int nodes)
    {
        Tick(at);
        if(++nodes>MaxValueLength) throw JsonTooLarge();
    }
    /// <summary>
    /// Pretty output starts a new line and indents two spaces per depth level, so a field at depth
    /// 2 gets four spaces.
    /// </summary>
    private static void JsonIndent(BoundedJsonText output,bool pretty,int depth)
    {
        if (!pretty) return;
        output.Add('\n');
        output.Spaces(depth * 2);
    }

    private static void WriteJsonString(string text,BoundedJsonText output)
    {
        // Validation runs before the opening quote, so an unpaired surrogate in a value or a key
        // fails with invalid_unicode before any part of this string is written.
        ValidateJsonUnicode(text); output.Add('"');
        foreach(var character in text) switch(character)
        {
            case '"': output.Add("\\\"");break;
            case '\\': output.Add("\\\\");break;
            case '\b': output.Add("\\b");break;
            case '\f': output.Add("\\f");break;
            case '\n': output.Add("\\n");break;
            case '\r': output.Add("\\r");break;
            case '\t': output.Add("\\t");break;
            default:
                if(character<' ') output.Add("\\u"+((int)character).ToString("x4",CultureInfo.InvariantCulture));
                else output.Add(character);
                break;
        }
        output.Add('"');
    }

    /// <summary>
    /// A high surrogate followed by a low one is accepted, and both are skipped via ++i. A lone low
    /// surrogate, or a high surrogate at the end or before anything but a low surrogate, throws.
    /// </summary>
    private static void ValidateJsonUnicode(string text)
    {
        for(var i=0;i<text.Length;i++)
        {
            if(!char.IsSurrogate(text[i])) continue;
            if(char.IsHighSurrogate(text[i]) && i+1<text.Length && char.IsLowSurrogate(text[++i])) continue;
            throw JsonInvalidUnicode();
        }
    }

    private static JsonDataException JsonInvalidUnicode() => new("invalid_unicode","JSON text and keys must contain valid Unicode; unpaired surrogates are not supported.");
    private static JsonDataException JsonTooDeep() => new("too_deep","JSON nesting exceeds 64 container levels.");
    private static JsonDataException JsonTooLarge() => new("too_large",$"JSON exceeds the {MaxValueLength} text or visited-value limit.");

    /// <summary>
    /// Preparation time is accumulated in Stopwatch ticks and converted to seconds by dividing by
    /// Stopwatch.Frequency.
    /// </summary>
    public JitStatistics JitStatistics => new(jitCompiled,jitUnsupported,jitCalls,jitFallbackCalls) { PreparationTime=TimeSpan.FromSeconds(jitPreparationTicks/(double)Stopwatch.Frequency)};

    /// <summary>
    /// Returns false whenever the caller must run the function in the normal interpreter: the JIT
    /// engine is off, a debugger is attached, or the compiler rejected the function.
    /// </summary>
    private bool TryJitCall(VmClosure closure,IReadOnlyList<object?> arguments,out object? result)
    {
        result=null;
        if(engine!=ExecutionEngine.Jit) return false;
        // With a debugger attached, every call falls back, so stepping and debug points stay in
        // the interpreter; each such call is counted as a fallback.
        if(debugger is not null) {jitFallbackCalls++;return false;}
        // Null results are cached as well as compiled bodies, so a rejected function is analysed
        // once and later calls go straight to the fallback count.
        if(!jitBodies.TryGetValue(closure.Function,out var body)) { var started=Stopwatch.GetTimestamp(); body=CompileJit(closure.Function); jitPreparationTicks+=Stopwatch.GetTimestamp()-started; jitBodies.Add(closure.Function,body); if(body is null) jitUnsupported++; else jitCompiled++; }
        if(body is null) {jitFallbackCalls++;return false;}
        jitCalls++;
        // JitEnter raises evaluationDepth and JitLeave lowers it; if the body throws between them,
        // the restore in finally puts the depth back.
        var savedDepth=evaluationDepth;
        try { result=body(this,closure.Function,arguments); }
        finally { evaluationDepth=savedDepth; }
        // The compiled body returns directly, so the declared return type is checked here.
        // Failures are reported at the annotation's span, or at the function's span when there is
        // no annotation.
        CheckAnnotatedValue(result,closure.Function.ReturnType,closure.Function.ReturnType?.Span ?? closure.Function.Span);
        return true;
    }

    /// <summary>
    /// Accepts only non-entry, non-async functions with no captures, at most 4096 instructions and
    /// no locals besides parameters. Such a function may use only stack, constant, parameter-load,
    /// unary, binary and boolean-check operations, with a single trailing Return. Rejection returns
    /// null rather than throwing.
    /// </summary>
    private static JitBody? CompileJit(BytecodeFunction function)
    {
        if(!RuntimeFeature.IsDynamicCodeSupported||!RuntimeFeature.IsDynamicCodeCompiled||function.IsEntry||function.IsAsync||function.Captures.Count!=0||function.InstructionCount>4096||function.Locals.Count!=function.Parameters.Count) return null;
        // Maps each parameter's local slot to its position in the argument list; for example,
        // slots [3, 5] give {3:0, 5:1}, so slot 5 loads arguments[1].
        var parameterSlot=function.ParameterSlots.Select((slot,index)=>(slot,index)).ToDictionary(pair=>pair.slot,pair=>pair.index);
        for(var i=0;i<function.InstructionCount;i++)
        {
            var instruction=function.ReadInstruction(i);
            if((instruction.Op==BytecodeOp.LoadLocal||instruction.Op==BytecodeOp.EvaluateLocal)&&!parameterSlot.ContainsKey(instruction.A)) return null;
            // The emitted IL has no branches, so Return is accepted only as the final instruction.
            if(instruction.Op==BytecodeOp.Return && i!=function.InstructionCount-1) return null;
            if(instruction.Op is not (BytecodeOp.Tick or BytecodeOp.EnterExpression or BytecodeOp.LeaveExpression or BytecodeOp.Constant or BytecodeOp.None or BytecodeOp.Pop or BytecodeOp.Dup or BytecodeOp.LoadLocal or BytecodeOp.EnterScope or BytecodeOp.LeaveScope or BytecodeOp.Unary or BytecodeOp.Binary or BytecodeOp.RequireBoolean or BytecodeOp.Return or BytecodeOp.EvaluateConstant or BytecodeOp.EvaluateLocal or BytecodeOp.DebugPoint)) return null;
        }
        // The method is owned by Interpreter with skipVisibility, so the emitted code can call the
        // private static Jit helpers below; its parameters mirror JitBody: runtime, function,
        // argument list.
        var method=new DynamicMethod("TelteZo_"+function.Name,typeof(object),new[]{typeof(Interpreter),typeof(BytecodeFunction),typeof(IReadOnlyList<object>)},typeof(Interpreter),skipVisibility:true);
        // left and right are scratch locals used to reorder operands on the IL stack.
        var il=method.GetILGenerator();var left=il.DeclareLocal(typeof(object));var right=il.DeclareLocal(typeof(object));
        for(var i=0;i<function.InstructionCount;i++)
        {
            var instruction=function.ReadInstruction(i);
            // EnterScope, LeaveScope and DebugPoint have no case here, so they emit nothing.
            switch(instruction.Op)
            {
                case BytecodeOp.Tick: EmitBoundary(i,il); EmitHelper(nameof(JitTick),il);break;
                case BytecodeOp.EnterExpression: EmitBoundary(i,il); EmitHelper(nameof(JitEnter),il);break;
                case BytecodeOp.LeaveExpression: il.Emit(OpCodes.Ldarg_0); EmitHelper(nameof(JitLeave),il);break;
                case BytecodeOp.Constant: case BytecodeOp.EvaluateConstant:
                    // EvaluateConstant first does the leaf check, a step plus the nesting limit,
                    // and then loads the constant exactly as Constant does.
                    if(instruction.Op==BytecodeOp.EvaluateConstant) {EmitBoundary(i,il);EmitHelper(nameof(JitLeaf),il);} EmitBoundary(i,il);EmitHelper(nameof(JitConstant),il);break;
                case BytecodeOp.None: il.Emit(OpCodes.Ldnull); break;
                case BytecodeOp.Pop: il.Emit(OpCodes.Pop); break;
                case BytecodeOp.Dup: il.Emit(OpCodes.Dup);break;
                case BytecodeOp.LoadLocal: case BytecodeOp.EvaluateLocal:
                    if(instruction.Op==BytecodeOp.EvaluateLocal) {EmitBoundary(i,il);EmitHelper(nameof(JitLeaf),il);}
                    // Parameter loads read arguments[index] through the IReadOnlyList indexer,
                    // using the slot-to-index map built above.
                    il.Emit(OpCodes.Ldarg_2);EmitInt(parameterSlot[instruction.A],il);il.Emit(OpCodes.Callvirt,typeof(IReadOnlyList<object>).GetProperty("Item")!.GetMethod!);break;
                case BytecodeOp.Binary:
                    // Both operands are popped into locals so that the helper's leading arguments
                    // can be pushed beneath them, since JitBinary takes left and right last.
                    il.Emit(OpCodes.Stloc,right);il.Emit(OpCodes.Stloc,left);EmitBoundary(i,il);il.Emit(OpCodes.Ldloc,left);il.Emit(OpCodes.Ldloc,right);EmitHelper(nameof(JitBinary),il);break;
                case BytecodeOp.Unary: case BytecodeOp.RequireBoolean:
                    il.Emit(OpCodes.Stloc,left);EmitBoundary(i,il);il.Emit(OpCodes.Ldloc,left);EmitHelper(instruction.Op==BytecodeOp.Unary?nameof(JitUnary):nameof(JitBoolean),il);break;
                case BytecodeOp.Return: il.Emit(OpCodes.Ret); break;
            }
        }
        return (JitBody)method.CreateDelegate(typeof(JitBody));
    }
    /// <summary>
    /// Each helper reads the source span for ip from the function, so failures point at the
    /// location of that instruction.
    /// </summary>
    private static void JitTick(Interpreter runtime,BytecodeFunction function,int ip) { runtime.Tick(function.ReadSpan(ip)); }
    /// <summary>
    /// Charges a step and fails with TL2092 once evaluationDepth reaches 64; JitEnter runs this
    /// check before incrementing, so only depths 0 through 63 may enter.
    /// </summary>
    private static void JitLeaf(Interpreter runtime,BytecodeFunction function,int ip) { runtime.Tick(function.ReadSpan(ip));if(runtime.evaluationDepth>=MaxEvaluationDepth) throw Fail("TL2092","Maximum evaluation nesting of 64 reached.",function.ReadSpan(ip)); }
    private static void JitEnter(Interpreter runtime,BytecodeFunction function,int ip) { JitLeaf(runtime,function,ip);runtime.evaluationDepth++; }
    private static void JitLeave(Interpreter runtime) { runtime.evaluationDepth--; }
    private static object? JitConstant(Interpreter runtime,BytecodeFunction function,int ip)
    {
        var value=function.ReadOperand(function.ReadInstruction(ip).A);
        // Constant strings are checked against the text length limit on every load.
        if(value is string text) CheckTextLength(text.Length,function.ReadSpan(ip));
        return value;
    }
    private static object? JitBinary(Interpreter runtime,BytecodeFunction function,int ip,object? left,object? right)
    {
        // The operand is a BytecodeBinary whose operator and Left and Right entries are passed to
        // BinaryValue along with the two values.
        var operation=(BytecodeBinary)function.ReadOperand(function.ReadInstruction(ip).A);
        return BinaryValue(operation.Operator,left,right,function.ReadSpan(ip),operation.Left,operation.Right);
    }
    private static object? JitUnary(Interpreter runtime,BytecodeFunction function,int ip,object? value) { return UnaryValue((string)function.ReadOperand(function.ReadInstruction(ip).A),value,function.ReadSpan(ip)); }
    /// <summary>
    /// Boolean fails for non-boolean values; otherwise the result is boxed so the next emitted
    /// operation can take it as an object.
    /// </summary>
    private static object? JitBoolean(Interpreter runtime,BytecodeFunction function,int ip,object? value) { return BoxVmBoolean(Boolean(value,function.ReadSpan(ip))); }

    /// <summary>
    /// A single executing flag makes the interpreter non-reentrant: a nested run while one is
    /// active throws, and the flag is cleared in finally even when the operation fails.
    /// </summary>
    private object? GuardExecution(Func<object?> operation)
    {
        if(executing) throw new InvalidOperationException("An interpreter cannot execute another program while a call is running.");
        executing=true;
        try { return operation(); }
        finally { executing=false; }
    }

    private ModuleValue CreateNativeModule(ModuleUnit unit)
    {
        // The module is looked up in this interpreter's host by unit id, and its export names must
        // equal the set the loader checked. Extra or missing functions fail with TL2070 rather
        // than binding differently than checked.
        if(!host.TryGetModule(unit.Id,out var module)) throw Fail("TL2070",$"Native module '{unit.Id}' is not registered in this interpreter's host.",unit.Script.Span);
        if(!unit.Exports.SetEquals(module.Functions.Keys)) throw Fail("TL2070",$"Native module '{unit.Id}' has different exports than the module checked by the loader. Use the same RuntimeHost for loading and execution.",unit.Script.Span);
        var functions=new Dictionary<string,object?>(StringComparer.Ordinal);
        foreach(var function in module.Functions.Values)
        {
            functions.Add(function.Name,new Builtin(module.Name+"."+function.Name,function.MinimumArguments,function.MaximumArguments,
                (arguments,at)=>function.IsAsync ? CreateNativeTask(function,arguments,at) : InvokeNative(function,arguments,at),VmCallbackKind.None){IsAsync=function.IsAsync});
        }
        return new ModuleValue(unit,functions);
    }

    private object? InvokeNative(NativeFunction function,IReadOnlyList<object?> arguments,SourceSpan at)
    {
        // The callback lets host code charge evaluation steps. It checks cancellation first, then
        // compares count with the remaining budget maxSteps - steps instead of adding first; with
        // maxSteps 1000 and steps 990, charging 10 succeeds and charging 11 fails with TL2090.
        var context=new NativeCallContext(at,count=>{CheckCancellation(at);if(count>maxSteps-steps) throw Fail("TL2090",$"Execution limit of {maxSteps} evaluation steps reached.",at);steps+=count;},executionCancellation);
        // TeltezoException passes through unchanged, and cancellation maps to TL2094 only when this
        // execution's token was cancelled. Any other host exception except out-of-memory or stack
        // overflow becomes TL2081 with its message, and the context is closed in every case.
        try
        {
            var nodes=0;
            // Arguments are copied into read-only plain data before the callback runs, so host
            // code never receives script containers.
            var exported=arguments.Select(value=>ExportNativeValue(value,at,0,ref nodes)).ToArray();
            var result=function.Callback(context,Array.AsReadOnly(exported));
            // nodes restarts at zero, so the arguments and the result each get their own
            // MaxValueLength budget.
            nodes=0;return ImportNativeValue(result,at,0,ref nodes,new HashSet<object>(ReferenceEqualityComparer.Instance));
        }
        catch(TeltezoException) { throw; }
        catch(OperationCanceledException) when(executionCancellation.IsCancellationRequested) { throw Fail("TL2094","Script execution was cancelled.",at); }
        catch(Exception exception) when(exception is not OutOfMemoryException and not StackOverflowException) { throw Fail("TL2081","Native function '"+function.Name+"' failed: "+exception.Message,at); }
        finally { context.Close(); }
    }

    /// <summary>
    /// depth starts at 0 for each top-level argument, so levels 0 through 64 pass and level 65
    /// fails with TL2082.
    /// </summary>
    private void CountNativeNode(SourceSpan at,int depth,ref int nodes)
    {
        Tick(at);
        if(depth>MaxNativeDepth) throw Fail("TL2082","Native data nesting exceeds 64 levels.",at);
        if(++nodes>MaxValueLength) throw Fail("TL2093","Native data exceeds the total value limit.",at);
    }

    private object? ExportNativeValue(object? value,SourceSpan at,int depth,ref int nodes)
    {
        CountNativeNode(at,depth,ref nodes);
        switch(value)
        {
            case null or bool: return value;
            // Non-finite doubles do not match this case and fall through to the default failure.
            case double number when double.IsFinite(number): return number;
            case string text: CheckTextLength(text.Length,at);return text;
            // Lists become read-only arrays, records become read-only dictionaries with ordinal
            // keys, and dictionaries become NativeDictionary with entry order kept. Each
            // container's length and each key's length are checked against the value limits before
            // copying.
            case List<object?> array:
                CheckListLength(array.Count,at);
                var exported=new object?[array.Count];
                for(var i=0;i<array.Count;i++) exported[i]=ExportNativeValue(array[i],at,depth+1,ref nodes);
                return Array.AsReadOnly(exported);
            case RecordValue record:
                CheckListLength(record.Fields.Count,at);
                var fields=new Dictionary<string,object?>(StringComparer.Ordinal);
                foreach(var pair in record.Fields) { CheckTextLength(pair.Key.Length,at);fields.Add(pair.Key,ExportNativeValue(pair.Value,at,depth+1,ref nodes)); }
                return new ReadOnlyDictionary<string,object?>(fields);
            case DictionaryValue map:
                CheckListLength(map.Entries.Count,at);
                var entries=new List<KeyValuePair<string,object?>>(map.Entries.Count);
                foreach(var pair in map.Entries) { CheckTextLength(pair.Key.Length,at);entries.Add(new KeyValuePair<string,object?>(pair.Key,ExportNativeValue(pair.Value,at,depth+1,ref nodes))); }
                return new NativeDictionary(entries);
            default: throw Fail("TL2082","Native functions accept data values only; cannot pass a "+TypeName(value)+" value.",at);
        }
    }
}
