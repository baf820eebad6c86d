/*
 * Main window of a configuration tool that discovers transmitter and receiver devices on the
 * network, shows them in two lists and sends edited settings back to them. The search button
 * clears both lists and broadcasts a search message through BroadcastSender. Replies arrive
 * through BroadcastReceiver, which runs its receive loop on its own thread and raises an event for
 * each device; that handler adds a Transmitter or Receiver to the bound collections. Picking a
 * list entry first saves the panel's edits into the previously selected entry and then loads the
 * new one into the panel. Apply builds a fixed-layout settings packet, sends it to the selected
 * device, and then resends stored settings to the devices paired with it.
 */
using System;
using System.Text;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

using System.ComponentModel;

namespace Blc300
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both collections are bound as ItemsSource of lstTxList and lstRxList, so a list box's
        /// SelectedIndex is also an index into its collection; every read below relies on that.
        /// </summary>
        public ObservableCollection<Transmitter> TxList = new ObservableCollection<Transmitter>();
        public ObservableCollection<Receiver> RxList = new ObservableCollection<Receiver>();

        public MainWindow()
        {
            InitializeComponent();

            // currentSelectType is 0 for nothing selected, 1 for a transmitter and 2 for a
            // receiver; the two ids start at -1 so UpdateChangedData returns early until a real
            // selection exists.
            currentSelectType = 0;
            currentSelectTxId = -1;
            currentSelectRxId = -1;
            currentSelectMode = 0;

            sender = new BroadcastSender();
            receiver = new BroadcastReceiver();
            // Each device record the receiver reports is routed into UpdateBlc300List, which fills
            // TxList or RxList.
            receiver.Blc300AddEvent += UpdateBlc300List;
            lstTxList.ItemsSource = TxList;
            lstRxList.ItemsSource = RxList;

            // The detail panel stays hidden until a device is selected and ChangeInfoMode shows it
            // again.
            ChangeInputBoxsState(false);
            
            // The receive loop runs on its own thread so that waiting for replies does not block
            // the window.
            thRcv = new Thread(new ThreadStart(receiver.RcvProcess));

            thRcv.Start();

            cardnum = sender.GetCardNum();

            // One combo entry per network card, in the order the sender numbers them, so a combo
            // index can be passed straight to SetUseCard.
            for(int i = 0; i < cardnum; i++)
            {
                cboNetworkCard.Items.Add(sender.GetCardName(i));
            }

            if (cardnum <= 1)
            {
                cboNetworkCard.IsEnabled = false;
            }

            cboNetworkCard.SelectedItem = 0;
        }

        /// <summary>
        /// Uses the same shutdown sequence as btnExitClick and WindowClosing: signal the loop to
        /// stop, end the thread, then stop the receiver.
        /// </summary>
        ~MainWindow()
        {
            receiver.SetRcvProcessStop();
            thRcv.Abort();
            receiver.Stop();            
        }

        BroadcastSender sender;
        BroadcastReceiver receiver;
        Thread thRcv;
        int cardnum;

        /// <summary>
        /// Broadcasts a fixed four-byte request; every device that answers is reported back through
        /// the receiver's add event.
        /// </summary>
        public void SendSearchMessage()
        {
            byte[] data = new byte[4];

            data[0] = 0x03;
            data[1] = 0x01;
            data[2] = 0x01;
            data[3] = 0x41;

            sender.SendByte(data);
        }

       
        /// <summary>
        /// ChangeInfoMode(1) rebuilds the combo with the three transmitter types and fills
        /// defaults, so it has to run before the device values are copied in, or they would be
        /// overwritten. The combo index is the device's Mode: 0, 1 or 2.
        /// </summary>
        private void UpdateTxInfo(Transmitter tx)
        {                                                
            ChangeInfoMode(1);

            txtMac.Text = tx.Mac;
            txtName.Text = tx.Name;
            txtIp.Text = tx.Ip;
            txtGateIp.Text = tx.Route;

            txtPort.Text = Convert.ToString(tx.Port);
            cmbSelect.SelectedIndex = tx.Mode;
                     
            txtBitrate.Text = Convert.ToString(tx.Bitrate);
            txtGop.Text = Convert.ToString(tx.Gop);
            txtTarget.Text = tx.TargetIp;

            // Only a state of 0 writes the label; any other state leaves whatever text it already
            // had.
            if(tx.State == 0)
            {
                lblState.Content = "STOP";
            }

            // Version parts 1, 2, 3 and MicomVer 4 display as "1.2.3 / 4".
            lblFirmware.Content = Convert.ToString(tx.Ver1) + "." + Convert.ToString(tx.Ver2) + "." + Convert.ToString(tx.Ver3) + " / " + Convert.ToString(tx.MicomVer);

        }

        /// <summary>
        /// Loads a receiver into the panel. The pairing combo holds "None" at 0, one entry per
        /// transmitter at 1..TxList.Count, and "Manual TX IP" at TxList.Count + 1.
        /// </summary>
        private void UpdateRxInfo(Receiver rx)
        {
            bool bFind = false;
            ChangeInfoMode(0) ;

            txtMac.Text = rx.Mac;
            txtName.Text = rx.Name;
            txtIp.Text = rx.Ip;
            txtGateIp.Text = rx.Route;

            txtPort.Text = Convert.ToString(rx.Port);
            cmbSelect.SelectedIndex = 0;
            
            txtTarget.Text = rx.TargetIp;
            // This replaces the Port value written a few lines above, so in receiver mode the port
            // box holds the target port.
            txtPort.Text = Convert.ToString(rx.TargetPort);
            

            // Selects the transmitter whose IP equals the receiver's target; the combo index is
            // one past the list index because "None" sits at 0. If several match, the last one
            // wins.
            for(int i = 0; i < TxList.Count; i++)
            {
                if (rx.TargetIp.Equals(TxList[i].Ip))
                {
                    cmbSelect.SelectedIndex = i + 1;
                    bFind = true;
                }
            }

            // With no matching transmitter the receiver is shown as manually targeted. With two
            // transmitters that is index 3, and the target IP and port boxes are made visible for
            // editing.
            if (!bFind) 
            {
                cmbSelect.SelectedIndex = TxList.Count + 1;
                txtTarget.Text = rx.TargetIp;
                txtPort.Text = Convert.ToString(rx.TargetPort);                
                txtTarget.Visibility = Visibility.Visible;
                txtPort.Visibility = Visibility.Visible;
            }

            if(rx.State == 0)
            {
                lblState.Content = "STOP";
            }

            lblFirmware.Content = Convert.ToString(rx.Ver1) + "." + Convert.ToString(rx.Ver2) + "." + Convert.ToString(rx.Ver3) + " / " + Convert.ToString(rx.MicomVer);

        }




        public void ConvertIpTextToByte(byte[] pIp, byte[] pByteIp, int startPos)
        {
            int nIpLength = pIp.Length;

            int nDotCount = 0;

            int value = 0;

            for (int i = 0; i < nIpLength; i++)
            {
                // Each dot closes the current number and moves to the next output slot, so an
                // address with more than three dots writes past four bytes.
                if (pIp[i] == '.')
                {
                    pByteIp[startPos + nDotCount] = (byte)(value);
                    value = 0;
                    nDotCount++;
                }
                else if (pIp[i] == ' ')
                {
                    continue;
                }
                else
                {
                    // The digit is accumulated in decimal; no check is made that the character is
                    // a digit, and the byte cast keeps only the low eight bits, so "300" is stored
                    // as 44.
                    value = (value * 10) + (pIp[i] - '0');
                }
            }

            // The last part has no trailing dot, so it is written after the loop.
            pByteIp[startPos + nDotCount] = (byte)(value);
        }



        /// <summary>
        /// Builds the same settings packet as SendSetCmd, but from the values stored in the lists
        /// rather than from the panel. A tx value of 1 selects TxList; any other value selects
        /// RxList. The caller must have written the edits into the lists first.
        /// </summary>
        public void SendSetCmdByList(int tx, int id) //tx == 0, Rx
        {
            byte[] data = new byte[128];

            int nSendDataCount, port;

            byte[] bIP;

            if (tx == 1)
            {
                data[0] = 39;
                data[1] = 0x02;
                data[2] = 0x01;
                data[3] = 0x00;

                bIP = Encoding.UTF8.GetBytes(TxList[id].Mac);

                // The MAC text occupies bytes 4..20 and must encode to at least 17 bytes, or
                // Array.Copy throws.
                Array.Copy(bIP, 0, data, 4, 17);

                bIP = Encoding.UTF8.GetBytes(TxList[id].Ip);
                ConvertIpTextToByte(bIP, data, 21);

                bIP = Encoding.UTF8.GetBytes(TxList[id].Route);
                ConvertIpTextToByte(bIP, data, 25);

                // The port is stored big-endian in bytes 29..30: 1000 becomes 0x03, 0xE8.
                port = TxList[id].Port;

                data[29] = (byte)(port >> 8);
                data[30] = (byte)(port);

                bIP = Encoding.UTF8.GetBytes(TxList[id].TargetIp);
                ConvertIpTextToByte(bIP, data, 31);

                data[37] = (byte)(TxList[id].Mode);
                data[38] = 0;

                data[39] = (byte)(TxList[id].Bitrate);
                data[40] = (byte)(TxList[id].Gop);
                data[41] = 0;

                // Bytes 41..44 stay zero. The name length goes in byte 45 and the name itself
                // starts at byte 46.
                nSendDataCount = 45;

                bIP = Encoding.UTF8.GetBytes(TxList[id].Name);
                data[45] = (byte)(bIP.Length);
                Array.Copy(bIP, 0, data, 46, bIP.Length);

                nSendDataCount = nSendDataCount + 1 + bIP.Length;

                // Byte 0 is overwritten with the count of bytes that follow it. For a two-byte
                // name the packet is 45 + 1 + 2 = 48 bytes and byte 0 is 47.
                data[0] = Convert.ToByte(nSendDataCount - 1);

                // The packet goes to OrgIp, not to Ip, so it reaches the address held in OrgIp
                // even when Ip has been edited.
                sender.SendByteToIp(TxList[id].OrgIp, data, nSendDataCount);
            }
            else
            {
                data[0] = 39;
                data[1] = 0x02;
                data[2] = 0x01;
                data[3] = 0x00;

                byte[] bByte = Encoding.UTF8.GetBytes(RxList[id].Mac);

                Array.Copy(bByte, 0, data, 4, 17);

                bByte = Encoding.UTF8.GetBytes(RxList[id].Ip);
                ConvertIpTextToByte(bByte, data, 21);

                bByte = Encoding.UTF8.GetBytes(RxList[id].Route);
                ConvertIpTextToByte(bByte, data, 25);

                port = RxList[id].Port;

                data[29] = (byte)(port >> 8);
                data[30] = (byte)(port);

                bByte = Encoding.UTF8.GetBytes(RxList[id].TargetIp);
                ConvertIpTextToByte(bByte, data, 31);

                // Only the receiver packet carries a target port, in bytes 35..36; the transmitter
                // branch leaves them zero.
                port = RxList[id].TargetPort;

                data[35] = (byte)(port >> 8);
                data[36] = (byte)(port);

                data[37] = (byte)(RxList[id].Mode);
                data[38] = 0;
                data[39] = 0;
                data[40] = 0;

                nSendDataCount = 45;

                bByte = Encoding.UTF8.GetBytes(RxList[id].Name);
                data[45] = (byte)(bByte.Length);
                Array.Copy(bByte, 0, data, 46, bByte.Length);

                nSendDataCount = nSendDataCount + 1 + bByte.Length;

                data[0] = Convert.ToByte(nSendDataCount - 1);

                sender.SendByteToIp(RxList[id].OrgIp, data, nSendDataCount);

            }
        } 


        /// <summary>
        /// Builds and sends the transmitter settings packet from the panel, writing each value back
        /// into tx as it goes. The byte layout matches SendSetCmdByList: MAC 4..20, IP 21..24,
        /// gateway 25..28, port 29..30, target 31..34, mode 37, bitrate 39, GOP 40, name length 45,
        /// name from 46.
        /// </summary>
        public void SendSetCmd(Transmitter tx)
        {
            byte[] data = new byte[128];

            byte[] bIP = Encoding.UTF8.GetBytes(txtMac.Text);

            int nSendDataCount, port, i;

            bool bFindIp = false;

            data[0] = 39;
            data[1] = 0x02;
            data[2] = 0x01;
            data[3] = 0x00;

            //Macid
            Array.Copy(bIP, 0, data, 4, 17);

            //IP
            bIP = Encoding.UTF8.GetBytes(txtIp.Text);
            tx.Ip = txtIp.Text;
            ConvertIpTextToByte(bIP, data, 21);

            //GateWAy  
            bIP = Encoding.UTF8.GetBytes(txtGateIp.Text);
            tx.Route = txtGateIp.Text;

            ConvertIpTextToByte(bIP, data, 25);

            //Port
            port = Convert.ToInt32(txtPort.Text);
            // Port text that is not a number makes Convert.ToInt32 throw before anything is sent.
            tx.Port = port;
            data[29] = (byte)(port >> 8);
            data[30] = (byte)(port);


            //targetIP

            if (cmbSelect.SelectedIndex == 2)
            {
                // Index 2 is "Single Manual RX IP", so the target is taken from the text box as
                // typed.
                bIP = Encoding.UTF8.GetBytes(txtTarget.Text);
                tx.TargetIp = txtTarget.Text;
                ConvertIpTextToByte(bIP, data, 31);
                bFindIp = true;
            }
            else
            {
                //pair mode
                //Rx ip가찾아본다
                for (i = 0; i < RxList.Count; i++)
                {
                    // In the other modes, the target is the IP of a receiver whose target equals
                    // this transmitter's new IP. If several receivers match, the last one wins.
                    if (txtIp.Text.Equals(RxList[i].TargetIp))
                    {
                        bIP = Encoding.UTF8.GetBytes(RxList[i].Ip);
                        ConvertIpTextToByte(bIP, data, 31);
                        bFindIp = true;
                    }
                }
            }

            if (!bFindIp)
            {
                bIP = Encoding.UTF8.GetBytes("0.0.0.0");
                ConvertIpTextToByte(bIP, data, 31);
            }

            // The transmitter's mode is simply the combo index: 0, 1 or 2.
            tx.Mode = cmbSelect.SelectedIndex;
            data[37] = (byte)(cmbSelect.SelectedIndex);
            data[38] = 0;

            tx.Bitrate = Convert.ToInt32(txtBitrate.Text);
            tx.Gop = Convert.ToInt32(txtGop.Text);

            // Bitrate and GOP each take one byte, so values above 255 wrap; the bitrate box is
            // limited to 1..50 by txtBitrate_LostFocus.
            data[39] = (byte)(Convert.ToInt32(txtBitrate.Text));
            data[40] = (byte)(Convert.ToInt32(txtGop.Text));
            data[41] = 0;

            nSendDataCount = 45;




            //장비이름
            tx.Name = txtName.Text;

            bIP = Encoding.UTF8.GetBytes(txtName.Text);

            // The 128-byte buffer leaves room for at most 82 name bytes after offset 46.
            data[45] = (byte)(bIP.Length);
            Array.Copy(bIP, 0, data, 46, bIP.Length);

            nSendDataCount = nSendDataCount + 1 + bIP.Length;

            data[0] = Convert.ToByte(nSendDataCount - 1);

            sender.SendByteToIp(tx.OrgIp, data, nSendDataCount);
        }

        /// <summary>
        /// Builds and sends the receiver settings packet from the panel. Its target comes from the
        /// pairing combo; choosing a transmitter also records this receiver's IP as that
        /// transmitter's target.
        /// </summary>
        public void SendSetCmd(Receiver rx)
        {
            byte[] data = new byte[128];

            byte[] bIP = Encoding.UTF8.GetBytes(txtMac.Text);

            data[0] = 39;
            data[1] = 0x02;
            data[2] = 0x01;
            data[3] = 0x00;

            //Macid
            Array.Copy(bIP, 0, data, 4, 17);

            //IP
            bIP = Encoding.UTF8.GetBytes(txtIp.Text);
            rx.Ip = txtIp.Text;
            ConvertIpTextToByte(bIP, data, 21);

            //GateWAy  
            bIP = Encoding.UTF8.GetBytes(txtGateIp.Text);
            rx.Route = txtGateIp.Text;
            ConvertIpTextToByte(bIP, data, 25);

            // The device port comes from rx.Port and not from the text box, because in receiver
            // mode the box holds the target port.
            int port = rx.Port;
            data[29] = (byte)(port >> 8);
            data[30] = (byte)(port);


            //targetIP
            if (cmbSelect.SelectedIndex == 0)
            {
                bIP = Encoding.UTF8.GetBytes("0.0.0.0");
                rx.TargetIp = "0.0.0.0";
                ConvertIpTextToByte(bIP, data, 31);

                port = 0;
                data[35] = (byte)(port >> 8);
                data[36] = (byte)(port);
            }
            else if (cmbSelect.SelectedIndex == TxList.Count + 1)
            {
                // The last combo entry is the manual target; both IP and port are read from the
                // text boxes.
                bIP = Encoding.UTF8.GetBytes(txtTarget.Text);
                rx.TargetIp = txtTarget.Text;
                ConvertIpTextToByte(bIP, data, 31);

                port = Convert.ToInt32(txtPort.Text);
                data[35] = (byte)(port >> 8);
                data[36] = (byte)(port);

            }
            else
            {
                //pair mode
                bIP = Encoding.UTF8.GetBytes(TxList[cmbSelect.SelectedIndex - 1].Ip);
                // Combo index minus one is the TxList index of the paired transmitter. Its IP and
                // port become this receiver's target.
                ConvertIpTextToByte(bIP, data, 31);

                rx.TargetIp = TxList[cmbSelect.SelectedIndex - 1].Ip ;
                rx.TargetPort = TxList[cmbSelect.SelectedIndex - 1].Port;

                // The pairing is recorded on both sides, so SendInfoAll and later panel loads see
                // the transmitter pointing at this receiver.
                TxList[cmbSelect.SelectedIndex - 1].TargetIp = rx.Ip;

                port = TxList[cmbSelect.SelectedIndex - 1].Port;

                data[35] = (byte)(port >> 8);
                data[36] = (byte)(port);

                // Only a paired receiver copies the transmitter's mode into byte 37; in the other
                // branches it stays zero.
                data[37] = (byte)TxList[cmbSelect.SelectedIndex - 1].Mode;
            }

            data[38] = 0;
            data[39] = 0;
            data[40] = 0;

            int nSendDataCount = 45;


            //장비이름
            bIP = Encoding.UTF8.GetBytes(txtName.Text);

            rx.Name = txtName.Text ;
            data[45] = (byte)(bIP.Length);
            Array.Copy(bIP, 0, data, 46, bIP.Length);

            nSendDataCount = nSendDataCount + 1 + bIP.Length;

            data[0] = Convert.ToByte(nSendDataCount - 1);

            sender.SendByteToIp(rx.OrgIp, data, nSendDataCount);
        }


        /// <summary>
        /// Saves the panel's edits into the entry that was selected before, using currentSelectTxId
        /// or currentSelectRxId. Callers run this before they switch to the new selection;
        /// otherwise the edits would land on the new entry or be lost.
        /// </summary>
        private void UpdateChangedData()
        {
            int i;
            bool bFind = false;

            if (currentSelectType == 1)
            {
                if (TxList.Count == 0) return;
                if (currentSelectTxId < 0) return;

                TxList[currentSelectTxId].Name = txtName.Text;
                TxList[currentSelectTxId].Ip = txtIp.Text;
                TxList[currentSelectTxId].Route = txtGateIp.Text;

                TxList[currentSelectTxId].Mode = cmbSelect.SelectedIndex;

                // currentSelectMode 2 means a manual receiver IP for a transmitter.
                if (currentSelectMode == 2)
                {
                    TxList[currentSelectTxId].TargetIp = txtTarget.Text;
                    bFind = true;
                }
                else
                {
                    for (i = 0; i < RxList.Count; i++)
                    {
                        if (txtIp.Text.Equals(RxList[i].TargetIp))
                        {
                            TxList[currentSelectTxId].TargetIp = RxList[i].Ip;
                            bFind = true;
                        }
                    }
                }

                if (!bFind)
                {
                    TxList[currentSelectTxId].TargetIp = "0.0.0.0";
                }
            }
            else
            {
                if (currentSelectRxId < 0) return;
                if (RxList.Count == 0) return;

                RxList[currentSelectRxId].Name = txtName.Text;
                RxList[currentSelectRxId].Ip = txtIp.Text;
                RxList[currentSelectRxId].Route = txtGateIp.Text;

                // The mode is copied from the transmitter matching the receiver's stored target,
                // before that target is replaced below, so it reflects the old pairing.
                RxList[currentSelectRxId].Mode = 0;
                for (i = 0; i < TxList.Count; i++)
                {
                    if(RxList[currentSelectRxId].TargetIp.Equals(TxList[i].Ip))
                    {
                        RxList[currentSelectRxId].Mode = TxList[i].Mode;
                    }
                }

                // Receiver combo: 0 clears the target, TxList.Count + 1 takes the typed IP and
                // port, and any other index copies the chosen transmitter's IP and port.
                if (currentSelectMode == 0)
                {
                    RxList[currentSelectRxId].TargetIp = "0.0.0.0";
                    RxList[currentSelectRxId].TargetPort = 0;
                }
                else if (currentSelectMode == TxList.Count + 1)
                {
                    RxList[currentSelectRxId].TargetIp = txtTarget.Text;
                    RxList[currentSelectRxId].TargetPort = Convert.ToInt32(txtPort.Text);
                }
                else
                {
                    // This branch reads cmbSelect.SelectedIndex, not currentSelectMode, to pick
                    // the transmitter.
                    if (TxList.Count > 0)
                    {
                        RxList[currentSelectRxId].TargetIp = TxList[cmbSelect.SelectedIndex - 1].Ip;
                        RxList[currentSelectRxId].TargetPort = TxList[cmbSelect.SelectedIndex - 1].Port;
                    }
                }
            }

         }

        /// <summary>
        /// Sets the type after loading the panel; it does not change currentSelectTxId.
        /// </summary>
        private void TxListClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lstTxList.SelectedIndex < 0) return;
            UpdateTxInfo(TxList[lstTxList.SelectedIndex]);
            currentSelectType = 1;
        }

        private void RxListClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lstRxList.SelectedIndex < 0) return;
            UpdateRxInfo(RxList[lstRxList.SelectedIndex]);
            currentSelectType = 2;
        }

        /// <summary>
        /// The selected index becomes the new currentSelectTxId only after UpdateChangedData has
        /// saved the panel into the old one.
        /// </summary>
        private void TxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TxList.Count == 0 || lstTxList.SelectedIndex < 0) return;

            UpdateChangedData();

            currentSelectType = 1;
            currentSelectTxId = lstTxList.SelectedIndex;

            UpdateTxInfo(TxList[lstTxList.SelectedIndex]);
        }

    
        private void RxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RxList.Count == 0 || lstRxList.SelectedIndex < 0) return;

            UpdateChangedData();
            currentSelectType = 2;
            currentSelectRxId = lstRxList.SelectedIndex;
            UpdateRxInfo(RxList[lstRxList.SelectedIndex]);
        }

        /// <summary>
        /// currentSelectMode holds the last combo index chosen; its meaning depends on whether a
        /// transmitter or a receiver is selected.
        /// </summary>
        int currentSelectType;
        int currentSelectTxId;
        int currentSelectRxId;
        int currentSelectMode;

        /// <summary>
        /// Records the chosen combo index and shows or hides the target fields to match. For a
        /// transmitter only index 2 shows the target box. For a receiver the last index shows
        /// target IP and port.
        /// </summary>
        private void TxRxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbSelect.SelectedIndex < 0) return;

            if (currentSelectType == 1)
            {
                currentSelectMode = cmbSelect.SelectedIndex;

                if (cmbSelect.SelectedIndex == 2)
                {
                    lblTarget.Visibility = Visibility.Visible;
                    txtTarget.Visibility = Visibility.Visible;
                }
                else
                {
                    lblTarget.Visibility = Visibility.Hidden;
                    txtTarget.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                currentSelectMode = cmbSelect.SelectedIndex;

                if (cmbSelect.SelectedIndex == TxList.Count + 1)
                {
                    lblTarget.Visibility = Visibility.Visible;
                    txtTarget.Visibility = Visibility.Visible;

                    lblPort.Visibility = Visibility.Visible;
                    txtPort.Visibility = Visibility.Visible;

                    // Fills the manual fields from the stored receiver, so currentSelectRxId must
                    // be a valid index whenever the manual entry is chosen.
                    txtTarget.Text = RxList[currentSelectRxId].TargetIp;
                    txtPort.Text = Convert.ToString(RxList[currentSelectRxId].TargetPort);
                }
                else if (cmbSelect.SelectedIndex != 0)
                {
                    // Index 0 ("None") changes no visibility here, so the fields keep whatever
                    // state they had before.
                    lblTarget.Visibility = Visibility.Hidden;
                    txtTarget.Visibility = Visibility.Hidden;

                    lblPort.Visibility = Visibility.Hidden;
                    txtPort.Visibility = Visibility.Hidden;
                }
            }
        }


        /// <summary>
        /// true shows the fields common to both device kinds; the bitrate, port and target fields
        /// are set per kind by ChangeInfoMode and TxRxSelectionChanged. false hides all of them.
        /// </summary>
        private void ChangeInputBoxsState(bool state)
        {
            if (state)
            {
                cmbSelect.Visibility = Visibility.Visible;

                txtName.Visibility = Visibility.Visible ;
                lblName.Visibility = Visibility.Visible ;
                lblSelectName.Visibility = Visibility.Visible ;
                lblMacName.Visibility = Visibility.Visible ;
                txtMac.Visibility = Visibility.Visible;
                lblIp.Visibility = Visibility.Visible ;
                txtIp.Visibility = Visibility.Visible ;
                lblGateWay.Visibility = Visibility.Visible ;
                txtGateIp.Visibility = Visibility.Visible;
                lblFirmwaName.Visibility = Visibility.Visible;
                lblFirmware.Visibility = Visibility.Visible;

                lblGop.Visibility = Visibility.Hidden;
            }
            else
            {
                cmbSelect.Visibility = Visibility.Hidden;
                txtBitrate.Visibility = Visibility.Hidden;
                lblBitrate.Visibility = Visibility.Hidden;
                txtGop.Visibility = Visibility.Hidden;
                lblGop.Visibility = Visibility.Hidden;

                lblPort.Visibility = Visibility.Hidden;
                txtPort.Visibility = Visibility.Hidden;

                txtName.Visibility = Visibility.Hidden;
                lblName.Visibility = Visibility.Hidden;
                lblSelectName.Visibility = Visibility.Hidden;
                lblMacName.Visibility = Visibility.Hidden;
                txtMac.Visibility = Visibility.Hidden;
                lblIp.Visibility = Visibility.Hidden;
                txtIp.Visibility = Visibility.Hidden;
                lblGateWay.Visibility = Visibility.Hidden;
                txtGateIp.Visibility = Visibility.Hidden;
                lblStateName.Visibility = Visibility.Hidden;
                lblState.Visibility = Visibility.Hidden;
                lblFirmwaName.Visibility = Visibility.Hidden;
                lblFirmware.Visibility = Visibility.Hidden;
                   
                lblTarget.Visibility = Visibility.Hidden;
                txtTarget.Visibility = Visibility.Hidden;
            }
        }

        public void ResetInfo()
        {
        }



        /// <summary>
        /// Mode 1 prepares the panel for a transmitter and any other value for a receiver. It
        /// rebuilds the combo and writes default values, which callers then overwrite with the
        /// device's own values.
        /// </summary>
        public void ChangeInfoMode(int iMode)
        {
            ChangeInputBoxsState(true);

            if (iMode == 1)
            {
                lblSelectName.Content = "Type";


                // The order of these items fixes the Mode values 0, 1 and 2 used in the packets.
                cmbSelect.Items.Clear();
                cmbSelect.Items.Add("Single Auto RX IP");
                cmbSelect.Items.Add("Multi");
                cmbSelect.Items.Add("Single Manual RX IP");


                cmbSelect.SelectedIndex = 0;

                txtBitrate.Visibility = Visibility.Visible;
                lblBitrate.Visibility = Visibility.Visible;

                txtBitrate.Text = "10";
                txtGop.Text = "30";

                txtIp.Text = "192.168.0.15";
                txtGateIp.Text = "192.168.0.1";
                txtMac.Text = "";
                txtName.Text = "";

                txtPort.Text = "1000";
                txtTarget.Text = "";

                lblPort.Visibility = Visibility.Visible;
                txtPort.Visibility = Visibility.Visible;

                lblPort.Content = "Port :";

            }
            else
            {
                // The receiver combo is rebuilt from the current TxList, so an index maps to a
                // transmitter only while TxList is unchanged.
                lblSelectName.Content = "Pair Tx";

                cmbSelect.Items.Clear();
                cmbSelect.Items.Add("None");

                for(int i = 0; i < TxList.Count; i++)
                {
                    cmbSelect.Items.Add(TxList[i].Mac);
                }

                // This entry always ends up at index TxList.Count + 1, the index that the
                // manual-target checks compare against.
                cmbSelect.Items.Add("Manual TX IP");

                cmbSelect.SelectedIndex = 0;



                txtBitrate.Visibility = Visibility.Hidden;
                lblBitrate.Visibility = Visibility.Hidden;
                txtGop.Visibility = Visibility.Hidden;
                lblGop.Visibility = Visibility.Hidden;

                txtIp.Text = "192.168.0.18";
                txtGateIp.Text = "192.168.0.1";
                txtMac.Text = "";
                txtName.Text = "";

                txtPort.Text = "1000";
                txtTarget.Text = "";

                lblPort.Content = "Target Port :";

                lblPort.Visibility = Visibility.Hidden;
                txtPort.Visibility = Visibility.Hidden;

            }
        }

        /// <summary>
        /// Turns a device record from the receiver into a list entry: Type 1 becomes a Transmitter
        /// and any other value a Receiver.
        /// </summary>
        private void UpdateBlc300List(DeviceRecord blc300)
        {
            if (blc300.Type == 1)
            {
                // An entry whose IP is already listed produces a message box, but the new device
                // is still added.
                for (int i = 0; i < TxList.Count; i++)
                {
                    if (blc300.IP.Equals(TxList[i].Ip))
                    {
                        MessageBox.Show("Same IP exist. check IP");
                    }
                }

                Transmitter newTx = new Transmitter(blc300.Name, blc300.MAC, blc300.IP, blc300.Route, blc300.port, blc300.targetIp, blc300.targetPort,
                    blc300.State, blc300.Bitrate, blc300.Gop, blc300.Mode, blc300.Ext, blc300.Ver1, blc300.Ver2, blc300.Ver3, blc300.MicomVer);

                // The bound collection is changed through Dispatcher.Invoke so that it runs on the
                // window's thread even when the event is raised from the receive thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(delegate ()
                        {
                            TxList.Add(newTx);
                        }));
            }
            else
            {
                for (int i = 0; i < RxList.Count; i++)
                {
                    if (blc300.IP.Equals(RxList[i].Ip))
                    {
                        MessageBox.Show("Same IP exist. check IP");
                    }
                }

                Receiver newRx = new Receiver(blc300.Name, blc300.MAC, blc300.IP, blc300.Route, blc300.port, blc300.targetIp, blc300.targetPort,
                    blc300.State, blc300.Mode, blc300.Ext, blc300.Ver1, blc300.Ver2, blc300.Ver3, blc300.MicomVer);

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(delegate ()
                        {
                            RxList.Add(newRx);
                        }));
            }
        }

        /// <summary>
        /// TxList is bound to lstTxList, so callers must be on the window's thread.
        /// </summary>
        public void AddTx(Transmitter newTx)
        {
            TxList.Add(newTx);
            
        }



        /// <summary>
        /// Resets the receiver's list and the selection state together with the collections, so
        /// replies to the next search start from empty lists.
        /// </summary>
        private void ClearList()
        {
            ChangeInputBoxsState(false);

            receiver.ClearList();

            TxList.Clear();
            RxList.Clear();

            currentSelectType = 0;
            currentSelectTxId = -1;
            currentSelectRxId = -1;
        }
        /// <summary>
        /// Clears everything before broadcasting, so the lists hold only the devices that answer
        /// this search.
        /// </summary>
        private void btnSearchClick(object sender, RoutedEventArgs e)
        {
            ClearList();
            SendSearchMessage();
        }
        /// <summary>
        /// After Apply, resends stored settings to the devices linked to the selection. A Multi
        /// transmitter (mode 1) sends to every receiver; any other transmitter sends only to the
        /// receiver at its target IP. A receiver sends to the transmitter at its target IP.
        /// </summary>
        public void SendInfoAll() //Link
        {
            int i;

            if(currentSelectType == 1)
            {
                for(i =0; i< RxList.Count; i++)
                {
                    // The selected transmitter is looked up again for each receiver, through
                    // lstTxList.SelectedIndex.
                    if(TxList[lstTxList.SelectedIndex].Mode == 1) //multi
                    {
                        SendSetCmdByList(0, i);
                    }
                    else 
                    {
                        if (TxList[lstTxList.SelectedIndex].TargetIp.Equals(RxList[i].Ip))
                        {
                            SendSetCmdByList(0, i);
                        }                        
                    }
                }
            }
            else
            {
                // lstRxList.SelectedIndex must be valid here, because every loop pass indexes
                // RxList with it.
                for (i = 0; i < TxList.Count; i++)
                {
                    if (RxList[lstRxList.SelectedIndex].TargetIp.Equals(TxList[i].Ip))
                    {
                        SendSetCmdByList(1, i);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the edits, sends the selected device's packet, then updates its partners.
        /// SendInfoAll runs last because it reads the TargetIp values that UpdateChangedData and
        /// SendSetCmd have just written.
        /// </summary>
        private void btnApplyClick(object sender, RoutedEventArgs e)
        {
            if (currentSelectType > 0)
            {
                UpdateChangedData();

                if (currentSelectType == 1)
                {
                    // The device is picked by the list box's current SelectedIndex, which must be
                    // valid.
                    SendSetCmd(TxList[lstTxList.SelectedIndex]);
                }
                else
                {
                    SendSetCmd(RxList[lstRxList.SelectedIndex]);
                }

                SendInfoAll();
            }
        }

        /// <summary>
        /// Stops the receive thread before closing the window.
        /// </summary>
        private void btnExitClick(object sender, RoutedEventArgs e)
        {
            receiver.SetRcvProcessStop();

            thRcv.Abort();
            receiver.Stop();

            Close();
        }
        /// <summary>
        /// Runs the same shutdown when the window closes by other means.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            receiver.SetRcvProcessStop();

            thRcv.Abort();
            receiver.Stop();
        }

        /// <summary>
        /// Same save-then-load sequence as TxSelectionChanged, run when the list regains focus.
        /// </summary>
        private void TxListGotFocus(object sender, System.EventArgs e)
        {
            if (lstTxList.SelectedIndex < 0) return;

            UpdateChangedData();

            currentSelectType = 1;
            currentSelectTxId = lstTxList.SelectedIndex;

            if (lstTxList.SelectedIndex >= 0)
            {
                UpdateTxInfo(TxList[lstTxList.SelectedIndex]);
            }
        }

        private void RxListGotFocus(object sender, System.EventArgs e)
        {
            if (lstRxList.SelectedIndex < 0) return;

            UpdateChangedData();

            currentSelectType = 2;
            currentSelectRxId = lstRxList.SelectedIndex;

            if (lstRxList.SelectedIndex >= 0)
            {
                UpdateRxInfo(RxList[lstRxList.SelectedIndex]);
            }
        }

        /// <summary>
        /// Selects the first card in the combo and tells the sender to use it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cboNetworkCard.SelectedIndex = 0;
            this.sender.SetUseCard(0);
        }

        /// <summary>
        /// The combo index matches the card numbering used in the constructor.
        /// </summary>
        private void cboNetworkCard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.sender.SetUseCard(cboNetworkCard.SelectedIndex);
        }

        private void txtBitrate_LostFocus(object sender, System.EventArgs e)
        {
            // Text that is no number counts as 0, below the range.
            int.TryParse(txtBitrate.Text, out int val);

            // Out-of-range entries are clamped: "70" becomes "50", and "0" or non-numeric text
            // becomes "1". The message box is shown only when the value was clamped.
            if(val < 1 || val > 50)
            {
                if(val > 50)
                {
                    txtBitrate.Text = "50";
                }
                else if (val < 1)
                {
                    txtBitrate.Text = "1";
                }

                MessageBox.Show("Bitrate range 1~50 Mbps");
            }
        }
    }
}
