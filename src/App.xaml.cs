/*
 * Plain data holders for networked devices, plus an empty partial App class. Transmitter and
 * Receiver wrap each setting in a private field behind a get/set property with no validation, so
 * every value is stored exactly as given. Each constructor copies its arguments into the fields
 * and also stores the ip argument in OrgIp. Later writes to Ip leave OrgIp unchanged, so OrgIp
 * keeps the starting address unless it is set directly. Anything that shows these objects through
 * ToString displays their Name.
 */
using System;
using System.Windows;

namespace Blc300
{
    public partial class App : Application
    {
        
    }

    /// <summary>
    /// Holds one transmitter's addresses, ports, encoder values, versions and state. Nothing is
    /// range-checked: ports and other ints accept any value.
    /// </summary>
    public class Transmitter
    {
        private string name;
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        private string mac;
        public string Mac
        {
            get { return this.mac; }
            set { this.mac = value; }
        }

        private String ip;
        public string Ip
        {
            get { return this.ip; }
            set { this.ip = value; }
        }

        /// <summary>
        /// Set by the constructor to the same string as Ip. The Ip setter never touches it, so
        /// comparing the two shows whether Ip has been changed since construction.
        /// </summary>
        private String orgIp;
        public string OrgIp
        {
            get { return this.orgIp; }
            set { this.orgIp = value; }
        }
        private string route;
        public string Route
        {
            get { return this.route; }
            set { this.route = value; }
        }

        /// <summary>
        /// An int with no bounds check. A value above 65535 is kept here as is.
        /// </summary>
        private int port;
        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        private string targetIp;
        public string TargetIp
        {
            get { return this.targetIp; }
            set { this.targetIp = value; }
        }

        private int targetPort;
        public int TargetPort
        {
            get { return this.targetPort; }
            set { this.targetPort = value; }
        }

        private int bitrate;
        public int Bitrate
        {
            get { return this.bitrate; }
            set { this.bitrate = value; }
        }

        private int gop;
        public int Gop
        {
            get { return this.gop; }
            set { this.gop = value; }
        }


        private int mode;
        public int Mode
        {
            get { return this.mode; }
            set { this.mode = value; }
        }

        private int ext;
        public int Ext
        {
            get { return this.ext; }
            set { this.ext = value; }
        }

        private int ver1;
        public int Ver1
        {
            get { return this.ver1; }
            set { this.ver1 = value; }
        }

        private int ver2;
        public int Ver2
        {
            get { return this.ver2; }
            set { this.ver2 = value; }
        }

        private int ver3;
        public int Ver3
        {
            get { return this.ver3; }
            set { this.ver3 = value; }
        }

        private int micomVer;
        public int MicomVer
        {
            get { return this.micomVer; }
            set { this.micomVer = value; }
        }


        private int state;
        public int State
        {
            get { return this.state; }
            set { this.state = value; }
        }

        /// <summary>
        /// Returns Name unchanged, so an object built with a null name yields null here.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Every int argument is positional and of the same type, and state comes before bitrate
        /// and gop. Swapping two ints at a call site compiles and silently stores them in the wrong
        /// fields.
        /// </summary>
        public Transmitter(string name, string mac, string ip, string route, int port, string targetIp, int targetPort, int state, int bitrate, int gop, int mode, int ext,
            int ver1, int ver2, int ver3, int micomVer)
        {
            this.name = name;

            this.mac = mac;
            this.route = route;

            this.ip = ip;
            // Records the address the object was created with, the baseline that OrgIp keeps.
            this.orgIp = ip;
            this.port = port;

            this.state = state;

            this.targetIp = targetIp;
            this.targetPort = targetPort;

            this.bitrate = bitrate;
            this.gop = gop;

            this.mode = mode;
            this.ext = ext;

            this.ver1 = ver1;
            this.ver2 = ver2;
            this.ver3 = ver3;
            this.micomVer = micomVer;
        }
    }

    /// <summary>
    /// Same shape as Transmitter, but without Bitrate and Gop and with an added TargetMac.
    /// </summary>
    public class Receiver
    {
        private string name;
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        private string mac;
        public string Mac
        {
            get { return this.mac; }
            set { this.mac = value; }
        }

        /// <summary>
        /// Not a constructor parameter. It starts as the empty string and changes only through its
        /// setter.
        /// </summary>
        private string targetMac;
        public string TargetMac
        {
            get { return this.targetMac; }
            set { this.targetMac = value; }
        }

        private String ip;
        public string Ip
        {
            get { return this.ip; }
            set { this.ip = value; }
        }

        private String orgIp;
        public string OrgIp
        {
            get { return this.orgIp; }
            set { this.orgIp = value; }
        }
        private string route;
        public string Route
        {
            get { return this.route; }
            set { this.route = value; }
        }

        private int port;
        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        private string targetIp;
        public string TargetIp
        {
            get { return this.targetIp; }
            set { this.targetIp = value; }
        }

        private int targetPort;
        public int TargetPort
        {
            get { return this.targetPort; }
            set { this.targetPort = value; }
        }

        private int state;
        public int State
        {
            get { return this.state; }
            set { this.state = value; }
        }

        private int mode;
        public int Mode
        {
            get { return this.mode; }
            set { this.mode = value; }
        }

        private int ext;
        public int Ext
        {
            get { return this.ext; }
            set { this.ext = value; }
        }

        private int ver1;
        public int Ver1
        {
            get { return this.ver1; }
            set { this.ver1 = value; }
        }

        private int ver2;
        public int Ver2
        {
            get { return this.ver2; }
            set { this.ver2 = value; }
        }

        private int ver3;
        public int Ver3
        {
            get { return this.ver3; }
            set { this.ver3 = value; }
        }

        private int micomVer;
        public int MicomVer
        {
            get { return this.micomVer; }
            set { this.micomVer = value; }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// State comes before mode and ext here. Arguments passed in Transmitter's order would
        /// shift them.
        /// </summary>
        public Receiver(string name, string mac, string ip, string route, int port, string targetIp, int targetPort, int state, 
            int mode, int ext, int ver1, int ver2, int ver3, int micomVer)
        {
            this.name = name;
            this.mac = mac;
            this.route = route;

            this.ip = ip;
            this.orgIp = ip;
            this.port = port;

            this.state = state;

            this.targetIp = targetIp;
            this.targetPort = targetPort;
            // Initialised to empty rather than left null, so string calls on TargetMac do not fail
            // on a new object.
            this.targetMac = "";

            this.mode = mode;
            this.ext = ext;

            this.ver1 = ver1;
            this.ver2 = ver2;
            this.ver3 = ver3;
            this.micomVer = micomVer;

        }
    }
}
