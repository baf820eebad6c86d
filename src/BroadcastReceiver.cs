/*
 * Listens for UDP datagrams on port 15000, turns search-response packets into DeviceRecord entries
 * and raises Blc300AddEvent once for each MAC not yet listed. There are two receive paths.
 * RcvProcess runs a blocking loop on its own socket srv. Start binds udp and re-arms BeginReceive
 * from the Receive callback after every datagram. Both bind with address reuse, so they can share
 * the port. Records live in a fixed 128-slot array counted by iBlc300Num.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Blc300
{
    class BroadcastReceiver
    {
        /// <summary>
        /// The same port number that BroadcastSender sends to.
        /// </summary>
        private const int PORT_NUMBER = 15000;
        public delegate void ReceiveMessageHandler(string message);
        public delegate void Blc300AddEventHandler(DeviceRecord blc300);

        /// <summary>
        /// parse invokes this directly when it finds a new MAC, so a handler must be attached
        /// before any such packet is parsed.
        /// </summary>
        public event Blc300AddEventHandler Blc300AddEvent;

        /// <summary>
        /// Fixed capacity. Once iBlc300Num reaches 128, further new devices are ignored.
        /// </summary>
        private DeviceRecord[] blc300s;
        public int iBlc300Num { get; set; }

        /// <summary>
        /// Read only by the RcvProcess loop condition.
        /// </summary>
        public bool bRcvWork;

        /// <summary>
        /// Resets only the count. Old records stay in their slots and are overwritten as devices
        /// are found again. Because CheckInList scans only up to the count, every device is
        /// reported anew.
        /// </summary>
        public void ClearList()
        {
            iBlc300Num = 0;
        }

        public BroadcastReceiver()
        {
            blc300s = new DeviceRecord[128];
            this.iBlc300Num = 0;       
            bRcvWork = true;
        }

        UdpClient srv;
        UdpClient udp;
        IAsyncResult ar_ = null;

        public void SetRcvProcessStop()
        {
            bRcvWork = false;
        }

        /// <summary>
        /// Blocks on a synchronous receive loop. Clearing bRcvWork is only checked after the next
        /// datagram arrives.
        /// </summary>
        public void RcvProcess()
        {
            srv = new UdpClient();
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, PORT_NUMBER);
            // Reuse must be set before Bind. It lets srv and udp, or another socket, bind port
            // 15000 together.
            srv.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            srv.ExclusiveAddressUse = false;
            srv.Client.Bind(ep);

            while (bRcvWork)
            {
                // Receive overwrites ep with the sender's endpoint, which is not used afterwards.
                byte[] item = srv.Receive(ref ep);

                parse(item);            
            }   
        }
        
        /// <summary>
        /// Linear scan of the first iBlc300Num records, comparing MAC strings exactly.
        /// </summary>
        private bool CheckInList(string mac)
        {
            for (int i = 0; i < this.iBlc300Num; i++)
            {
                if (mac.Equals(this.blc300s[i].MAC))
                {
                    return true;
                }
            }
            return false;
        }
        public void Start()
        {     
            // Stop sets udp back to null, so Start can be called again after Stop.
            if (udp != null)
            {
                throw new Exception("Alread started, stop first");
            }

            udp = new UdpClient();
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, PORT_NUMBER);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.ExclusiveAddressUse = false;
            udp.Client.Bind(ep);
            StartListening();
        }

        /// <summary>
        /// Closes srv if RcvProcess opened it, and the socket from Start if there is one.
        /// </summary>
        public void Stop()
        {
            // Closing srv ends a blocked srv.Receive in RcvProcess with an exception that
            // RcvProcess does not catch. srv keeps its reference after closing.
            if (srv != null)
                srv.Close();
            try
            {
                if (udp != null)
                {
                    udp.Close();
                    // Nulling udp makes a pending Receive callback skip its work and allows Start
                    // again.
                    udp = null;
                }
            }
            catch
            {
                
            }
        }

        private void StartListening()
        {
            // The state object is never read. Receive uses the udp field instead.
            ar_ = udp.BeginReceive(Receive, new object());
        }

        void rcvAction()
        {

        }

        /// <summary>
        /// Packet layout: bytes 1–2 = 0x02,0x01 mark a search response. Byte 3 = 0 gives type 1,
        /// anything else gives type 0. Bytes 4–20 hold the MAC as text, 21–24 the IP, 25–28 the
        /// route, 29–30 the port, 31–34 the target IP and 35–36 the target port. Bytes 37–40 hold
        /// mode, ext, bitrate and gop, 42–45 the versions, byte 46 the name length, and the name
        /// starts at byte 47.
        /// </summary>
        private void parse(byte[] buf)
        {
            int type;
            string macAdd;
            byte[] macBytes = new byte[17];
            byte[] parsingIp = new byte[4];
            int iPort;
            byte[] nameBytes = new byte[128];

            // 47 bytes reach exactly through the name-length byte at index 46.
            if (buf == null || buf.Length < 47)
                return;

            // The body never reads j. The first pass records the device, and later passes find its
            // MAC already listed and do nothing.
            for (int j = 0; j < buf.Length; j++)
            {
                //지금은 검색응답에 대한 패킷만 처리한다. 장치타입(0=tx 1=rx)  
                if (buf[1] == 0x02 && buf[2] == 0x01)
                {
                    if (buf[3] == 0x00)
                        type = 1;
                    else
                        type = 0;
                    Array.Copy(buf, 4, macBytes, 0, 17);
                    // Encoding.Default is the system code page, so the MAC is stored as the text
                    // the device sent, not as hex bytes.
                    macAdd = Encoding.Default.GetString(macBytes);

                    if (CheckInList(macAdd) != true)
                    {
                        if (iBlc300Num < 0 || iBlc300Num >= blc300s.Length)
                            return;

                        // The name must be shorter than 128 bytes and lie inside the buffer. For
                        // example, a length of 10 requires at least 57 bytes.
                        if (buf[46] >= nameBytes.Length || 47 + buf[46] > buf.Length)
                            return;

                        // Slots are created lazily and then reused after ClearList, so a reused
                        // slot keeps fields this packet does not set.
                        if (blc300s[iBlc300Num] == null)
                        {
                            blc300s[iBlc300Num] = new DeviceRecord();
                        }

                        blc300s[iBlc300Num].MAC = macAdd;
                        blc300s[iBlc300Num].Type = type;

                        Array.Copy(buf, 21, parsingIp, 0, 4);
                        blc300s[iBlc300Num].IP = parsingIp[0].ToString() + "." + parsingIp[1].ToString() + "." + parsingIp[2].ToString() + "." + parsingIp[3].ToString();
                        Array.Copy(buf, 25, parsingIp, 0, 4);
                        blc300s[iBlc300Num].Route = parsingIp[0].ToString() + "." + parsingIp[1].ToString() + "." + parsingIp[2].ToString() + "." + parsingIp[3].ToString();

                        iPort = buf[29];
                        // Big-endian: bytes 0x3A,0x98 give (0x3A << 8) | 0x98 = 15000.
                        iPort = (iPort << 8) | buf[30];
                        blc300s[iBlc300Num].port = iPort;
                        Array.Copy(buf, 31, parsingIp, 0, 4);
                        blc300s[iBlc300Num].targetIp = parsingIp[0].ToString() + "." + parsingIp[1].ToString() + "." + parsingIp[2].ToString() + "." + parsingIp[3].ToString();

                        iPort = buf[35];
                        iPort = (iPort << 8) | buf[36];
                        blc300s[iBlc300Num].targetPort = iPort;

                        for (int i = 0; i < buf[46]; i++)
                        {
                            nameBytes[i] = buf[47 + i];
                        }
                        string name = Encoding.Default.GetString(nameBytes, 0, buf[46]);

                        blc300s[iBlc300Num].Name = name;

                        // Only type 1 carries bitrate and gop. A type 0 record in a reused slot
                        // keeps the previous occupant's Bitrate and Gop.
                        if (type == 1)
                        {
                            blc300s[iBlc300Num].Mode = buf[37];
                            blc300s[iBlc300Num].Ext = buf[38];
                            blc300s[iBlc300Num].Bitrate = buf[39];
                            blc300s[iBlc300Num].Gop = buf[40];
                        }
                        else
                        {
                            blc300s[iBlc300Num].Mode = buf[37];
                            blc300s[iBlc300Num].Ext = buf[38];
                        }

                        blc300s[iBlc300Num].Ver1 = buf[42];
                        blc300s[iBlc300Num].Ver2 = buf[43];
                        blc300s[iBlc300Num].Ver3 = buf[44];
                        blc300s[iBlc300Num].MicomVer = buf[45];

                        // Raised before the count is incremented. If a handler throws, the slot is
                        // not counted, the MAC stays unlisted and the device is reported again on
                        // its next packet.
                        Blc300AddEvent(blc300s[iBlc300Num]);

                        rcvAction();

                        iBlc300Num++;

                    }
                }
            }

        }

        //  이벤트 알림과 함께 새로운 Blc300 장비찾음
        //  이벤트 처리 완료되면 다시 StartListening을 호출해서 새로운 요청을 대기해야한다.
        private void Receive(IAsyncResult ar)
        {
            // Every exception is swallowed. Listening starts again after each datagram, also when
            // parse throws.
            try
            {
                // After Stop, udp is null and the callback does nothing. EndReceive on a closed
                // socket throws, and the catch blocks below absorb it.
                if(udp != null)
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, PORT_NUMBER);
                    byte[] item = udp.EndReceive(ar, ref ep);

                    try
                    {
                        parse(item);
                    }
                    finally
                    {
                        // In a finally block, so a parse exception still leads to the next
                        // BeginReceive.
                        StartListening();
                    }
                }               
            }
            catch (SocketException)
            {
            }
            catch (Exception)
            {
            }
        }
    }

    class Search
    {
    }
}
