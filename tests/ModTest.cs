using System;
using System.IO;
using Xunit;

// The tests share the stand-in world, BoneMenu and UserData folder, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts Lumod through the example host, as MelonLoader would, with scripts the test writes into its own
// UserData folder, and captures what the mod prints.
public abstract class ModTest : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    protected readonly string UserDataDir = Directory.CreateTempSubdirectory("lumod").FullName;
    protected Host Host;
    /// <summary>
    /// Carriage returns are dropped so the checks for "\n" hold on every platform.
    /// </summary>
    protected string Log => output.ToString().Replace("\r", "");

    protected ModTest()
    {
        Directory.CreateDirectory(Path.Combine(UserDataDir, "Lumod"));
        Console.SetOut(output);
    }

    protected void Write(string name, string lua) => File.WriteAllText(Path.Combine(UserDataDir, "Lumod", name), lua);

    // Writes test.lua, starts the mod and runs the host's commands; gives all that was printed.
    protected string Run(string lua, params string[] commands)
    {
        Write("test.lua", lua);
        Host = new Host(UserDataDir);
        foreach (var command in commands)
            Host.Run(command);
        return Log;
    }

    public void Dispose()
    {
        // Host is null when a test never called Run. It is disposed before its folder is deleted.
        Host?.Dispose();
        Console.SetOut(console);
        Directory.Delete(UserDataDir, true);
    }
}
