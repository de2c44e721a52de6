/*
 * Gives tests a Linux pseudo-terminal through libc calls, so the serial-port code opens a real
 * device while the test works the other end. The constructor opens the master and prepares the
 * slave, whose path becomes PortName. Write pushes bytes as if the sensor sent them, Read collects
 * what the port wrote, and Dispose closes the master.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Viewer_D2.Tests
{
    // A pseudo-terminal that plays the sensor: the port opens its slave, the test uses its master
    internal sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, ulong nfds, int timeout);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly int _master;

        public string PortName { get; }

        public PseudoTerminal()
        {
            // O_NOCTTY keeps the terminal from becoming the process's controlling terminal, and
            // grantpt and unlockpt must succeed before the slave named by ptsname can be opened.
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                // GetLastWin32Error reports the errno saved after posix_openpt, the only import
                // declared with SetLastError.
                throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
        }

        public void Write(byte[] data)
        {
            // Large frames, such as a 24011-byte depth-and-amplitude packet, go out in 4096-byte
            // pieces with a 1 ms pause between them, which gives the reader time to drain the
            // terminal.
            for (int offset = 0; offset < data.Length; offset += 4096)
            {
                byte[] chunk = data.AsSpan(offset, Math.Min(4096, data.Length - offset)).ToArray();
                write(_master, chunk, chunk.Length);
                Thread.Sleep(1);
            }
        }

        // Bytes that the port wrote, until none come for the given time
        public byte[] Read(int quiet_milliseconds = 500)
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[4096];
            PollFd poll_fd = new PollFd { fd = _master, events = POLLIN };

            // The loop runs while poll sees data within the quiet time; a timeout, an error or a
            // wake-up without POLLIN ends it.
            while (poll(ref poll_fd, 1, quiet_milliseconds) > 0 && (poll_fd.revents & POLLIN) != 0)
            {
                nint count = read(_master, buffer, buffer.Length);
                // A read of 0 or an error stops collecting and returns what has arrived so far.
                if (count <= 0)
                {
                    break;
                }
                received.AddRange(buffer.AsSpan(0, (int)count).ToArray());
            }
            return received.ToArray();
        }

        public void Dispose()
        {
            close(_master);
        }
    }
}
