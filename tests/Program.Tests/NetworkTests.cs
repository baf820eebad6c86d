/*
 * Exercises the program's UDP discovery classes against fake units on the loopback interface, all
 * on port 15000. A receiver is run either as a RcvProcess task or through Start, and hand-built
 * search replies are sent to it. Each test then waits on the records its Blc300AddEvent raises.
 * Replies are assembled by Reply in the byte layout the parser reads, and they are resent by
 * SendUntilRecord until a record shows up. Receivers are stopped in finally blocks, so a failing
 * test does not leave the port held for the next one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Blc300;
using Xunit;

// All tests use UDP port 15000, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blc300.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Every reply a test sends to the program's receiver goes to this endpoint.
        /// </summary>
        private static readonly IPEndPoint Program = new IPEndPoint(IPAddress.Loopback, 15000);

        // A search reply laid out as BroadcastReceiver.parse reads it.
        private static byte[] Reply(byte kind, string mac, string name, int nameLength = -1)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] buf = new byte[47 + nameBytes.Length];
            // The first byte counts the bytes after itself: with the name "Camera" the packet is
            // 53 bytes long and this byte is 52.
            buf[0] = (byte)(buf.Length - 1);
            buf[1] = 0x02;
            buf[2] = 0x01;
            buf[3] = kind;
            // A MAC such as "00:11:22:33:44:55" is 17 ASCII bytes, filling offsets 4 to 20 just
            // before the IP at 21.
            Encoding.ASCII.GetBytes(mac).CopyTo(buf, 4);
            new byte[] { 127, 0, 0, 2 }.CopyTo(buf, 21);
            new byte[] { 127, 0, 0, 254 }.CopyTo(buf, 25);
            // Ports are stored high byte first: 0x1F40 is 8000 and 0x03E8 is 1000, the port and
            // target port the first test expects.
            buf[29] = 0x1F; buf[30] = 0x40;
            new byte[] { 127, 0, 0, 3 }.CopyTo(buf, 31);
            buf[35] = 0x03; buf[36] = 0xE8;
            buf[37] = 1; buf[38] = 0; buf[39] = 20; buf[40] = 30;
            buf[42] = 1; buf[43] = 2; buf[44] = 3; buf[45] = 4;
            // A nameLength that is not negative lets a test declare a name longer than the bytes
            // actually appended, as nameOverrun does with 4 against "abc".
            buf[46] = (byte)(nameLength < 0 ? nameBytes.Length : nameLength);
            nameBytes.CopyTo(buf, 47);
            return buf;
        }

        /// <summary>
        /// The handler is attached before the task starts, so no record raised by RcvProcess is
        /// missed. The BlockingCollection lets the test thread wait, with a timeout, for records
        /// raised on the receiver's thread.
        /// </summary>
        private static (BroadcastReceiver, Task, BlockingCollection<DeviceRecord>) StartReceiver()
        {
            var records = new BlockingCollection<DeviceRecord>();
            var receiver = new BroadcastReceiver();
            receiver.Blc300AddEvent += records.Add;
            // LongRunning gives the blocking receive loop a thread of its own instead of one from
            // the pool.
            Task task = Task.Factory.StartNew(receiver.RcvProcess, TaskCreationOptions.LongRunning);
            return (receiver, task, records);
        }

        /// <summary>
        /// The test fails if the RcvProcess task has not ended within five seconds, so a hung loop
        /// shows up as a failure instead of stalling the run.
        /// </summary>
        private static void StopReceiver(BroadcastReceiver receiver, Task task)
        {
            receiver.SetRcvProcessStop();
            receiver.Stop();
            // Closing the socket ends the blocked receive loop (here with or without a SocketException).
            Assert.Same(task, Task.WhenAny(task, Task.Delay(5000)).Result);
        }

        // The receiver binds on its own thread: send until the first good record arrives.
        private static DeviceRecord SendUntilRecord(UdpClient from, byte[] reply, BlockingCollection<DeviceRecord> records)
        {
            // This allows 50 tries with 100 ms of waiting each, about five seconds before
            // TimeoutException.
            for (int i = 0; i < 50; i++)
            {
                from.Send(reply, reply.Length, Program);
                if (records.TryTake(out DeviceRecord record, 100))
                    return record;
            }
            throw new TimeoutException("no record arrived");
        }

        [Fact]
        public void SearchOnTheChosenCardFindsTheTxAndRxUnits()
        {
            var addresses = Dns.GetHostByName(Dns.GetHostName()).AddressList;
            int loopback = Array.FindIndex(addresses, IPAddress.IsLoopback);
            Assert.True(loopback >= 0, "the host's address list has no loopback entry");
            byte[] lo = addresses[loopback].GetAddressBytes();
            string searchAddress = lo[0] + "." + lo[1] + "." + lo[2] + ".255";

            var (receiver, task, records) = StartReceiver();
            try
            {
                using UdpClient unit = Bind(searchAddress);
                var sender = new BroadcastSender();
                sender.SetUseCard(loopback);
                byte[] search = { 0x03, 0x01, 0x01, 0x41 };
                sender.SendByte(search);
                IPEndPoint from = null;
                Assert.Equal(search, unit.Receive(ref from));

                DeviceRecord tx = SendUntilRecord(unit, Reply(0, "00:11:22:33:44:55", "Camera"), records);
                DeviceRecord rx = SendUntilRecord(unit, Reply(1, "00:11:22:33:44:66", "Monitor"), records);

                // The kind byte comes back inverted: kind 0 gives Type 1 here, and kind 1 gives
                // Type 0 below.
                Assert.Equal(1, tx.Type);
                Assert.Equal("00:11:22:33:44:55", tx.MAC);
                Assert.Equal("127.0.0.2", tx.IP);
                Assert.Equal("127.0.0.254", tx.Route);
                Assert.Equal(8000, tx.port);
                Assert.Equal("127.0.0.3", tx.targetIp);
                Assert.Equal(1000, tx.targetPort);
                Assert.Equal((1, 20, 30), (tx.Mode, tx.Bitrate, tx.Gop));
                // Bytes 42 to 45 of the reply (1, 2, 3, 4) are expected as Ver1, Ver2, Ver3 and
                // MicomVer.
                Assert.Equal((1, 2, 3, 4), (tx.Ver1, tx.Ver2, tx.Ver3, tx.MicomVer));
                Assert.Equal("Camera", tx.Name);

                Assert.Equal(0, rx.Type);
                Assert.Equal("00:11:22:33:44:66", rx.MAC);
                Assert.Equal("Monitor", rx.Name);
            }
            finally
            {
                StopReceiver(receiver, task);
            }
        }

        [Fact]
        public void ParseSkipsKnownMacsAndBrokenReplies()
        {
            var (receiver, task, records) = StartReceiver();
            try
            {
                using var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                byte[] first = Reply(0, "00:11:22:33:44:55", "Camera");
                Assert.Equal("Camera", SendUntilRecord(unit, first, records).Name);

                // Cutting the reply to 46 bytes drops the name length byte at offset 46. Along
                // with the repeated first MAC and the overrunning name, none of these three should
                // raise a record.
                byte[] shortReply = Reply(0, "00:11:22:33:44:77", "").Take(46).ToArray();
                byte[] nameOverrun = Reply(0, "00:11:22:33:44:88", "abc", 4);
                foreach (byte[] bad in new[] { first, shortReply, nameOverrun })
                    unit.Send(bad, bad.Length, Program);
                // Replies from one socket arrive in order: the next record is this one.
                Assert.Equal("Last", SendUntilRecord(unit, Reply(0, "00:11:22:33:44:99", "Last"), records).Name);

                // After ClearList the first MAC is no longer known, so the same reply is expected
                // to raise a record again.
                receiver.ClearList();
                Assert.Equal("Camera", SendUntilRecord(unit, first, records).Name);
            }
            finally
            {
                StopReceiver(receiver, task);
            }
        }

        [Fact]
        public void AsyncListeningGoesOnAfterAFailedReplyAndStopsWithoutRcvProcess()
        {
            var records = new BlockingCollection<DeviceRecord>();
            var receiver = new BroadcastReceiver();
            // The handler throws for "Broken". The test expects listening to go on, so the later
            // "Last" reply still arrives.
            receiver.Blc300AddEvent += record =>
            {
                if (record.Name == "Broken")
                    throw new InvalidOperationException("handler failed");
                records.Add(record);
            };
            // Only Start is used here and no RcvProcess task is created, so Stop alone has to end
            // the listening.
            receiver.Start();
            try
            {
                using var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                byte[] broken = Reply(0, "00:11:22:33:44:77", "Broken");
                unit.Send(broken, broken.Length, Program);
                Assert.Equal("Last", SendUntilRecord(unit, Reply(0, "00:11:22:33:44:99", "Last"), records).Name);
            }
            finally
            {
                receiver.Stop();
            }
            // Stop closed the socket from Start, so it can start again.
            receiver.Start();
            receiver.Stop();
        }

        [Fact]
        public void SendByteToIpSendsTheFirstLenBytesToTheUnit()
        {
            using UdpClient unit = Bind("127.0.0.2");
            byte[] message = { 9, 2, 1, 0, 5, 6, 7, 8, 9, 10 };
            // With a length of 6, only { 9, 2, 1, 0, 5, 6 } should reach the unit.
            new BroadcastSender().SendByteToIp("127.0.0.2", message, 6);
            IPEndPoint from = null;
            Assert.Equal(message.Take(6).ToArray(), unit.Receive(ref from));
        }

        private static UdpClient Bind(string ip)
        {
            var client = new UdpClient();
            // ReuseAddress lets the fake unit bind port 15000 while the program's receiver may
            // hold the same port.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Parse(ip), 15000));
            // Receive then throws a SocketException after five seconds instead of hanging when
            // nothing arrives.
            client.Client.ReceiveTimeout = 5000;
            return client;
        }
    }
}
