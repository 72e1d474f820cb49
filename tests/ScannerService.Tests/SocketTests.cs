/*
 * Exercises the OsSocket transports (TCP, POSIX message queues and file-backed shared memory)
 * through one Connect/Read/Write/Close surface, each test pairing an OsSocket with a peer it
 * controls directly. The TCP peer is a loopback TcpListener, and the queue peer is a pair of
 * queues opened through librt. The shared-memory peer is a second OsSocket. ReadText and Write
 * wrap the ref-count calls so each exchange is a single assertion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Velneto.LorsaTix.OS;
using Xunit;

namespace Velneto.LorsaTix.ScannerService.Tests
{
    public class SocketTests
    {
        static byte[] Bytes(string text) { return Encoding.ASCII.GetBytes(text); }

        /// <summary>
        /// Reads at most 100 bytes in one call and asserts the returned status, so a test can
        /// expect Timeout, Fail or ProcessExited as well as Success; the text is built only from
        /// the byte count the socket reports.
        /// </summary>
        static string ReadText(OsSocket socket, int timeoutMs, OsStatus.OsSts expected = OsStatus.OsSts.Success)
        {
            var buffer = new byte[100];
            int bytes = 0;
            Assert.Equal(expected, socket.Read(buffer, 0, buffer.Length, ref bytes, timeoutMs));
            return Encoding.ASCII.GetString(buffer, 0, bytes);
        }

        /// <summary>
        /// Asserts one Write call both succeeds and reports the whole array as sent, even when the
        /// transport must split it, as the 2500-byte queue write does.
        /// </summary>
        static void Write(OsSocket socket, byte[] data)
        {
            int bytes = 0;
            Assert.Equal(OsStatus.OsSts.Success, socket.Write(data, 0, data.Length, ref bytes));
            Assert.Equal(data.Length, bytes);
        }

        [Fact]
        public void TcpExchangesTimesOutAndSeesThePeerGo()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var socket = new OsSocket();
            // An empty host and an empty port each make Connect fail before any connection is
            // tried.
            Assert.Equal(OsStatus.OsSts.Fail, socket.Connect("", port.ToString()));
            Assert.Equal(OsStatus.OsSts.Fail, new OsSocket().Connect("127.0.0.1", ""));
            Assert.Equal(OsStatus.OsSts.Success, socket.Connect("127.0.0.1", port.ToString()));
            using (var peer = listener.AcceptSocket())
            {
                // Nothing has been sent yet, so a 200 ms read must come back as Timeout rather
                // than blocking.
                ReadText(socket, 200, OsStatus.OsSts.Timeout);
                peer.Send(Bytes("hello"));
                // Gives the five bytes time to arrive so the next single read returns all of them.
                Thread.Sleep(100);
                Assert.Equal("hello", ReadText(socket, 1000));
                Write(socket, Bytes("back"));
                var buffer = new byte[10];
                Assert.Equal("back", Encoding.ASCII.GetString(buffer, 0, peer.Receive(buffer)));
            }
            // The peer socket was disposed when the using block ended, and the test expects a
            // closed TCP peer to be reported as ProcessExited.
            ReadText(socket, 1000, OsStatus.OsSts.ProcessExited);
            socket.Close();
            // A second Close is expected to be harmless.
            socket.Close();
            listener.Stop();
        }

        /// <summary>
        /// Sequential layout matching Linux struct mq_attr: the four attribute longs, then four
        /// longs of padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MqAttr
        {
            public long Flags, MaxMsg, MsgSize, CurMsgs, Pad0, Pad1, Pad2, Pad3;
        }

        [DllImport("librt.so.1", SetLastError = true)]
        static extern int mq_open(string name, int oflag, int mode, ref MqAttr attr);
        [DllImport("librt.so.1")]
        static extern long mq_receive(int mqdes, byte[] msg, UIntPtr len, IntPtr prio);
        [DllImport("librt.so.1")]
        static extern int mq_send(int mqdes, byte[] msg, UIntPtr len, uint prio);
        [DllImport("librt.so.1")]
        static extern int mq_close(int mqdes);
        [DllImport("librt.so.1")]
        static extern int mq_unlink(string name);

        static int CreateQueue(string name)
        {
            // Linux flag values; O_NONBLOCK keeps the test's own mq_send and mq_receive calls from
            // blocking.
            const int O_RDWR = 2, O_CREAT = 0x40, O_NONBLOCK = 0x800;
            var attr = new MqAttr { MaxMsg = 10, MsgSize = 1024 };
            // Removing any queue left with this name first makes the new queue take these
            // attributes, since mq_open with O_CREAT does not change an existing queue.
            mq_unlink("/" + name);
            // Mode is octal 600, owner read and write.
            int queue = mq_open("/" + name, O_RDWR | O_CREAT | O_NONBLOCK, Convert.ToInt32("600", 8), ref attr);
            Assert.True(queue >= 0, "mq_open " + Marshal.GetLastWin32Error());
            return queue;
        }

        [Fact]
        public void MessageQueuesCarryMessagesOfTheQueueSize()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            int toPeer = CreateQueue("solrodor_w" + id), fromPeer = CreateQueue("solrodor_r" + id);
            var socket = new OsSocket();
            // The write queue comes first and the read queue second, given as /tmp paths whose
            // last component is the queue name created above.
            Assert.Equal(OsStatus.OsSts.Success, socket.Connect("@MESSAGEQUEUE", "/tmp/solrodor_w" + id + ";/tmp/solrodor_r" + id));

            mq_send(fromPeer, Bytes("from peer"), (UIntPtr)9, 1);
            Assert.Equal("from peer", ReadText(socket, 1000));

            // 2500 is larger than the 1024-byte MsgSize, so the socket must split it: 1024 + 1024
            // + 452.
            var data = new byte[2500];
            new Random(1).NextBytes(data);
            Write(socket, data);
            var message = new byte[1024];
            Assert.Equal(1024, mq_receive(toPeer, message, (UIntPtr)1024, IntPtr.Zero));
            Assert.Equal(1024, mq_receive(toPeer, message, (UIntPtr)1024, IntPtr.Zero));
            Assert.Equal(452, mq_receive(toPeer, message, (UIntPtr)1024, IntPtr.Zero));
            // The last byte, index 2499, is byte 451 of the third message.
            Assert.Equal(data[2499], message[451]);

            // Both queue messages have been consumed, so the read times out.
            ReadText(socket, 1000, OsStatus.OsSts.Timeout);
            socket.Close();
            socket.Close();
            mq_close(toPeer);
            mq_close(fromPeer);
        }

        [Fact]
        public void MessageQueueReadSeesTheWriterGoneAndMissingQueuesFail()
        {
            // Runs a process to completion so its pid names a writer that is no longer running.
            var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            gone.WaitForExit();
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string name = "solrodor_pid" + gone.Id + "." + id;
            int queue = CreateQueue(name);
            var socket = new OsSocket();
            Assert.Equal(OsStatus.OsSts.Success, socket.Connect("@MESSAGEQUEUE", "/tmp/" + name));
            // The test expects the socket to take the pid from the queue name and report
            // ProcessExited because that process has ended.
            ReadText(socket, 1000, OsStatus.OsSts.ProcessExited);
            socket.Close();
            mq_close(queue);

            // Neither queue exists, so Connect fails instead of creating them.
            Assert.Equal(OsStatus.OsSts.Fail, new OsSocket().Connect("@MESSAGEQUEUE", "/tmp/nothere" + id + ";/tmp/nothere2" + id));
        }

        [Fact]
        public void SharedMemoryExchangesBothWaysBeyondTheRingSize()
        {
            string dir = Path.Combine(Harness.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Two file names, each unique to the test directory.
            string a = Path.Combine(dir, "a" + Path.GetFileName(dir)), b = Path.Combine(dir, "b" + Path.GetFileName(dir));
            var one = new OsSocket();
            var two = new OsSocket();
            Assert.Equal(OsStatus.OsSts.Success, one.Connect("@SHAREDMEMORY", a + ";" + b));
            // The names are reversed for the second socket, so the first name is where a socket
            // writes and the second is where it reads.
            Assert.Equal(OsStatus.OsSts.Success, two.Connect("@SHAREDMEMORY", b + ";" + a));

            ReadText(two, 200, OsStatus.OsSts.Timeout);
            Write(one, Bytes("to two"));
            Assert.Equal("to two", ReadText(two, 1000));
            Write(two, Bytes("to one"));
            Assert.Equal("to one", ReadText(one, 1000));

            var data = new byte[300000];
            new Random(2).NextBytes(data);
            var received = new byte[data.Length];
            // Reads run on their own thread so the ring drains while Write pushes 300000 bytes
            // through it, in chunks of at most 8192 bytes.
            var reader = new Thread(() =>
            {
                for (int total = 0, bytes = 0; total < received.Length; total += bytes)
                    Assert.Equal(OsStatus.OsSts.Success, two.Read(received, total, Math.Min(8192, received.Length - total), ref bytes, 5000));
            });
            reader.Start();
            Write(one, data);
            // Bounds the whole transfer to ten seconds.
            Assert.True(reader.Join(10000));
            Assert.Equal(data, received);

            one.Close();
            two.Close();
            one.Close();
        }

        [Fact]
        public void SharedMemoryOneNameWritesForRAndReadsOtherwise()
        {
            string dir = Path.Combine(Harness.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Per the test name, a single name beginning with r opens the socket for writing and
            // any other single name opens it for reading.
            string r = Path.Combine(dir, "r" + Path.GetFileName(dir)), w = Path.Combine(dir, "w" + Path.GetFileName(dir));
            var writer = new OsSocket();
            var reader = new OsSocket();
            Assert.Equal(OsStatus.OsSts.Success, writer.Connect("@SHAREDMEMORY", r));
            Assert.Equal(OsStatus.OsSts.Success, reader.Connect("@SHAREDMEMORY", w));
            var peer = new OsSocket();
            Assert.Equal(OsStatus.OsSts.Success, peer.Connect("@SHAREDMEMORY", w + ";" + r));

            Write(writer, Bytes("one way"));
            Assert.Equal("one way", ReadText(peer, 1000));
            Write(peer, Bytes("other way"));
            Assert.Equal("other way", ReadText(reader, 1000));
            // A write-only socket has no side to read from, so Read fails rather than timing out.
            ReadText(writer, 100, OsStatus.OsSts.Fail);

            writer.Close();
            reader.Close();
            peer.Close();
        }
    }
}
