/*
 * Gives the tests loopback networking and UI-waiting helpers shared by JobTests and RuleTests.
 * FreePort lets the OS pick an unused port, Join connects as a viewer and sends a handshake,
 * ReadToEnd drains a connection to learn whether the peer closed it, and Pump runs the WinForms
 * message loop until a condition holds or time runs out. The assembly attribute turns off parallel
 * test runs, because the tests share the real screen, the cursor position and loopback ports.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanCast.Tests
{
    // Loopback-only helpers: a free port, a viewer's connection, and a message pump.
    internal static class Wire
    {
        internal static int FreePort()
        {
            // Binding to port 0 makes the OS choose a free port; the listener is stopped before
            // returning so the server under test can bind that same port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static TcpClient Join(int port, byte[] handshake)
        {
            TcpClient c = new TcpClient();
            c.Connect(IPAddress.Loopback, port);
            // With a 10 s receive timeout, a Read on a silent connection throws an IOException
            // wrapping a TimedOut SocketException instead of blocking, and ReadToEnd turns that
            // into -1.
            c.ReceiveTimeout = 10000;
            c.GetStream().Write(handshake, 0, handshake.Length);
            return c;
        }

        // Bytes read until the peer closed the stream, or -1 when it is still open after 10 s.
        internal static int ReadToEnd(TcpClient c)
        {
            int total = 0, start = Environment.TickCount;
            try
            {
                byte[] buf = new byte[65536];
                int n;
                // Read returns 0 only when the peer has closed its side, so a server that rejects
                // the handshake and closes at once gives a total of 0.
                while ((n = c.GetStream().Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // The clock is checked only after data arrives, so a peer that keeps sending
                    // for more than 10 s also counts as still open.
                    if (Environment.TickCount - start > 10000) return -1;
                }
                return total;
            }
            catch (IOException ex)
            {
                SocketException se = ex.InnerException as SocketException;
                // Any other socket error, such as a reset, counts as closed and returns the bytes
                // read so far.
                return se != null && se.SocketErrorCode == SocketError.TimedOut ? -1 : total;
            }
        }

        /// <summary>
        /// Returns true once done holds and false after timeoutMs; with a condition that is always
        /// false it becomes a plain wait that still lets windows paint.
        /// </summary>
        internal static bool Pump(Func<bool> done, int timeoutMs)
        {
            int start = Environment.TickCount;
            while (!done())
            {
                if (Environment.TickCount - start > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
