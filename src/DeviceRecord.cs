/*
 * Mutable record that BroadcastReceiver.parse fills from one search-response packet and hands to
 * Blc300AddEvent.
 */
namespace Blc300
{
    class DeviceRecord
    {
        public string MAC { get; set; }
        public string IP { get; set; }

        public string Route { get; set; }
        public int port { get; set; }
        public string targetIp { get; set; }
        public int targetPort { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }

        public int Mode { get; set; }
        public int Ext { get; set; }
        public int Bitrate { get; set; }
        public int Gop { get; set; }

        /// <summary>
        /// parse never assigns State, so it stays 0 unless set elsewhere.
        /// </summary>
        public int State {  get; set; }

        public int Ver1 { get; set; }
        public int Ver2 { get; set; }
        public int Ver3 { get; set; }
        public int MicomVer { get; set; }
    }

}
