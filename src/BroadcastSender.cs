using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Blc300
{
    class BroadcastSender
    {
        private const int PORT_NUMBER = 15000;

        public delegate void SendMessageHandler(string message);
        public event SendMessageHandler OnSendMessage;

        private string myIp;
        private string bcastIp;

        public void Send(string message)
        {
            UdpClient bsender = new UdpClient();       
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse("255.255.255.255"), PORT_NUMBER);
            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // The Broadcast option is required before a socket may send to a broadcast address.
            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            byte[] buf = Encoding.UTF8.GetBytes(message);
            bsender.Send(buf, buf.Length, ep);
            bsender.Close();
            // Raised only by Send, after the datagram has gone out.
            if (OnSendMessage != null)
            {
                OnSendMessage(message);
            }
        }

     

        public int GetCardNum()
        {
            IPHostEntry host;
            host = Dns.GetHostByName(Dns.GetHostName());
            return host.AddressList.Length;
        }

        public string GetCardName(int id)
        {
            string ip = Dns.GetHostByName(Dns.GetHostName()).AddressList[id].ToString();
            return "[" + ip + "]";
        }
        /// <summary>
        /// Returns null for an out-of-range index or an adapter without an IPv4 address. Otherwise
        /// it returns the first IPv4 address found.
        /// </summary>
        public string GetNetworkCardInfo(int index)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            if (index < 0 || index >= adapters.Length)
                return null;

            NetworkInterface adapter = adapters[index];
            string name = adapter.Name;
            string ipAddress = null;

            // IPv4 주소만 가져오기
            foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = ip.Address.ToString();
                    break;
                }
            }

            if (ipAddress == null)
                return null;

            return "[" + name + " ] " + "(" + ipAddress + ")";
        }

        public BroadcastSender()
        {
            int i;
            int count = 0;
            string temp;

            temp = Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString();

            //  순차적으로 // . //를 찾는다
            for (i = temp.Length - 1; i > 0; i--)
            {
                count++;
                if (temp[i] == '.')
                {
                    bcastIp = temp.Substring(0, temp.Length - count);
                    break;
                }
            }


            bcastIp += ".255";
        }
        /// <summary>
        /// Same derivation as the constructor, but for address index id. An id outside the address
        /// list throws.
        /// </summary>
        public void SetUseCard(int id)
        {
            int i;
            int count = 0;
            string temp;

            temp = Dns.GetHostByName(Dns.GetHostName()).AddressList[id].ToString();

            //  순차적으로 // . //를 찾는다
            for (i = temp.Length - 1; i > 0; i--)
            {
                count++;
                if (temp[i] == '.')
                {
                    bcastIp = temp.Substring(0, temp.Length - count);
                    break;
                }
            }


            bcastIp += ".255";
        }

        public void SendByte(byte[] message)
        {
            UdpClient bsender = new UdpClient();
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(bcastIp), PORT_NUMBER);
            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

            bsender.Send(message, message.Length, ep);
            bsender.Close();
        }

        /// <summary>
        /// len lets the caller send only the first len bytes of message.
        /// </summary>
        public void SendByteToIp(string targetIp, byte[] message, int len)
        {
            UdpClient bsender = new UdpClient();
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(targetIp), PORT_NUMBER);

            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            bsender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

            bsender.Send(message, len, ep);
            bsender.Close();
        }
    }
}
