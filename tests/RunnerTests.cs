/*
 * Exercises each PLC runner through the shared IPLCRunner calls of initialize, register reads and
 * writes, execStep and destroy. PLCGen only stores values, while the other runners load control
 * logic from C# source, a native library, a .NET assembly built during the test, or a type name
 * chosen by PLCCode. AssertRunsLogic is the common check that each runner's loaded logic ran its
 * initialize and one step. Most tests also check that a missing or broken input makes initialize
 * return false.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Threading;
using Xunit;

public class RunnerTests
{
    /// <summary>
    /// Artifacts such as PLCDynamicCode.cs, libcontrol.so and the program's exe are looked up next
    /// to the test assembly.
    /// </summary>
    public static string OutputFile(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }

    // The example logic and the test control program both set hr[10] = 7 in initialize, and
    // hr[1] = 2 * hr[0] in execStep.
    static void AssertRunsLogic(IPLCRunner plc, string file_name)
    {
        Assert.True(plc.initialize(file_name));
        // Read ranges include both ends, so (10, 10) returns exactly one register.
        Assert.Equal(new ushort[] { 7 }, plc.readHoldingRegisters(10, 10));
        plc.writeHoldingRegisters(0, new ushort[] { 21 });
        plc.execStep();
        // The range (0, 1) returns two registers: the 21 written here and 2 * 21 = 42 from the
        // step.
        Assert.Equal(new ushort[] { 21, 42 }, plc.readHoldingRegisters(0, 1));
    }

    [Fact]
    public void PLCGenKeepsWhatIsWrittenToEachTable()
    {
        IPLCRunner plc = new PLCGeneric.PLCGen("gen", 1);
        Assert.True(plc.initialize(""));
        plc.writeCoils(998, new byte[] { 0, 1 });
        plc.writeInputRegisters(3, new ushort[] { 5 });
        plc.writeHoldingRegisters(4, new ushort[] { 6, 7 });
        plc.writeDiagnosticRegisters(15, new byte[] { 1 });
        plc.writeCounter(8, 9);
        plc.writeGeneralRegisters(2, new double[] { 1.5 });
        // The test expects the step to leave every written value as it was.
        plc.execStep();

        Assert.Equal(new byte[] { 0, 1 }, plc.readCoils(998, 999));
        Assert.Equal(new ushort[] { 5 }, plc.readInputRegisters(3, 3));
        Assert.Equal(new ushort[] { 6, 7 }, plc.readHoldingRegisters(4, 5));
        Assert.Equal(new byte[] { 1 }, plc.readDiagnosticRegisters(15, 15));
        Assert.Equal(9, plc.readCounter(8));
        Assert.Equal(new double[] { 1.5 }, plc.readGeneralRegisters(2, 2));
        // Discrete input 0 is never written here, yet the test expects it to read 1.
        Assert.Equal(new byte[] { 1 }, plc.readDiscreteInputs(0, 0));
        // Coil 999 is readable but a range reaching 1000 throws, so the coil table ends at index
        // 999.
        Assert.Throws<IndexOutOfRangeException>(() => plc.readCoils(999, 1000));
    }

    [Fact]
    public void PLCRunnerCompilesAndRunsCSharpLogic()
    {
        string source = OutputFile("PLCDynamicCode.cs");
        IPLCRunner plc = new PLCCodeRunner.PLCRunner("runner", 1);
        AssertRunsLogic(plc, source);
        // A runner that is already initialized refuses a second initialize.
        Assert.False(plc.initialize(source));

        string broken = Path.GetTempFileName();
        // This source has a syntax error, so compiling it fails and initialize returns false
        // rather than throwing.
        File.WriteAllText(broken, "namespace PLCCodeRunner { public class PLCDynamicCode { void x( } }");
        Assert.False(new PLCCodeRunner.PLCRunner("broken", 2).initialize(broken));
        File.Delete(broken);
    }

    [Fact]
    public void PLCLoaderRunsNativeLogic()
    {
        PLCDllLoader.PLCLoader plc = new PLCDllLoader.PLCLoader("loader", 1);
        AssertRunsLogic(plc, OutputFile("libcontrol.so"));
        // Once destroyed, the loader loads the library again and runs none of a freed one.
        plc.destroy();
        // After destroy, the same loader can initialize again.
        Assert.True(plc.initialize(OutputFile("libcontrol.so")));
        plc.destroy();
        // A second destroy in a row must not throw.
        plc.destroy();
        // Once destroyed, stepping fails with a null reference instead of calling into a freed
        // library.
        Assert.Throws<NullReferenceException>(() => plc.execStep());
        Assert.False(new PLCDllLoader.PLCLoader("missing", 2).initialize(OutputFile("missing.so")));
    }

    [Fact]
    public void PLCNetLoaderRunsAssemblyLogic()
    {
        string assembly = Path.Combine(Path.GetTempPath(), "PLCNetLoaderTest.dll");
        // The class mirrors the control program's logic, and each method receives the five
        // register tables as arrays.
        CompilerResults compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new CompilerParameters { OutputAssembly = assembly },
            "public class PLC {" +
            " public void initialize(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr) { hr[10] = 7; }" +
            " public void execStep(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr) { hr[1] = (ushort)(hr[0] * 2); } }");
        // Compile errors fail the test here, before the loader ever sees the assembly.
        Assert.False(compiled.Errors.HasErrors);

        AssertRunsLogic(new PLCNetDllLoader.PLCNetLoader("net", 1), assembly);
        Assert.False(new PLCNetDllLoader.PLCNetLoader("missing", 2).initialize(OutputFile("missing.dll")));
    }

    [Fact]
    public void PLCCodeScansTheRunnerThatCodeTypeNames()
    {
        calmeDor.Communication.PLCCode plc = new calmeDor.Communication.PLCCode(null, 3, 20, "PLCRunner", OutputFile("PLCDynamicCode.cs"));
        Assert.True(plc.initialize());
        // The runner's name is the numeric id passed to the constructor, turned into text.
        Assert.Equal("3", plc.getName());
        plc.writeHoldingRegisters(0, new ushort[] { 4 });
        // The test never calls execStep, so hr[1] = 8 can only come from PLCCode stepping the
        // logic on its own during this wait.
        Thread.Sleep(300);
        Assert.Equal(new ushort[] { 4, 8 }, plc.readHoldingRegisters(0, 1));
        plc.destroy();

        // An unknown type name and a known type with a missing file both make initialize fail.
        Assert.False(new calmeDor.Communication.PLCCode(null, 4, 20, "PLCUnknown", "").initialize());
        Assert.False(new calmeDor.Communication.PLCCode(null, 5, 20, "PLCLoader", OutputFile("missing.so")).initialize());
    }

    [Fact]
    public void PLCNativeLoaderRunsNativeLogicThroughTheHelperLibrary()
    {
        PLCNativeLibLoader.PLCNativeLoader plc = new PLCNativeLibLoader.PLCNativeLoader("native", 1);
        AssertRunsLogic(plc, OutputFile("libcontrol.so"));

        byte[] di = new byte[2], coil = new byte[2], ir = new byte[2], hr = new byte[2], genr = new byte[2];
        // The call marks, one byte per register, which registers the logic reads. Only hr[0] is
        // expected to be marked, and no input registers.
        plc.getRequiredReadRegisters(di, coil, ir, hr, genr);
        Assert.Equal(new byte[] { 1, 0 }, hr);
        Assert.Equal(new byte[] { 0, 0 }, ir);
        plc.destroy();

        Assert.False(new PLCNativeLibLoader.PLCNativeLoader("missing", 2).initialize(OutputFile("missing.so")));
    }
}
