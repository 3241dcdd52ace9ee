using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// A throw-away network namespace with only a multicast-enabled loopback (needs root and iproute2),
/// so multicast never leaves the test. <see cref="Run{T}"/> runs async code on one thread that has
/// joined the namespace, with its continuations kept on that thread: every socket it opens lives there.
/// </summary>
internal sealed class NetNamespace : IDisposable
{
    /// <summary>
    /// The name is cut to 24 characters. For process id 4321 the prefix "dalsavik-4321-" takes 14
    /// of them, leaving 10 hex digits of the Guid, and a longer pid leaves fewer.
    /// </summary>
    private readonly string _name = $"dalsavik-{Environment.ProcessId}-{Guid.NewGuid():N}"[..24];

    public NetNamespace()
    {
        Ip($"netns add {_name}");
        Ip($"-n {_name} link set lo up multicast on");
        // Routing the whole multicast range to lo keeps group traffic inside the namespace.
        Ip($"-n {_name} route add 224.0.0.0/4 dev lo");
    }

    private static void Ip(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true })!;
        p.WaitForExit(5000);
        if (p.ExitCode != 0) throw new InvalidOperationException($"ip {args}: {p.StandardError.ReadToEnd()}");
    }

    [DllImport("libc", SetLastError = true)] private static extern int setns(int fd, int nstype);

    public T Run<T>(Func<Task<T>> work)
    {
        T result = default!; Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                // setns moves only the calling thread, which is why this runs on the dedicated
                // thread. The handle is needed only for the call and is closed straight after.
                using (var ns = File.OpenHandle($"/run/netns/{_name}"))
                    if (setns((int)ns.DangerousGetHandle(), 0x40000000) != 0) throw new InvalidOperationException($"setns: {Marshal.GetLastPInvokeError()}");
                var ctx = new PumpContext();
                SynchronizationContext.SetSynchronizationContext(ctx);
                var task = work();
                // This continuation runs on the thread pool, not through the pump. It ends
                // RunUntilComplete once work's task finishes, after callbacks already queued have
                // run.
                task.ContinueWith(_ => ctx.Complete(), TaskScheduler.Default);
                ctx.RunUntilComplete();
                // If work failed, GetResult rethrows its exception here, and the catch hands it
                // back to the caller's thread.
                result = task.GetAwaiter().GetResult();
            }
            catch (Exception ex) { error = ex; }
        });
        thread.Start();
        // After 60 s the caller gets a TimeoutException and the worker thread is left running.
        if (!thread.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("netns run did not end");
        if (error is not null) throw error;
        return result;
    }

    private sealed class PumpContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
        /// <summary>
        /// Send runs the callback inline on the caller's thread, not on the pump.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public void Complete() => _queue.CompleteAdding();
        public void RunUntilComplete() { foreach (var (d, s) in _queue.GetConsumingEnumerable()) d(s); }
    }

    /// <summary>
    /// Deleting the namespace also removes its loopback, so nothing opened inside it carries over
    /// to the next test.
    /// </summary>
    public void Dispose() => Ip($"netns del {_name}");
}
