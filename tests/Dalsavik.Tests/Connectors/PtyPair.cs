using System.Diagnostics;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// A linked pair of pseudo-terminals from Debian's socat: the connector opens <see cref="PortA"/>,
/// the test plays the device on <see cref="PortB"/>.
/// </summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    public string PortA { get; }
    public string PortB { get; }

    public PtyPair()
    {
        var dir = Directory.CreateTempSubdirectory("dalsavik-pty-").FullName;
        PortA = Path.Combine(dir, "ttyA");
        PortB = Path.Combine(dir, "ttyB");
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={PortB}") { RedirectStandardError = true })!;
        for (var i = 0; i < 50 && !(File.Exists(PortA) && File.Exists(PortB)); i++) Thread.Sleep(50);
        if (!File.Exists(PortB)) throw new InvalidOperationException("socat did not create the pty pair.");
    }

    /// <summary>Writes <paramref name="text"/> to the device end every 100 ms until <paramref name="until"/> ends (at most 10 s).</summary>
    public async Task FeedUntilAsync(string text, Task until)
    {
        await using var dev = new FileStream(PortB, FileMode.Open, FileAccess.ReadWrite);
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        for (var i = 0; i < 100 && !until.IsCompleted; i++)
        {
            await dev.WriteAsync(bytes);
            await dev.FlushAsync();
            await Task.WhenAny(until, Task.Delay(100));
        }
    }

    public void Dispose()
    {
        try { _socat.Kill(); _socat.WaitForExit(2000); } catch (InvalidOperationException) { }
        _socat.Dispose();
    }
}
