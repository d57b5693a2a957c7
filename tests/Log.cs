using Xunit;

// Tests read what the plug-ins log (standard error), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>Captures what is logged while it is alive.</summary>
public sealed class Log : IDisposable
{
    private readonly TextWriter original = Console.Error;
    private readonly StringWriter captured = new();

    public Log() => Console.SetError(captured);

    public string Text => captured.ToString();

    public void Dispose() => Console.SetError(original);
}
