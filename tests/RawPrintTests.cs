/*
 * Runs the built lorderel-rawprint program once per call, piping a payload to its standard input
 * and returning its exit code and trimmed standard error. Each test object gets its own temporary
 * folder with one printer subfolder, passed to the program through WINSPOOL_DIR. Printed bytes
 * land in that subfolder's port file, and queue state is set by writing hex text into its
 * attributes or status file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built program as a user does, against the spooler stand-in in stubs/, with a fresh
// folder of printers for each test.
public class RawPrintTests : IDisposable
{
    const string Printer = "Küche";

    // ESC @ (initialize), text, then GS V 0 (cut): the control and NUL bytes must pass unchanged.
    static readonly byte[] Receipt = { 0x1B, 0x40, (byte)'H', (byte)'i', 0x0A, 0x1D, 0x56, 0x00 };

    /// <summary>
    /// Field initializers run before the constructor body, so spoolDir is already set when the
    /// constructor builds port.
    /// </summary>
    readonly string spoolDir = Directory.CreateTempSubdirectory("winspool").FullName;
    readonly string port;

    public RawPrintTests()
    {
        port = Path.Combine(spoolDir, Printer, "port");
        Directory.CreateDirectory(Path.Combine(spoolDir, Printer));
    }

    public void Dispose() => Directory.Delete(spoolDir, true);

    (int ExitCode, string Error) Run(byte[] payload, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "lorderel-rawprint"))
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument without quoting or splitting, so " " arrives as a
        // single argument holding one space.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WINSPOOL_DIR"] = spoolDir;
        using var process = Process.Start(start)!;
        try
        {
            process.StandardInput.BaseStream.Write(payload);
            process.StandardInput.Close();
        }
        // A wrong call exits without reading its input, which may close the pipe first.
        catch (IOException) { }
        // Reading standard error to its end before waiting keeps a full error pipe from stalling
        // both processes.
        var error = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void HandsThePayloadToThePortUnchanged()
    {
        Assert.Equal(0, Run(Receipt, Printer).ExitCode);
        Assert.Equal(Receipt, File.ReadAllBytes(port));
    }

    [Fact]
    public void RefusesAWrongCallAndAnEmptyPayload()
    {
        foreach (var args in new[] { new string[0], new[] { " " } })
        {
            var (exitCode, error) = Run(Receipt, args);
            Assert.Equal(2, exitCode);
            Assert.StartsWith("usage: lorderel-rawprint <printer name>", error);
        }
        Assert.Equal((2, "empty payload"), Run(new byte[0], Printer));
        Assert.False(File.Exists(port));
    }

    [Fact]
    public void RefusesAnUnknownPrinter()
    {
        var (exitCode, error) = Run(Receipt, "Bar");
        Assert.Equal(3, exitCode);
        Assert.StartsWith("OpenPrinter failed", error);
    }

    /// <summary>
    /// The same value 400 stops printing in attributes but not in status, so the program must read
    /// the two files differently.
    /// </summary>
    [Theory]
    [InlineData("attributes", "400", 5, "printer is offline (work offline)")]
    [InlineData("status", "10", 5, "printer is not ready (status 0x10)")]
    [InlineData("status", "400", 0, "")]
    public void PrintsOnlyToAReadyQueue(string file, string hex, int expectedExit, string expectedError)
    {
        File.WriteAllText(Path.Combine(spoolDir, Printer, file), hex);
        var (exitCode, error) = Run(Receipt, Printer);
        Assert.Equal(expectedExit, exitCode);
        Assert.Equal(expectedError, error);
        // The port file must exist exactly when the exit code is 0.
        Assert.Equal(expectedExit == 0, File.Exists(port));
    }

    [Fact]
    public void ReportsAFailedWrite()
    {
        // Writes to /dev/full fail for lack of space, so the link makes the port's write fail.
        File.CreateSymbolicLink(port, "/dev/full");
        var (exitCode, error) = Run(Receipt, Printer);
        Assert.Equal(4, exitCode);
        Assert.StartsWith("WritePrinter failed", error);
    }
}
