/*
 * Tests how scripts call native functions from a RuntimeHost and how an instance reports failures.
 * Load writes each script to a fresh temp file and loads it with the host:shop module, and each
 * test invokes exported functions and checks results or diagnostic codes.
 */
using TelteZo.Core;

namespace TelteZo.Tests;

public class HostTests
{
    /// <summary>
    /// tax returns half its argument, broken always throws, and the async price waits a millisecond
    /// and returns 3 for apple and 5 otherwise.
    /// </summary>
    static RuntimeHost Host() => new([new NativeModule("host:shop", [
        new NativeFunction("tax", 1, 1, (_, args) => (double)args[0] * 0.5),
        new NativeFunction("broken", 0, 0, (_, _) => throw new InvalidOperationException("out of stock")),
        NativeFunction.Async("price", 1, 1, async (_, args) => { await Task.Delay(1); return args[0] is "apple" ? 3.0 : 5.0; })
    ])]);

    static ScriptProgram Load(string text) => ScriptProgram.Load(Scripts.Write(text), Host());

    [Theory]
    [MemberData(nameof(EngineTests.Engines), MemberType = typeof(EngineTests))]
    public void ScriptsCallHostFunctions(ExecutionEngine engine)
    {
        using var instance = Load("use \"host:shop\" as shop\nexport paw total(net) { return net + shop.tax(net) }").CreateInstance(new() { Engine = engine });
        // 10 + 10 * 0.5 = 15.
        Assert.Equal(15.0, instance.Invoke("total", [10.0]));
        Assert.Contains("total", instance.Functions.Keys);
    }

    [Theory]
    [InlineData(ExecutionEngine.Vm)]
    [InlineData(ExecutionEngine.Jit)]
    public async Task AsyncHostFunctionsAreAwaited(ExecutionEngine engine)
    {
        using var instance = Load("use \"host:shop\" as shop\nexport async paw cost(item, count) { return await shop.price(item) * count }").CreateInstance(new() { Engine = engine });
        // price gives 3 for apple, times 2 = 6; cost called with one of its two arguments comes
        // back as diagnostic TL2031, not an exception.
        Assert.Equal(6.0, await instance.InvokeAsync("cost", ["apple", 2.0]));
        var failed = await instance.TryInvokeAsync("cost", ["apple"]);
        Assert.Equal("TL2031", failed.Diagnostic!.Code);
    }

    [Fact]
    public void AsyncHostFunctionsAreRefusedOnTheTreeEngine()
    {
        using var instance = Load("use \"host:shop\" as shop\nexport paw cost() { return shop.price(\"apple\") }").CreateInstance();
        Assert.Equal("TL2130", instance.TryInvoke("cost").Diagnostic!.Code);
    }

    [Fact]
    public void TryInvokeReportsDiagnosticsInsteadOfThrowing()
    {
        using var instance = Load("use \"host:shop\" as shop\nexport paw half(x) { return x / 2 }\nexport paw fail() { return shop.broken() }\nexport paw oops() { return 1 + \"a\" }").CreateInstance(new() { Engine = ExecutionEngine.Vm });
        // Failures come back as results: an unknown name gives TL2110, an extra argument TL2031,
        // broken's host exception TL2081, and number plus string TL2010 with oops as the first
        // call-stack frame; the last call shows the instance still works.
        Assert.Equal("TL2110", instance.TryInvoke("missing").Diagnostic!.Code);
        Assert.Equal("TL2031", instance.TryInvoke("half", [1.0, 2.0]).Diagnostic!.Code);
        Assert.Equal("TL2081", instance.TryInvoke("fail").Diagnostic!.Code);
        var error = instance.TryInvoke("oops");
        Assert.False(error.Success);
        Assert.Equal("TL2010", error.Diagnostic!.Code);
        Assert.StartsWith("oops at ", error.Diagnostic.CallStack[0]);
        Assert.True(instance.TryInvoke("half", [3.0]).Success);
    }

    [Fact]
    public async Task InstancesRefuseOverlappingCallsAndCallsAfterDispose()
    {
        // No using declaration, because the test disposes the instance midway to check a later
        // call.
        var instance = Load("use \"std:task\" as task\nexport async paw slow() { await task.delay(50)\nreturn 1 }\nexport paw quick() { return 2 }").CreateInstance(new() { Engine = ExecutionEngine.Vm });
        var pending = instance.InvokeAsync("slow");
        // slow is still inside its 50 ms delay, so a second call on the same instance gets TL2111;
        // after Dispose a call gets TL2112.
        Assert.Equal("TL2111", instance.TryInvoke("quick").Diagnostic!.Code);
        Assert.Equal(1.0, await pending);
        instance.Dispose();
        Assert.Equal("TL2112", instance.TryInvoke("quick").Diagnostic!.Code);
    }

    [Fact]
    public void UnregisteredHostModulesAreRefusedAtLoad()
    {
        // The unregistered host module fails Load itself, before any instance exists.
        var error = Assert.Throws<TeltezoException>(() => Load("use \"host:bank\" as bank"));
        Assert.Equal("TL3001", error.Code);
    }
}
