using System.Diagnostics;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.MailTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>042 FileSystem: local files, the file-changed trigger, and readSerial over a socat pty pair.</summary>
public class FileSystemTests
{
    [Fact]
    public async Task Write_then_read_the_newest_matching_file_of_a_folder()
    {
        using var h = new EngineHarness();
        var dir = Path.Combine(h.DataDir, "out");
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("filesystem.writeFile", S(("path", Path.Combine(dir, "report.txt")), ("content", "total=42"))),
            ("filesystem.writeFile", S(("path", Path.Combine(dir, "report.txt")), ("content", ";ok"), ("append", "true"))),
            ("filesystem.readFile", S(("path", dir), ("filter", "*.txt")))));

        Completed(ctx);
        Assert.Equal("total=42;ok", Out(ctx, "n3").GetProperty("content").GetString());
        Assert.Equal("report.txt", Out(ctx, "n3").GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task File_changed_trigger_starts_a_run_that_reads_the_new_file()
    {
        using var h = new EngineHarness();
        var inbox = Directory.CreateDirectory(Path.Combine(h.DataDir, "inbox")).FullName;
        // The trigger starts before any write. A fresh file goes in every 100 ms, up to 50 times
        // (about 5 s), because the watcher may not be listening yet and each new name raises its
        // own Created event.
        var run = TriggerHost.RunFirstEventAsync(h, TriggerHost.Graph("trigger.fileChanged",
            S(("path", inbox), ("filter", "*.csv"), ("changeType", "Created")), ("filesystem.readFile", S(("path", "{{filePath}}")))));
        for (var i = 0; i < 50 && !run.IsCompleted; i++)
        {
            await File.WriteAllTextAsync(Path.Combine(inbox, $"orders{i}.csv"), "id,qty\n7,3");
            await Task.WhenAny(run, Task.Delay(100));
        }

        var ctx = await run;
        Completed(ctx);
        Assert.Equal("id,qty\n7,3", Out(ctx, "n1").GetProperty("content").GetString());
    }

    [Fact]
    public async Task Read_serial_reads_a_line_from_the_port()
    {
        var dir = Directory.CreateTempSubdirectory("c2a-pty-").FullName;
        // socat links two ptys: the node reads ttyA while the test writes to ttyB as the device.
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={dir}/ttyA pty,raw,echo=0,link={dir}/ttyB") { RedirectStandardError = true })!;
        try
        {
            // Waits up to 50 × 50 ms = 2.5 s for socat to create the link.
            for (var i = 0; i < 50 && !File.Exists($"{dir}/ttyB"); i++) await Task.Delay(50);
            using var h = new EngineHarness();
            var run = h.RunAsync(EngineHarness.Chain(("filesystem.readSerial", S(("port", $"{dir}/ttyA"), ("baudRate", "9600"), ("timeoutMs", "3000")))));
            await using (var device = new FileStream($"{dir}/ttyB", FileMode.Open, FileAccess.Write))
                for (var i = 0; i < 20 && !run.IsCompleted; i++)
                {
                    await device.WriteAsync("T=21.5\n"u8.ToArray());
                    await device.FlushAsync();
                    await Task.WhenAny(run, Task.Delay(100));
                }
            var ctx = await run;
            Completed(ctx);
            Assert.Equal("T=21.5", Out(ctx, "n1").GetProperty("payload").GetString());
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public async Task Read_fails_on_a_missing_file_and_serial_read_on_a_missing_port()
    {
        using var h = new EngineHarness();
        var missing = await RunOnce(h, EngineHarness.Chain(("filesystem.readFile", S(("path", Path.Combine(h.DataDir, "nope.txt"))))));
        Assert.NotEqual(WorkflowRunState.Completed, missing.State);
        Assert.Contains("File not found", missing.ErrorMessage);

        // With no port setting the node must fail with this message.
        var noPort = await RunOnce(h, EngineHarness.Chain(("filesystem.readSerial", S(("baudRate", "9600")))));
        Assert.Contains("Serial port is required.", noPort.ErrorMessage);
    }
}
