// Stand-in for the TX and RX units (devices, not rebuilt here): answers the program's search request
// and applies its set command on UDP port 15000, so that the program has units to run against.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UnitStandIn
{
    class Unit
    {
        public bool Rx;
        public string Mac;
        public IPAddress Ip;
        public IPAddress Gateway = IPAddress.Any;
        public IPAddress TargetIp = IPAddress.Any;
        public int Port, TargetPort, Mode, Bitrate, Gop;
        public string Name;
        public UdpClient Socket;

        public override string ToString()
        {
            return (Rx ? "rx " : "tx ") + Mac + " ip=" + Ip + " gateway=" + Gateway + " port=" + Port
                + " target=" + TargetIp + ":" + TargetPort + " mode=" + Mode + " bitrate=" + Bitrate
                + " gop=" + Gop + " name=" + Name;
        }
    }

    static class Program
    {
        const int PORT_NUMBER = 15000;
        static readonly List<Unit> units = new List<Unit>();
        static readonly object gate = new object();

        static async Task Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UnitStandIn SEARCH_ADDRESS KIND,IP,MAC,NAME [KIND,IP,MAC,NAME ...]   (KIND: tx or rx)");
                Environment.Exit(2);
            }
            for (int i = 1; i < args.Length; i++)
            {
                string[] part = args[i].Split(',', 4);
                var unit = new Unit { Rx = part[0] == "rx", Ip = IPAddress.Parse(part[1]), Mac = part[2], Name = part[3] };
                unit.Socket = Bind(unit.Ip);
                units.Add(unit);
                _ = Serve(unit.Socket, unit);
                Console.WriteLine(unit);
            }
            _ = Serve(Bind(IPAddress.Parse(args[0])), null);
            Console.WriteLine("searches arrive at " + args[0] + ":" + PORT_NUMBER);
            await Task.Delay(-1);
        }

        static UdpClient Bind(IPAddress ip)
        {
            var socket = new UdpClient();
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.ExclusiveAddressUse = false;
            socket.Client.Bind(new IPEndPoint(ip, PORT_NUMBER));
            return socket;
        }

        // unit is null for the socket on the search address.
        static async Task Serve(UdpClient socket, Unit unit)
        {
            while (true)
            {
                UdpReceiveResult got;
                try
                {
                    got = await socket.ReceiveAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    return; // closed after an IP change
                }
                byte[] buf = got.Buffer;
                lock (gate)
                {
                    if (buf.Length == 4 && buf[1] == 0x01 && buf[2] == 0x01)
                    {
                        foreach (Unit u in units)
                            u.Socket.Send(Reply(u), new IPEndPoint(got.RemoteEndPoint.Address, PORT_NUMBER));
                    }
                    else if (unit != null && buf.Length >= 46 && buf[1] == 0x02 && buf[2] == 0x01
                        && Encoding.UTF8.GetString(buf, 4, 17) == unit.Mac && 46 + buf[45] <= buf.Length)
                    {
                        Apply(unit, buf);
                    }
                }
            }
        }

        // Laid out as the program's BroadcastReceiver.parse reads a search reply.
        static byte[] Reply(Unit u)
        {
            byte[] name = Encoding.UTF8.GetBytes(u.Name);
            byte[] buf = new byte[47 + name.Length];
            buf[0] = (byte)(buf.Length - 1);
            buf[1] = 0x02;
            buf[2] = 0x01;
            buf[3] = (byte)(u.Rx ? 1 : 0);
            Encoding.UTF8.GetBytes(u.Mac, 0, 17, buf, 4);
            u.Ip.GetAddressBytes().CopyTo(buf, 21);
            u.Gateway.GetAddressBytes().CopyTo(buf, 25);
            buf[29] = (byte)(u.Port >> 8);
            buf[30] = (byte)u.Port;
            u.TargetIp.GetAddressBytes().CopyTo(buf, 31);
            buf[35] = (byte)(u.TargetPort >> 8);
            buf[36] = (byte)u.TargetPort;
            buf[37] = (byte)u.Mode;
            buf[39] = (byte)u.Bitrate;
            buf[40] = (byte)u.Gop;
            buf[46] = (byte)name.Length;
            name.CopyTo(buf, 47);
            return buf;
        }

        // Read at the offsets that the program's SendSetCmd and SendSetCmdByList write.
        static void Apply(Unit u, byte[] buf)
        {
            var ip = new IPAddress(new ReadOnlySpan<byte>(buf, 21, 4));
            u.Gateway = new IPAddress(new ReadOnlySpan<byte>(buf, 25, 4));
            u.Port = (buf[29] << 8) | buf[30];
            u.TargetIp = new IPAddress(new ReadOnlySpan<byte>(buf, 31, 4));
            u.TargetPort = (buf[35] << 8) | buf[36];
            u.Mode = buf[37];
            u.Bitrate = buf[39];
            u.Gop = buf[40];
            u.Name = Encoding.UTF8.GetString(buf, 46, buf[45]);
            if (!ip.Equals(u.Ip))
            {
                u.Socket.Close();
                u.Ip = ip;
                u.Socket = Bind(ip);
                _ = Serve(u.Socket, u);
            }
            Console.WriteLine(u);
        }
    }
}
