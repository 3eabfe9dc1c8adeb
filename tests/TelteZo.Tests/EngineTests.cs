/*
 * Checks that the Tree, Vm and Jit engines give the same output or error code for the same
 * scripts, and covers what differs by engine: async support, Jit call counts and bytecode loop
 * verification. Scripts.Run and RunText return what a script printed followed by the code it
 * failed with, so one string comparison checks both output and failure.
 */
using TelteZo.Core;

namespace TelteZo.Tests;

public class EngineTests
{
    /// <summary>
    /// Shared with HostTests and ParityTests through MemberData, so an engine added here runs in
    /// those theories too.
    /// </summary>
    public static TheoryData<ExecutionEngine> Engines => new() { ExecutionEngine.Tree, ExecutionEngine.Vm, ExecutionEngine.Jit };

    [Theory]
    [MemberData(nameof(Engines))]
    public void TourScriptPrintsTheSameOnEveryEngine(ExecutionEngine engine)
    {
        var expected = File.ReadAllText(Scripts.PathOf("tour.expected")).ReplaceLineEndings("\n");
        Assert.Equal(expected, Scripts.Run(Scripts.PathOf("tour.teltezo"), engine));
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public void PatternFormsMatchAndFailAlike(ExecutionEngine engine)
    {
        // The expected text shows the dict arm does not match the {a: 1} value, so the wildcard
        // yields none, and the last destructuring names a field the value lacks and stops with
        // TL2062.
        Assert.Equal("rest [2, 3]\nnone\nTL2062", Scripts.RunText("""
            let [first, ..tail] = [1, 2, 3]
            purr("rest", tail)
            purr(match { a: 1 } { { a: 2 } => "two", dict { "a": _ } => "dict", _ => none })
            let { missing } = { present: 1 }
            """, engine));
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public void ListCallbacksReportTheirErrorsFromInsideTheCallback(ExecutionEngine engine)
    {
        // map's callback declares two parameters and calling it gives TL2031; TL2011 comes from
        // assert failing once fold reaches item 2.
        Assert.Equal("TL2031", Scripts.RunText("""
            use "std:list" as list
            list.map([1], paw(a, b) { return a })
            """, engine));
        Assert.Equal("TL2011", Scripts.RunText("""
            use "std:list" as list
            list.fold([1, 2], 0, paw(total, item) { assert(item < 2); return total + item })
            """, engine));
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public void StepBudgetStopsEndlessLoops(ExecutionEngine engine)
    {
        // A 500-step budget ends the empty endless loop with TL2090, so the test cannot hang.
        Assert.Equal("TL2090", Scripts.RunText("while true { }", engine, maxSteps: 500));
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public void AnnotationsAreEnforced(ExecutionEngine engine)
    {
        Assert.Equal("TL2140", Scripts.RunText("let count: number = \"many\"", engine));
        Assert.Equal("TL2140", Scripts.RunText("paw f(xs: list<number>): number { return 1 }\nf([1, \"x\"])", engine));
        Assert.Equal("TL2140", Scripts.RunText("paw f(): string { return 1 }\nf()", engine));
        // A nullable annotation accepts none, so the script prints ok with no code after it.
        Assert.Equal("ok\n", Scripts.RunText("let maybe: number? = none\npurr(\"ok\")", engine));
    }

    [Fact]
    public void AnnotationCheckerRejectsAnUnknownTypeBeforeRunning()
    {
        // The tree is built by hand so Resolver.Check refuses the type name numbr with TL2141
        // without parsing or running; the second case shows a parameter annotation inside a
        // function literal, here list with null as its second argument, is checked the same way.
        var at = new SourceSpan("x", 1, 1);
        var binding = new BindingStmt("x", false, new LiteralExpr(1.0, at), at) { Annotation = new TypeAnnotation("numbr", null, false, at) };
        var error = Assert.Throws<TeltezoException>(() => Resolver.Check(new Script([binding], at)));
        Assert.Equal("TL2141", error.Code);
        var nested = new BindingStmt("f", false, new FunctionExpr(["a"], new BlockExpr([], at), at) { ParameterTypes = [new TypeAnnotation("list", null, false, at)] }, at);
        Assert.Equal("TL2141", Assert.Throws<TeltezoException>(() => Resolver.Check(new Script([nested], at))).Code);
    }

    [Theory]
    [InlineData(ExecutionEngine.Tree, "TL2130")]
    [InlineData(ExecutionEngine.Vm, "42")]
    [InlineData(ExecutionEngine.Jit, "42")]
    public async Task AsyncFunctionsNeedTheVm(ExecutionEngine engine, string expected)
    {
        var path = Scripts.Write("""
            use "std:task" as task
            async paw later(x) {
                await task.delay(1)
                return x + 1
            }
            export async paw main() {
                return await later(41)
            }
            """);
        // Vm and Jit return 42 and Tree throws TL2130; the catch lets one expected value cover
        // both the result text and the code.
        try
        {
            using var instance = ScriptProgram.Load(path).CreateInstance(new() { Engine = engine });
            Assert.Equal(expected, (await instance.InvokeAsync("main"))?.ToString());
        }
        catch (TeltezoException failure)
        {
            Assert.Equal(expected, failure.Code);
        }
    }

    [Fact]
    public void JitCompilesStraightLineFunctionsAndCountsCalls()
    {
        var path = Scripts.Write("paw square(x) { x * x }\nexport paw main() { square(3) + square(4) }");
        using var instance = ScriptProgram.Load(path).CreateInstance(new() { Engine = ExecutionEngine.Jit });
        // 9 + 16 = 25; square is compiled once and both its calls count as compiled, leaving the
        // one call to main as the interpreted call.
        Assert.Equal(25.0, instance.Invoke("main"));
        Assert.Equal(1, instance.JitStatistics.CompiledFunctions);
        Assert.Equal(2, instance.JitStatistics.CompiledCalls);
        Assert.Equal(1, instance.JitStatistics.InterpretedCalls);
    }

    [Fact]
    public void VerifierRequiresACheckpointInEveryLoop()
    {
        // Builds a module function of two instructions, the given op then a Jump back to index 0,
        // with one span per instruction: the smallest loop the verifier can see.
        static BytecodeImage Loop(BytecodeOp body)
        {
            var at = new SourceSpan("<test>", 1, 1);
            var function = new BytecodeFunction("<module>", at, true, [], [], [], [], [], [],
                [new BytecodeInstruction(body), new BytecodeInstruction(BytecodeOp.Jump, 0)], [at, at]);
            return new BytecodeImage([function]);
        }
        BytecodeVerifier.Verify(Loop(BytecodeOp.Tick));
        Assert.Equal("TL2121", Assert.Throws<TeltezoException>(() => BytecodeVerifier.Verify(Loop(BytecodeOp.DebugPoint))).Code);
        var compiled = BytecodeCompiler.Compile(Parser.Parse("let i = 0\nwhile i < 3 { i = i + 1 }\nfor x in [1] { }", "loops.teltezo"), null);
        BytecodeVerifier.Verify(compiled);
    }
}
