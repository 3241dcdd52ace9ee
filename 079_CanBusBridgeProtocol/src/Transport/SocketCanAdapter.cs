using System.Buffers.Binary;
using System.Runtime.InteropServices;
using CanBusBridge.Core.Exceptions;
using CanBusBridge.Protocol.Frames;
using CanBusBridge.Transport.Abstractions;

namespace CanBusBridge.Transport.SocketCan;

/// <summary>Linux SocketCAN raw socket (libc socket/bind/poll/read/write).</summary>
public sealed class SocketCanAdapter : ICanSocketAdapter
{
    private const int PF_CAN = 29, SOCK_RAW = 3, CAN_RAW = 1, SOL_CAN_RAW = 101, CAN_RAW_FILTER = 1, CAN_RAW_FD_FRAMES = 5;
    private const uint EffFlag = 0x80000000, RtrFlag = 0x40000000, EffMask = 0x1FFFFFFF, SffMask = 0x7FF;
    private int _fd = -1;
    private string _interfaceName = string.Empty;
    private bool _canFd;

    [DllImport("libc", SetLastError = true)] private static extern int socket(int domain, int type, int protocol);
    [DllImport("libc", SetLastError = true)] private static extern uint if_nametoindex(string name);
    [DllImport("libc", SetLastError = true)] private static extern int bind(int fd, byte[] addr, int len);
    [DllImport("libc", SetLastError = true)] private static extern int setsockopt(int fd, int level, int name, byte[] value, int len);
    [DllImport("libc", SetLastError = true)] private static extern int poll(byte[] fds, uint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc")] private static extern int close(int fd);

    public Task OpenAsync(string interfaceName, CanSocketOpenOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsLinux())
            throw new CanBusTransportException("SocketCAN is available on Linux only.", interfaceName);

        uint index = if_nametoindex(interfaceName);
        if (index == 0)
            throw new CanBusInterfaceNotFoundException(interfaceName);

        _fd = socket(PF_CAN, SOCK_RAW, CAN_RAW);
        if (_fd < 0)
            throw new CanBusTransportException($"socket(PF_CAN) failed: errno {Marshal.GetLastPInvokeError()}", interfaceName);

        _interfaceName = interfaceName;
        _canFd = options.UseCanFd;
        if (_canFd)
            setsockopt(_fd, SOL_CAN_RAW, CAN_RAW_FD_FRAMES, BitConverter.GetBytes(1), 4);

        if (options.Filters.Count > 0)
        {
            var filters = new byte[options.Filters.Count * 8];
            for (int i = 0; i < options.Filters.Count; i++)
            {
                var f = options.Filters[i];
                BinaryPrimitives.WriteUInt32LittleEndian(filters.AsSpan(i * 8), f.IsExtended ? f.Id | EffFlag : f.Id);
                BinaryPrimitives.WriteUInt32LittleEndian(filters.AsSpan(i * 8 + 4), f.Mask | EffFlag);
            }

            setsockopt(_fd, SOL_CAN_RAW, CAN_RAW_FILTER, filters, filters.Length);
        }

        // struct sockaddr_can: family (2), padding (2), ifindex (4), addressing union (16).
        var addr = new byte[24];
        BinaryPrimitives.WriteUInt16LittleEndian(addr, PF_CAN);
        BinaryPrimitives.WriteInt32LittleEndian(addr.AsSpan(4), (int)index);
        if (bind(_fd, addr, addr.Length) < 0)
            throw new CanBusTransportException($"bind({interfaceName}) failed: errno {Marshal.GetLastPInvokeError()}", interfaceName);

        return Task.CompletedTask;
    }

    public async Task<RawCanFrame?> TryReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
        var pfd = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(pfd, _fd);
        BinaryPrimitives.WriteInt16LittleEndian(pfd.AsSpan(4), 1); // POLLIN
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int wait = (int)Math.Clamp((deadline - DateTimeOffset.UtcNow).TotalMilliseconds, 0, 50);
            int ready = await Task.Run(() => poll(pfd, 1, wait), cancellationToken).ConfigureAwait(false);
            if (ready > 0)
            {
                var buf = new byte[72];
                nint n = read(_fd, buf, buf.Length);
                if (n < 16)
                    throw new CanBusTransportException($"read failed: errno {Marshal.GetLastPInvokeError()}", _interfaceName);

                uint canId = BinaryPrimitives.ReadUInt32LittleEndian(buf);
                bool ext = (canId & EffFlag) != 0;
                return new RawCanFrame
                {
                    Id = canId & (ext ? EffMask : SffMask),
                    Data = buf.AsSpan(8, Math.Min(buf[4], n == 72 ? 64 : 8)).ToArray(),
                    IsExtended = ext,
                    IsRemote = (canId & RtrFlag) != 0,
                    IsCanFd = n == 72,
                };
            }

            if (DateTimeOffset.UtcNow >= deadline)
                return null;
        }
    }

    public Task SendAsync(RawCanFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var buf = new byte[frame.IsCanFd ? 72 : 16];
        uint canId = frame.Id | (frame.IsExtended ? EffFlag : 0) | (frame.IsRemote ? RtrFlag : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(buf, canId);
        buf[4] = (byte)frame.Data.Length;
        frame.Data.CopyTo(buf, 8);
        if (write(_fd, buf, buf.Length) != buf.Length)
            throw new CanBusTransportException($"write failed: errno {Marshal.GetLastPInvokeError()}", _interfaceName);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (_fd >= 0)
        {
            close(_fd);
            _fd = -1;
        }

        return ValueTask.CompletedTask;
    }
}
