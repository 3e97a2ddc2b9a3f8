using System.Reflection;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroZo.Tests;

/// <summary>Runs typed commands through the stand-in host, as a user at the command line would.</summary>
internal static class TestHost
{
    /// <summary>
    /// Host.Load runs once per assembly. HashSet.Add returns false for one already loaded.
    /// </summary>
    private static readonly HashSet<Assembly> Loaded = new();

    /// <summary>Loads a plug-in once (its extension application initialized, its commands registered).</summary>
    public static void Load(Assembly plugin)
    {
        // A plug-in loads only with a document open.
        if (Host.Document == null) Host.NewDrawing();
        if (Loaded.Add(plugin)) Host.Load(plugin);
    }

    /// <summary>A new empty drawing for the next test.</summary>
    public static void NewDrawing() => Host.NewDrawing();

    /// <summary>Types the lines (a command and its answers), runs what they send on, returns what the host printed.</summary>
    public static string Type(params string[] lines)
    {
        var output = new StringWriter();
        Host.Output = output;
        // The first line is the command and the rest are its input, each ended by a newline. A
        // lone command gets empty input.
        Host.Input = new StringReader(string.Join("\n", lines.Skip(1)) + (lines.Length > 1 ? "\n" : ""));
        Host.Execute(lines[0]);
        // Runs what the command sent on before the output is read.
        Host.RunSent();
        return output.ToString();
    }
}
