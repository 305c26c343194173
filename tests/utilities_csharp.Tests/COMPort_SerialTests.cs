/*
 * Tests the serial port class against a pseudo-terminal from libc, so these tests need a POSIX
 * system. The test holds the master side as a stream and gives the other side's /dev/pts path to
 * Open. Small helpers read bytes from the master with a timeout, poll a condition until it holds,
 * and fetch the private receive thread by reflection. One test walks through open, write, receive,
 * flush, reopen and close on one port; the other checks the error code and status text that Open
 * gives for a missing device and for a bad parity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using utilities_csharp.COMPort;
using Xunit;

namespace utilities_csharp.Tests
{
    public class COMPort_SerialTests
    {
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        /// <summary>
        /// Opens a pseudo-terminal pair: the master side as a stream for the test, the other side
        /// by its /dev/pts name for COMPort_Serial.Open.
        /// </summary>
        private static FileStream OpenPty(out string portName)
        {
            // O_NOCTTY keeps the pseudo-terminal from becoming the controlling terminal of the
            // test process.
            int fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            portName = Marshal.PtrToStringAnsi(ptsname(fd))!;
            // The stream owns the descriptor, so disposing it closes the master side, and a buffer
            // size of 1 turns off stream buffering so each write goes straight out.
            return new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
        }

        private static byte[] ReadFromPty(FileStream master, int count)
        {
            var buffer = new byte[count];
            // ReadExactly blocks until every byte arrives, so it runs as a task and a five second
            // wait turns a hang into a failed assertion.
            Assert.True(Task.Run(() => master.ReadExactly(buffer)).Wait(5000), "bytes did not arrive");
            return buffer;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
            // The condition is checked once more after the loop, so a state reached right at the
            // deadline still passes.
            Assert.True(condition(), "timed out");
        }

        private static Thread RxThread(COMPort_Serial port)
        {
            // This reads the private field by its exact name, so renaming uartRxThread breaks
            // these tests at this line.
            return (Thread)typeof(COMPort_Serial).GetField("uartRxThread", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(port)!;
        }

        [Fact]
        public void Open_write_receive_and_close()
        {
            using var master = OpenPty(out string portName);
            var received = new List<byte>();
            // The callback runs on the port's receive thread while the test reads the list, so
            // both sides lock the list.
            Func<byte[], bool> receive = bytes => { lock (received) received.AddRange(bytes); return true; };
            var port = new COMPort_Serial();

            Assert.Equal(COMPort_Interface_Errors.OK, port.Open(new COMPort_init_t(), portName, receive, 2, out string status));
            Assert.Equal(string.Empty, status);
            Assert.True(port.IsOpen());

            Assert.Equal(COMPort_Interface_Errors.OK, port.WriteBytes(new byte[] { 0x02, 0x00, 0xFF }, 3, out int sent));
            Assert.Equal(3, sent);
            Assert.Equal(new byte[] { 0x02, 0x00, 0xFF }, ReadFromPty(master, 3));

            master.Write(new byte[] { 0x06, 0x43 });
            // The pause lets the two pairs arrive as separate chunks, so the final check proves
            // the callback's bytes are collected across calls in order.
            Thread.Sleep(50);
            master.Write(new byte[] { 0x15, 0x04 });
            WaitFor(() => { lock (received) return received.Count >= 4; });
            Assert.Equal(new byte[] { 0x06, 0x43, 0x15, 0x04 }, received);
            Assert.Equal(COMPort_Interface_Errors.OK, port.TX_Flush());

            // Opening again lets go of the first port's receive thread, and Close ends the
            // second one while it sleeps.
            Thread rxThread = RxThread(port);
            Assert.Equal(COMPort_Interface_Errors.OK, port.Open(new COMPort_init_t(), portName, receive, 2, out status));
            Assert.True(rxThread.Join(2000), "the first receive thread goes on");
            rxThread = RxThread(port);
            // ThreadState is a set of flags, so the sleeping state is tested by mask rather than
            // by equality.
            WaitFor(() => (rxThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0);
            Assert.Equal(COMPort_Interface_Errors.OK, port.Close());
            Assert.False(port.IsOpen());
            Assert.True(rxThread.Join(2000), "the receive thread goes on");
            // Once closed, a write reports COM_is_Closed and a sent count of zero.
            Assert.Equal(COMPort_Interface_Errors.COM_is_Closed, port.WriteBytes(new byte[] { 0x04 }, 1, out sent));
            Assert.Equal(0, sent);
        }

        [Fact]
        public void Open_errors_give_Error_and_status()
        {
            var port = new COMPort_Serial();

            // A path with no device behind it makes Open fail with Error and the status "Open COM
            // port failed".
            Assert.Equal(COMPort_Interface_Errors.Error, port.Open(new COMPort_init_t(), "/dev/no_such_port", bytes => true, 2, out string status));
            Assert.Equal("Open COM port failed", status);
            Assert.False(port.IsOpen());

            var init = new COMPort_init_t { parity = (COMPort_Interface_Parity)7 };
            // The path is still missing, but the status names the parity, so the parity check
            // comes first and decides the message.
            Assert.Equal(COMPort_Interface_Errors.Error, port.Open(init, "/dev/no_such_port", bytes => true, 2, out status));
            Assert.Equal("Parity not ok", status);
        }
    }
}
