/*
 * Finds and talks to measurement devices over two links: TCP sockets for network units, found by a
 * UDP broadcast, and serial ports for USB units, found by an ID query. seekDevices builds the
 * device list. The read and write methods then go through connectDevice, sendReceiveData and
 * disconnectDevice, which pick the TCP or serial path by commInterface (1 or 2). Serial exchanges
 * frame each request with STA, a length byte, an additive checksum and ETX, and try up to three
 * times; TCP exchanges send raw bytes asynchronously and wait on shared static events. The static
 * response buffer, its length counter and the three ManualResetEvents are shared by every
 * instance, so TCP exchanges must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Ports;
using System.Threading;
using System.Text;
using DataBadgerDevices;

namespace DataBadgerComms
{
    /// <summary>
    /// Each public operation takes the target device object, works on that object's socket or
    /// serial port, and returns it, so callers should keep the returned value.
    /// </summary>
    public class DataBadgerCommunications
    {
        /// <summary>
        /// Table of protocol byte codes used to build every request and to find the frame markers
        /// in replies.
        /// </summary>
        private deviceCommands command = new deviceCommands();

        /// <summary>
        /// Entry-type codes found in the device's ...EntryType lists; they pick how a setting is
        /// encoded on write and decoded on read. A type with no matching constant passes through
        /// the switches below without any action.
        /// </summary>
        private const int SETTING_STRING = 1;
        private const int SETTING_NUMBER = 2;
        private const int SETTING_ARRAY = 3;
        private const int SETTING_HEX = 4;
        private const int SETTING_BINARY = 5;
        private const int SETTING_FREQ = 6;
        private const int SETTING_BYTE = 8;
        private const int SETTING_LIST = 11;

        /// <summary>
        /// Timeouts in milliseconds. commsTimeout bounds each TCP connect, send and receive wait.
        /// commsSerialTimeout bounds each serial attempt from its write to a complete frame.
        /// discoveryTimeout is the least time seekDevices waits, counted from the start of serial
        /// probing, before it reads UDP replies.
        /// </summary>
        private int commsTimeout = 750;
        private int commsSerialTimeout = 1000;
        private int discoveryTimeout = 1500;
        /// <summary>
        /// Discovery clients bind to AnnouncePort and broadcast to it; TCP data connections go to
        /// dataServerPort.
        /// </summary>
        public readonly int AnnouncePort = 30331;
        public readonly int dataServerPort = 9772;
        public readonly int commInterface;          // 1 = TCPIP, 2 = Serial
        public readonly string commChannel;         // IPAddress or SerialPort
        public readonly IPEndPoint ipEndPoint;
        public readonly Socket sListener;
        public readonly SerialPort activePort;
        /// <summary>
        /// Every serial port is opened at this rate with 8 data bits, no parity and one stop bit.
        /// </summary>
        private int serialBaud = 19200;
        /// <summary>
        /// Expected reply to the serial ID query. A port counts as a device only if its reply
        /// payload matches this sequence byte for byte and is no longer than it.
        /// </summary>
        private byte[] USB_ID_SETUP = new byte[]  { 188, 39, 11, 177, 96, 222, 7, 57, 178, 217, 223, 52, 62, 24, 65, 254 };    // Setup mode response
        private byte[] USB_ID_DATA  = new byte[]  { 130, 127, 133, 149, 255, 174, 42, 7, 185, 51, 243, 154, 189, 12, 187, 45 }; // Data Badger mode response
        /// <summary>
        /// Reset to zero at the start of seekDevices.
        /// </summary>
        public int ActiveDeviceCount = 0;
        /// <summary>
        /// Inside seekDevices this field is hidden by the ref parameter of the same name, so
        /// discovery fills the caller's list.
        /// </summary>
        private List<DataBadgerSmartDevice> Devices = new List<DataBadgerSmartDevice>();
        public static readonly string libraryVersion = "1.2.0";

        /// <summary>
        /// Static receive buffer that ReceiveCallback fills and sendReceiveTCPData reads. It is
        /// shared by all instances, so only one TCP exchange can use it at a time. responseLength
        /// counts the bytes stored for the current receive and is reset before each one.
        /// </summary>
        private static byte[] response = new byte[StateObject.BufferSize];
        private static int responseLength = 0;                      // The length of the response in bytes. 
        private List<UdpClient> clientList = new List<UdpClient>();

        /// <summary>
        /// The async callbacks signal these so the calling thread can block with a timeout. Each is
        /// Reset before its operation starts, so an earlier signal cannot end the wait early.
        /// </summary>
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private static ManualResetEvent sendDone = new ManualResetEvent(false);

        public DataBadgerCommunications()
        {
        }

        #region Helper Functions

        /// <summary>
        /// Replaces source with a new array one element shorter that keeps the order and drops the
        /// element at index; for example {"A","B","C"} with index 1 becomes {"A","C"}. The ref is
        /// needed because the caller's variable must point at the new array.
        /// </summary>
        public void removeArrItem(ref string[] source, int index)
        {
            int i = 0;
            string[] dest = new string[source.Length - 1];
            for (int k = 0; k < source.Length; k++)
            {
                if (k == index) continue;

                dest[i] = source[k];
                i++;
            }

            source = dest;
        }

        /*
         * Quick connection check for SERIAL devices only. If the device responds with the correct data, then it's a match and isn't a stale serial
         *  port that's now being used for something else.
         */
        private bool checkSerialConnection(DataBadgerSmartDevice targetDevice)
        {
            // Opens the device's existing port if it is closed, sends the three-byte ID query and
            // compares the reply with USB_ID_SETUP. A reply that differs at any position, or is
            // longer than the table, fails; a shorter reply that matches its prefix passes. An
            // empty reply or a timeout (-1) leaves the result false. The port is closed on every
            // path and disposed on all but an exception, so the device needs a new SerialPort from
            // createConnection before it is used again.
            bool Result = false;
            int error = 0;

            int receiveSize = 0;
            byte[] receiveData = new byte[256];
            byte[] messageBytes = new byte[]    { command.MBTC_TCPIP,
                                                  command.MBTC_READ,
                                                  command.USB_SERIAL_ID };

            try
            {
                if (!targetDevice.activePort.IsOpen)
                {
                    targetDevice.activePort.Open();
                }

                receiveSize = sendReceiveSerialData(targetDevice.activePort, messageBytes, ref receiveData);

                if (receiveSize > 0)
                {
                    error = 0;

                    // The loop stops at the first mismatch; the count only needs to be non-zero.
                    for (int i = 0; i < receiveSize; i++)
                    {
                        if (i < USB_ID_SETUP.Length)
                        {
                            if (receiveData[i] != USB_ID_SETUP[i])
                            {
                                error++;
                                break;
                            }
                        }
                        else
                        {
                            error++;
                            break;
                        }
                    }

                    if (error == 0)
                    {
                        Result = true;
                    }
                }

                if (targetDevice.activePort.IsOpen)
                {
                    targetDevice.activePort.Close();
                    targetDevice.activePort.Dispose();
                }
            }
            catch (Exception)
            {
                targetDevice.activePort.Close();
                targetDevice.activePort.Dispose();
            }

            return Result;
        }

        #endregion

        /*
         * Seek for newly connected devices and test existing devices for connectivity.
         */
        public void seekDevices(ref string errors, ref List<DataBadgerSmartDevice> Devices)
        {
            // Rebuilds the caller's device list from scratch. It broadcasts a UDP discovery on
            // each usable IPv4 address, keeps serial devices that still answer, and probes the
            // other serial ports. It then waits out discoveryTimeout and collects UDP replies.
            // Each device found is connected so its identity can be queried, its setting tables
            // loaded and every setting read. Devices whose setting tables fail to load are named
            // in errors and left out; errors is only appended to.
            int error = 0;

            // UDP Discovery Protocol
            UdpClient udpClient = new UdpClient();
            // Payload of the discovery broadcast. Any datagram waiting on a bound client when the
            // replies are read counts as a reply, whatever its contents.
            byte[] SendBytes = Encoding.ASCII.GetBytes("Discovery");
            // Each Receive overwrites this with the sender's address.
            IPEndPoint ServerEp = new IPEndPoint(IPAddress.Any, 0);
            byte[] receivedData = new byte[1];
            byte[] receiveDataBytes = new byte[256];

            int receivedBytes = 0;
            int i = 0;
            List<string> setupPortNames = new List<string>();
            List<string> RemoteIPAddress = new List<string>();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            List<IPEndPoint> ipEndpointList = new List<IPEndPoint>();
            List<IPEndPoint> remoteEndpointList = new List<IPEndPoint>();

            // Stopwatch for the UDP discovery protocol
            Stopwatch sw = new Stopwatch();

            ActiveDeviceCount = 0;

            // Clients from an earlier call are closed and the list cleared, so this call starts
            // with no open discovery clients.
            for(i = 0; i < clientList.Count; i++)
            {
                clientList[i].Close();
                clientList[i].Dispose();
            }

            clientList.Clear();

            for (i = 0; i < nics.Count(); i++)
            {
                // Discovery on all IPV4 Routable interfaces:
                var Properties = nics[i].GetIPProperties();
                for (int j = 0; j < Properties.UnicastAddresses.Count; j++)
                {
                    var UnicastIPAddressInformation = Properties.UnicastAddresses[j];

                    // Only IPv4 addresses that are neither loopback nor 169.254.x.x get a
                    // discovery client.
                    if (UnicastIPAddressInformation.Address.AddressFamily !=
                        AddressFamily.InterNetwork)
                    {
                        continue;  // IPV6
                    }

                    if (IPAddress.IsLoopback(UnicastIPAddressInformation.Address))
                    {
                        continue;
                    }

                    if (IsLinkLocalIPv4(UnicastIPAddressInformation.Address.GetAddressBytes()))
                    {
                        continue; 
                    }

                    // A failure to bind or send on one address is swallowed, and discovery moves
                    // on to the next address.
                    try
                    {
                        // Search for new devices
                        // Create a client on the local address and use the broadcast to send out the discovery
                        // command from it. A direct send or broadcast from a client that isn't bound to any
                        // specific interface doesn't always work.
                        ipEndpointList.Add(new IPEndPoint(UnicastIPAddressInformation.Address, AnnouncePort));
                        // The client is bound to this local address and AnnouncePort, so replies
                        // sent back to that port on this interface queue up in it.
                        clientList.Add(new UdpClient(ipEndpointList[ipEndpointList.Count - 1]));
                        // The 1000 ms receive timeout limits a blocking Receive; replies are read
                        // later, only while Available reports data.
                        clientList[clientList.Count - 1].Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1000);
                        clientList[clientList.Count - 1].Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                        clientList[clientList.Count - 1].Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        clientList[clientList.Count - 1].Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                        var remoteEp = new IPEndPoint(IPAddress.Broadcast, AnnouncePort);
                        // The same datagram goes out three times because UDP does not guarantee
                        // delivery. The repeats can bring several replies from one device, and the
                        // address check below collapses them.
                        clientList[clientList.Count - 1].Send(SendBytes, SendBytes.Length, remoteEp);
                        clientList[clientList.Count - 1].Send(SendBytes, SendBytes.Length, remoteEp);
                        clientList[clientList.Count - 1].Send(SendBytes, SendBytes.Length, remoteEp);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // SERIAL ports Discovery
            sw.Reset();
            // The stopwatch starts before serial probing, so the serial work counts toward
            // discoveryTimeout and the later busy-wait only covers what remains.
            sw.Start();
            string[] sPortName = SerialPort.GetPortNames();
            List<DataBadgerSmartDevice> newDevices = new List<DataBadgerSmartDevice>();
            for (int k = 0; k < sPortName.Length; k++)
            {
                // For each port name, look for a known device on that port that still returns the
                // ID. Such a device is kept, and its port name is removed so it is not probed
                // again below.
                for (int j = 0; j < Devices.Count; j++)
                {
                    if (Devices[j].activePort == null)                              // No serial port structure, just make sure that anything in the serial list is still
                    {                                                               // active before discovering new devices on that port.
                        continue;
                    }
                    else if (sPortName[k].Equals(Devices[j].activePort.PortName))
                    {
                        bool result = checkSerialConnection(Devices[j]);

                        if (result)
                        {
                            newDevices.Add(Devices[j]);
                            removeArrItem(ref sPortName, k);
                            // Stepping k back after the removal makes the same index be checked
                            // again, since the next port name has shifted into it; the port is
                            // matched, so no other device is compared with it.
                            k--;
                            break;
                        }
                    }
                }
            }

            // Cleanup the devices that are getting re-discovered again and remove any stale serial port objects.
            for (int j = 0; j < Devices.Count; j++)
            {
                // Every previously known device is disconnected, including the ones kept in
                // newDevices; those get a fresh port from createConnection further down.
                Devices[j] = disconnectDevice(ref error, Devices[j]);
            }
            // From here the caller's list holds only devices added below.
            Devices.Clear();

            /* 
             * Send discovery code to all the serial ports
             */
            byte[] messageBytes = new byte[]    { command.MBTC_TCPIP,
                                                  command.MBTC_READ,
                                                  command.USB_SERIAL_ID };

            // Probes every serial port not matched above; ports that answer with the setup ID
            // become new serial devices. A port that throws, for example because it is busy on
            // open, is closed and skipped.
            for (int k = 0; k < sPortName.Length; k++)
            {
                int idMismatches = 0;
                var port = sPortName[k];
                // A fresh SerialPort is made for each probe and closed before the next port.
                SerialPort activePort = new SerialPort(port, serialBaud, Parity.None, 8, StopBits.One);

                try
                {
                    if (!activePort.IsOpen)
                    {
                        activePort.Open();
                    }

                    receivedBytes = sendReceiveSerialData(activePort, messageBytes, ref receiveDataBytes);

                    if (receivedBytes > 0)
                    {
                        idMismatches = 0;

                        // Same acceptance rule as checkSerialConnection: stop at the first
                        // differing byte, and reject any reply longer than USB_ID_SETUP.
                        for (i = 0; i < receivedBytes; i++)
                        {
                            if (i < USB_ID_SETUP.Length)
                            {
                                if (receiveDataBytes[i] != USB_ID_SETUP[i])
                                {
                                    idMismatches++;
                                    break;
                                }
                            }
                            else
                            {
                                idMismatches++;
                                break;
                            }
                        }

                        if (idMismatches == 0)
                        {
                            setupPortNames.Add(sPortName[k]);
                        }
                    }

                    if (activePort.IsOpen)
                    {
                        activePort.Close();
                        activePort.Dispose();
                    }

                }
                catch (Exception)
                {
                    activePort.Close();
                    activePort.Dispose();
                }
            }

            // Generate new objects for the serial devices
            for (i = 0; i < setupPortNames.Count; i++)
            {
                // Serial devices carry only the port name and interface 2 here; createConnection
                // builds their SerialPort later.
                newDevices.Add(new DataBadgerSmartDevice());
                newDevices[newDevices.Count - 1].commChannel = setupPortNames[i];
                newDevices[newDevices.Count - 1].commInterface = 2;
            }

            // Busy-waits without sleeping until 1500 ms have passed since serial probing began; if
            // probing already took longer, the loop does not run. Meanwhile UDP replies queue up
            // in the bound clients.
            while (sw.ElapsedMilliseconds < discoveryTimeout)
            {

            }

            // Look for replies on the UDP Discovery protocol
            for (i = 0; i < clientList.Count; i++)
            {
                // Each client is drained: every datagram waiting in its buffer is received, and
                // each sender address is recorded once. remoteEndpointList keeps the local
                // endpoint on which the first reply from that address arrived.
                try
                {
                    if (clientList[i].Client != null)
                    {
                        while (clientList[i].Available > 0)
                        {
                            // IgnoreErrors turns a failed receive into a null result instead of
                            // ending the drain.
                            receivedData = LanguageUtils.IgnoreErrors(() => clientList[i].Receive(ref ServerEp));

                            if (false == RemoteIPAddress.Contains(ServerEp.Address.ToString()))
                            {
                                RemoteIPAddress.Add(ServerEp.Address.ToString());
                                remoteEndpointList.Add(ipEndpointList[i]);
                            }
                        }

                        // Closing the client releases the bound address and port; clientList keeps
                        // the object until the next call clears it.
                        clientList[i].Close();
                    }

                    clientList[i].Dispose();
                }
                catch (Exception)
                {
                }
            }

            // Remove duplicate elements
            HashSet<string> uniqueAddresses = new HashSet<string>(RemoteIPAddress);
            RemoteIPAddress = uniqueAddresses.ToList();


            // Addresses of this host are skipped, so a discovery datagram looped back from the
            // local machine does not become a device.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            bool FoundLocal = false;
          

            for (i = 0; i < RemoteIPAddress.Count; i++)
            {

                FoundLocal = false;
                for (int j = 0; j < host.AddressList.Length; j++)
                {
                    if (RemoteIPAddress[i] == host.AddressList[j].ToString())
                    {
                        FoundLocal = true;
                    }
                }

                if (FoundLocal)
                {
                    continue;
                }

                // A network device starts with socketDisposed true, so its first exchange treats
                // it as needing a fresh connection.
                newDevices.Add(new DataBadgerSmartDevice());
                newDevices[newDevices.Count - 1].commChannel = RemoteIPAddress[i];
                newDevices[newDevices.Count - 1].commInterface = 1;
                newDevices[newDevices.Count - 1].socketDisposed = true;
            }

            // Iterate through the new devices and connect and get their properties, the settings though need to happen on another connect.
            for (i = 0; i < newDevices.Count; i++)
            {

                bool sError = false;
                newDevices[i] = createConnection(newDevices[i]);                         // this has to happen first to create the correct comms container.
                // A device that fails to connect is dropped from this discovery without a message
                // in errors.
                newDevices[i] = connectDevice(ref error, newDevices[i]);

                if (error != 0)
                {
                    continue;
                }

                // queryDevice fills the name, model and channel details before the connection is
                // closed.
                newDevices[i] = queryDevice(newDevices[i]);
                newDevices[i] = disconnectDevice(ref error, newDevices[i]);

                // deviceSettings is called on the disconnected device. Its sError result decides
                // whether the device is added or reported, by model name, as unsupported.
                newDevices[i] = newDevices[i].deviceSettings(newDevices[i], ref sError);

                if (sError == true)
                {
                    errors += "Device: " + newDevices[i].model + " is unsupported by this version of BadgerView" + Environment.NewLine;
                }
                else
                {
                    Devices.Add(newDevices[i]);
                }
            }

            // Read comm settings on all new devices:
            string debug = "";
            int errorCount = 0;

            

            // Second pass: each accepted device is connected again, and every entry of both
            // setting lists is read and stored back on the device.
            for (int j = 0; j < Devices.Count; j++)
            {
                Devices[j] = connectDevice(ref error, Devices[j]);

                for (int k = 0; k < Devices[j].dataSettingsNames.Count; k++)
                {
                    // Look in the Device Comms object for a readable entry
                    // Run the read command corresponding to the index
                    // assign the device knwoledge object using the reply.

                    try
                    {
                        // A thrown exception retries the same setting by stepping k back. After
                        // three retries the message and the device and setting indexes are added
                        // to errors, and the loop moves on. A missing reply returns without
                        // throwing, so it is not retried.
                        Devices[j] = readDataSetting(Devices[j], k, ref debug);
                        errorCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (errorCount < 3)
                        {
                            k--;
                            errorCount++;
                        }
                        else
                        {
                            errors += ex.Message;
                            errors += "Data:" + j.ToString() + "," + k.ToString();
                            errorCount = 0;
                        }
                    }

                    Thread.Sleep(10);                               // wait for everything to safely return.
                }

                errorCount = 0;
                // Unlike the loop above, a successful read does not reset errorCount here. Retries
                // used on earlier settings therefore count against later ones, until one setting
                // uses them up.
                for (int k = 0; k < Devices[j].deviceSettingsNames.Count; k++)
                {
                    // Look in the Device Comms object for a readable entry
                    // Run the read command corresponding to the index
                    // assign the device knwoledge object using the reply.

                    try
                    {
                        Devices[j] = readDeviceSetting(Devices[j], k, ref debug);
                    }
                    catch (Exception ex)
                    {
                        if (errorCount < 3)
                        {
                            k--;
                            errorCount++;
                        }
                        else
                        {
                            errors += ex.Message;
                            errors += "Device:" + j.ToString() + "," + k.ToString();
                            errorCount = 0;
                        }
                    }

                    Thread.Sleep(10);                               // wait for everything to safely return.
                }

                // The device ends up disconnected, with its socket marked disposed or its port
                // disposed, so later operations must connect again.
                Devices[j] = disconnectDevice(ref error, Devices[j]);
            }
        }

        /// <summary>
        /// Reads the label, model and channel count, in that order, over the open connection or one
        /// that sendReceiveData opens, and stores each on the device. Label and model are decoded
        /// with Encoding.Default, whose code page depends on the runtime. A -1 reply skips that
        /// field. A failed channel-count read returns the device without channel data; otherwise
        /// the first reply byte becomes numChannels and the whole reply is kept in channels.
        /// </summary>
        private DataBadgerSmartDevice queryDevice(DataBadgerSmartDevice targetDevice)
        {
            byte[] messageBytes = new byte[] { command.MBTC_TCPIP, command.MBTC_READ, command.DeviceLabel };

            int receiveSize = 0;
            byte[] receiveDataBytes = new byte[128];

            // The serial path replaces receiveDataBytes with a 2048-byte buffer and the TCP path
            // with one of exactly the reply length, so receiveSize, not the buffer length, bounds
            // the copy.
            receiveSize = sendReceiveData(targetDevice, messageBytes, ref receiveDataBytes);

            if (receiveSize >= 0)
            {
                byte[] labelBytes = new byte[receiveSize];

                for (int i = 0; i < receiveSize; i++)
                {
                    labelBytes[i] = receiveDataBytes[i];
                }

                targetDevice.deviceName = Encoding.Default.GetString(labelBytes);
            }

            messageBytes = new byte[] { command.MBTC_TCPIP, command.MBTC_READ, command.DeviceModel };

            receiveSize = sendReceiveData(targetDevice, messageBytes, ref receiveDataBytes);

            if (receiveSize >= 0)
            {
                byte[] modelBytes = new byte[receiveSize];

                for (int i = 0; i < receiveSize; i++)
                {
                    modelBytes[i] = receiveDataBytes[i];
                }

                targetDevice.model = Encoding.Default.GetString(modelBytes);
            }

            messageBytes = new byte[] { command.MBTC_TCPIP, command.MBTC_READ, command.NumChannels };

            receiveSize = sendReceiveData(targetDevice, messageBytes, ref receiveDataBytes);

            if (receiveSize < 0)
            {
                return targetDevice;            // No Reply means we can't get any more info.
            }

            byte[] channelBytes = new byte[receiveSize];

            targetDevice.numChannels = receiveDataBytes[0];

            for (int i = 0; i < receiveSize; i++)
            {
                channelBytes[i] = receiveDataBytes[i];
            }

            targetDevice.channels = channelBytes;

            return targetDevice;
        }

        /// <summary>
        /// Scales data by the channel's multiplier and converts it with Convert.ToInt32, which
        /// rounds a tie to even (2.5 becomes 2) and throws outside the int range, then sends a
        /// four-byte data write. It connects first and leaves the connection open. On connect
        /// failure error comes from connectDevice; a missing reply sets 2, while a reply of zero
        /// bytes still counts as sent.
        /// </summary>
        public void writeDeviceData(ref int error, DataBadgerSmartDevice targetDevice, int channel, double data)
        {
            int receiveSize = 0;
            byte[] receiveDataBytes = new byte[64];
            data *= targetDevice.channelMultFactor[channel];
            int iData = Convert.ToInt32(data);          // convert to int so it can be transmitted, from this point forwards, cannot be a decimal number.


            // The (byte) casts keep only the low eight bits, so channel and iData each travel as
            // one byte; for example iData 300 is sent as 44 and -1 as 255.
            byte[] messageBytes = new byte[] { command.MBTC_DATA, command.MBTC_WRITE, (byte)channel, (byte)iData };        // 0-3=> Modbus 1-4 (Modbus Devices Only)

            targetDevice = connectDevice(ref error, targetDevice);
            if (error != 0)
            {
                return;
            }
           
            receiveSize = sendReceiveData(targetDevice, messageBytes, ref receiveDataBytes);

            if (receiveSize < 0)
            {
                error = 2;		        // No Send Data Error
            }
        }

        /// <summary>
        /// Reads one channel value: checks the channel against numChannels, connects, sends a
        /// three-byte data read and converts the reply. It returns NaN with error -1 for a bad
        /// channel or a failed connect, and error 2 when nothing comes back. The connection is left
        /// open.
        /// </summary>
        public double readDeviceData(ref int error, DataBadgerSmartDevice targetDevice, int channel)
        {
            double readValue = Double.NaN;
            int receiveSize = 0;
            byte[] receiveDataBytes = new byte[64];

            // Channels are 0-based, so numChannels itself is out of range too.
            if (channel < 0 || channel >= targetDevice.numChannels)
            {
                error = -1;
                return readValue;
            }

            // The channel number sent is one more than the 0-based channel, so channel 0 is
            // requested as 1.
            byte[] messageBytes = new byte[] { command.MBTC_DATA, command.MBTC_READ, (byte)(channel+1) };                      //0-3=>Modbus 1-4 (Modbus Devices Only)

            targetDevice = connectDevice(ref error, targetDevice);
            if (error != 0)
            {
                return readValue;
            }

            receiveSize = sendReceiveData(targetDevice, messageBytes, ref receiveDataBytes);

            if (receiveSize <= 0)
            {
                error = 2;                           //Not connected
                return readValue;
            }
            else
            {
                byte[] dData = new byte[receiveSize];

                for (int i = 0; i < receiveSize; i++)
                {
                    dData[i] = receiveDataBytes[i];
                }


                // A one-byte reply is taken as an unsigned value. A four-byte reply is a
                // big-endian signed 32-bit int, so bytes 00 00 01 F4 give 500, and a first byte of
                // 0x80 or more gives a negative number. Any other length leaves NaN, which stays
                // NaN after the division. With multiplier 10, 500 reads as 50.0.
                if (receiveSize <= 0)
                    readValue = Double.NaN;
                else if (receiveSize == 1)
                    readValue = dData[0];
                else if (receiveSize == 4)
                    readValue = (dData[0] << 24) + (dData[1] << 16) + (dData[2] << 8) + dData[3];

                readValue = readValue / targetDevice.channelMultFactor[channel];
            }
            return readValue;
        }

        /// <summary>
        /// Builds the transport named by commInterface but does not open it. For 1 it parses
        /// commChannel as an IP address, throwing on bad text, and makes a new TCP socket for
        /// dataServerPort. For 2 it makes a SerialPort at serialBaud, 8N1. Any other value leaves
        /// the device unchanged. The previous socket or port object is replaced without being
        /// closed, so connectDevice closes it first.
        /// </summary>
        private DataBadgerSmartDevice createConnection(DataBadgerSmartDevice target)
        {
            switch (target.commInterface)
            {
                case 1:
                    IPAddress ip = IPAddress.Parse(target.commChannel);
                    target.ipEndPoint = new IPEndPoint(ip, dataServerPort);
                    target.sListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // ReceiveTimeout only governs synchronous receives; the BeginReceive used in
                    // this class relies on the commsTimeout wait instead.
                    target.sListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
                    break;

                case 2:
                    target.activePort = new SerialPort(target.commChannel, serialBaud, Parity.None, 8, StopBits.One);
                    break;
            }

            return target;
        }

        /// <summary>
        /// Opens the device's transport and reports 0 or -1 in error. For TCP a connected socket is
        /// kept; otherwise a new socket is built and connected asynchronously with up to
        /// commsTimeout to finish, and on failure the device is marked disposed so later exchanges
        /// rebuild it. For serial an open port returns at once without touching error, so the
        /// caller's previous value stands. A closed port is opened, and any exception from Open
        /// propagates.
        /// </summary>
        public DataBadgerSmartDevice connectDevice(ref int error, DataBadgerSmartDevice targetDevice)
        {
            switch (targetDevice.commInterface)
            {
                case 1:
                    // The socket is rebuilt before every fresh connect because a closed Socket
                    // cannot be reused for another connection; the old one is closed first.
                    if (false == targetDevice.sListener.Connected)
                    {
                        targetDevice.sListener.Close();
                        targetDevice = createConnection(targetDevice);

                        connectDone.Reset();

                        targetDevice.sListener.BeginConnect(targetDevice.ipEndPoint,
                            new AsyncCallback(ConnectCallback),
                            targetDevice.sListener);

                        // ConnectCallback sets connectDone only on success; after a failure or
                        // timeout the wait simply runs out, and the Connected check decides the
                        // result.
                        connectDone.WaitOne(commsTimeout);

                        if (connectDone.Set() == false)
                        {
                            error = -1;
                            targetDevice.sListener.Close();
                            targetDevice.socketDisposed = true;
                            return targetDevice;
                        }
                    }

                    if (targetDevice.sListener.Connected == false)
                    {
                        error = -1;
                        targetDevice.sListener.Close();
                        targetDevice.socketDisposed = true;
                        return targetDevice;
                    }

                    // Clearing socketDisposed tells sendReceiveData and Send that the socket can
                    // be used.
                    targetDevice.socketDisposed = false;
                    break;

                case 2:
                    if (isConnected(targetDevice))
                    {
                        return targetDevice;                // Already Connected
                    }

                    targetDevice.activePort.Open();

                    if (!isConnected(targetDevice))
                    {
                        error = -1;
                        return targetDevice;
                    }
                    break;
            }

            error = 0;
            return targetDevice;
        }

        /// <summary>
        /// Closes the transport without checking the result and always sets error to 0. A TCP
        /// socket is shut down in both directions only if it is connected, then closed and marked
        /// disposed. A serial port is closed and disposed, so it needs createConnection before it
        /// can be opened again.
        /// </summary>
        public DataBadgerSmartDevice disconnectDevice(ref int error, DataBadgerSmartDevice targetDevice)
        {
            switch (targetDevice.commInterface)
            {
                case 1:
                    if (targetDevice.sListener.Connected == true)
                    {
                        targetDevice.sListener.Shutdown(SocketShutdown.Both);
                    }

                    targetDevice.sListener.Close();
                    targetDevice.socketDisposed = true;
                    break;

                case 2:
                    targetDevice.activePort.Close();
                    targetDevice.activePort.Dispose();
                    break;
            }

            error = 0;
            return targetDevice;
        }

        /// <summary>
        /// connectDevice calls this only for serial devices, where an open port counts as
        /// connected.
        /// </summary>
        private bool isConnected(DataBadgerSmartDevice targetDevice)
        {
            bool connectionState = false;

            switch (targetDevice.commInterface)
            {
                case 1:
                    connectionState = targetDevice.sListener.Connected;
                    connectionState |= SocketIsDisposed(targetDevice);
                    break;

                case 2:
                    connectionState = targetDevice.activePort.IsOpen;
                    break;
            }

            return connectionState;
        }

        /// <summary>
        /// Single entry point for one request/reply exchange. It returns the payload length, or -1
        /// when no reply came, and replaces receivedDataBuffer rather than filling it in place. For
        /// TCP a socket marked disposed is rebuilt and connected first; a connect failure is not
        /// reported here, and the exchange ends with -1 once the waits run out. For serial the port
        /// is opened if closed before the framed exchange.
        /// </summary>
        public int sendReceiveData(DataBadgerSmartDevice targetDevice, byte[] message, ref byte[] receivedDataBuffer)
        {
            int receivedBytes = 0;
            int error = 0;

            switch (targetDevice.commInterface)
            {
                case 1:                     // IP socket Send/receive

                    if (SocketIsDisposed(targetDevice))
                    {
                        targetDevice = createConnection(targetDevice);
                        targetDevice = connectDevice(ref error, targetDevice);
                    }

                    receivedBytes = sendReceiveTCPData(ref targetDevice, message, ref receivedDataBuffer);
                    break;

                case 2:                     // Serial port send/receive
                    // A port closed after a missed reply is opened again before sending.
                    targetDevice = connectDevice(ref error, targetDevice);
                    receivedBytes = sendReceiveSerialData(targetDevice.activePort, message, ref receivedDataBuffer);
                    break;
            }

            return receivedBytes;
        }

        /// <summary>
        /// Sends message as one framed request and waits for one framed reply. It makes up to three
        /// attempts while the reply fails its checksum or does not echo the request's three header
        /// bytes. If any wait passes commsSerialTimeout, the port is closed and disposed and -1 is
        /// returned. After three failed attempts the payload length of the last reply is returned
        /// anyway.
        /// </summary>
        private int sendReceiveSerialData(SerialPort activePort, byte[] message, ref byte[] receivedDataBuffer)
        {
            int receivedBytes = 0;
            Stopwatch sw = new Stopwatch();                         // This needs to be a rapid timeout and fast sending as it's local and over USB. Once it hits
                                                                    // the timeout, there is something wrong with either data xfer or the connected port. Disconnect and
                                                                    // Mark the port as stale.
            byte[] byteData = new byte[message.Length + 5];        // the frame adds STA, length, CRC and ETX; one zero byte follows it
            byte[] dataReceived = new byte[0];
            receivedDataBuffer = new byte[2048];
            int dIterator = 0;

            bool STAfound = false;
            bool crcError = true;
            bool commandMismatch = true;

            int retryCounter = 0;

            byte[] sendCommand = new byte[3];
            byte[] receiveCommand = new byte[3];

            // The first three unframed bytes are kept to compare with the header the device
            // echoes. For example, an ID query sent as MBTC_TCPIP, MBTC_READ, USB_SERIAL_ID must
            // be answered with those same three bytes.
            sendCommand[0] = message[0];
            sendCommand[1] = message[1];
            sendCommand[2] = message[2];

            packUSBMessage(ref message);

            // The framed message is copied into a buffer one byte longer than the frame.
            Buffer.BlockCopy(message, 0, byteData, 0, message.Length);

            while (crcError | commandMismatch)
            {
                // retryCounter counts failed attempts; at three the loop stops, so at most three
                // frames are written.
                if (retryCounter >= 3)
                {
                    break;
                }

                // Discarding leftover bytes first keeps a late reply to an earlier attempt from
                // being read as this one.
                activePort.DiscardInBuffer();
                activePort.DiscardOutBuffer();

                Thread.Sleep(50);

                // Writes all of byteData, one byte more than the frame holds. That extra byte is
                // its zero-filled tail.
                activePort.Write(byteData, 0, byteData.Length);

                sw.Reset();
                sw.Start();

                // Busy-waits without sleeping. If nothing arrives within commsSerialTimeout the
                // port is closed and -1 (no reply) is returned; sendReceiveData opens the port
                // again before the next exchange.
                while (activePort.BytesToRead == 0)
                {
                    if (sw.ElapsedMilliseconds > commsSerialTimeout)
                    {
                        activePort.Close();
                        activePort.Dispose();
                        Thread.Sleep(50);
                        return -1;
                    }
                }

                // The frame parse state is reset for each attempt while the stopwatch keeps
                // running from the write, so gathering bytes shares the commsSerialTimeout budget
                // with the wait for the first byte.
                bool startComms = false;
                int messageLength = 0;
                int STALocation = 0;
                int ETXLocation = 0;
                STAfound = false;                               // each attempt gathers a new reply
                dataReceived = new byte[0];
                receivedDataBuffer = new byte[2048];


                // Bytes are gathered across reads until an ETX is seen exactly at STA + length + 1.
                while (STAfound == false)
                {
                    // New bytes are appended to dataReceived, and all of dataReceived is rescanned
                    // from the start on every pass.
                    if (activePort.BytesToRead > 0)
                    {
                        byte[] previous = dataReceived;

                        byte[] chunk = new byte[activePort.BytesToRead];

                        receivedBytes = activePort.Read(chunk, 0, activePort.BytesToRead);

                        dataReceived = new byte[previous.Length + chunk.Length];
                        previous.CopyTo(dataReceived, 0);
                        chunk.CopyTo(dataReceived, previous.Length);
                    }

                    dIterator = 0;
                    // Copies into receivedDataBuffer while tracking the first STA; the byte right
                    // after it is the length. For instance, with STA at index 0 and a length byte
                    // of 7, the frame is complete only when ETX sits at index 8. Bytes before the
                    // first STA are copied too and stay in place.
                    for (int j = 0; j < dataReceived.Length && dIterator < receivedDataBuffer.Length; j++)
                    {
                        receivedDataBuffer[dIterator] = dataReceived[j];
                        if ((receivedDataBuffer[dIterator] == command.STA) && (startComms == false))
                        {
                            startComms = true;
                            STALocation = dIterator;
                            dIterator++;
                        }
                        else
                        {
                            if (startComms == true)
                            {
                                if (dIterator > 0)
                                {
                                    if ((receivedDataBuffer[dIterator - 1] == command.STA) && (dIterator == (STALocation + 1)))
                                    {
                                        messageLength = receivedDataBuffer[dIterator];
                                        ETXLocation = STALocation + messageLength + 1;
                                    }
                                }
                            }

                            if (ETXLocation < receivedDataBuffer.Length)
                            {
                                if (receivedDataBuffer[ETXLocation] == command.ETX)
                                {
                                    STAfound = true;
                                    break;
                                }
                            }
                            dIterator++;
                        }
                    }                    

                   // Checked after every scan, so bytes that never form a complete frame still end
                   // the attempt once the timeout passes.
                   if (sw.ElapsedMilliseconds > commsSerialTimeout)
                   {
                        if (STAfound == false)
                        {
                            activePort.Close();
                            activePort.Dispose();
                            Thread.Sleep(50);
                            return -1;
                        }
                   }
                }

                // On return, receivedDataBuffer holds only the payload from offset 0, and
                // receivedBytes is its length.
                receivedBytes = unpackUSBMessage(ref receivedDataBuffer, ref receiveCommand, ref crcError);

                // A matching header clears commandMismatch, but the loop still repeats while
                // crcError is set. A mismatched header adds a 50 ms pause before the next attempt.
                if (sendCommand.SequenceEqual(receiveCommand))
                {
                    commandMismatch = false;
                }
                else
                {
                    Thread.Sleep(50);
                }

                if (crcError | commandMismatch)
                {
                    retryCounter++;
                }
            }

            return receivedBytes;

        }

        /// <summary>
        /// Wraps message as STA, length, message bytes, checksum, ETX. The length is message.Length
        /// + 2 (the message plus checksum and ETX), and the checksum is computeCRC over the length
        /// byte and the message. Example: {96, 5, 129} gives length 5, checksum 5+96+5+129 = 235,
        /// and the frame {2, 5, 96, 5, 129, 235, 3}. The length is cast to a byte, so it wraps for
        /// messages over 253 bytes.
        /// </summary>
        private void packUSBMessage(ref byte[] message)
        {
            byte[] frameStart = new byte[] { command.STA };
            byte[] frame = new byte[] { (byte)(message.Length + 2) };
            frame = frame.Concat(message).ToArray();
            byte[] frameEnd = new byte[] { computeCRC(frame), command.ETX };
            frame = frameStart.Concat(frame).ToArray();
            frame = frame.Concat(frameEnd).ToArray();

            message = frame;
        }

        /// <summary>
        /// Finds the first STA whose next byte, the length, points at an ETX, and reads the layout
        /// STA, length, three header bytes, payload, checksum, ETX. The payload goes into a new
        /// 2048-byte buffer. The checksum is compared with the byte sum of the payload plus the
        /// length byte; the header bytes are not part of it. The result is the payload length,
        /// which is the length byte minus 4. Example: a length of 7 with ETX at index 8 gives a
        /// two-byte payload at indexes 5 and 6.
        /// </summary>
        private int unpackUSBMessage(ref byte[] message, ref byte[] responseCommand, ref bool CRCError)
        {
            byte[] payload = new byte[2048];
            int messageLength = 0;
            byte receivedCRC = 0;
            byte computedCRC = 0;
            int STALocation = 0;
            int ETXLocation = 0;
            long iterator = 0;
            long dataOffset = 0;
            int payloadLength = 0;
            int dataIndex = 0;

            try
            {
                // A length byte that reaches past the end of message throws, and the catch reports
                // that as a checksum error.
                for (iterator = 1; iterator < message.Length; iterator++)
                {
                    messageLength = message[iterator];
                    if ((message[iterator - 1] == command.STA) && (message[iterator + messageLength] == command.ETX))
                    {
                        STALocation = (int)iterator - 1;
                        ETXLocation = (int)iterator + messageLength;
                        break;
                    }
                }

                receivedCRC = message[ETXLocation - 1];
                payloadLength = messageLength - 2;

                for (dataIndex = STALocation + 5; dataIndex < ETXLocation - 1; dataIndex++)      // Skip the Message Length, re-calculated later by payload
                {
                    dataOffset = dataIndex - (STALocation + 5);
                    if (dataOffset < payloadLength)
                    {
                        payload[dataOffset] = message[dataIndex];
                        computedCRC = (byte)(computedCRC + message[dataIndex]);
                    }

                }
                computedCRC = (byte)(computedCRC + messageLength);
                messageLength = (ETXLocation - 1) - (STALocation + 5);
                // The three echoed header bytes go back to sendReceiveSerialData for comparison
                // with the request.
                responseCommand[0] = message[STALocation + 2];
                responseCommand[1] = message[STALocation + 3];
                responseCommand[2] = message[STALocation + 4];

                if (receivedCRC != computedCRC)
                {
                    CRCError = true;
                }
                else
                {
                    CRCError = false;
                }
            }
            catch (Exception)
            {
                CRCError = true;
            }

            // The payload buffer replaces message even when the checksum fails or an exception was
            // caught.
            message = payload;

            return messageLength;
        }

        /// <summary>
        /// Plain 8-bit additive checksum: the byte sum wraps modulo 256, so 200 + 100 gives 44.
        /// </summary>
        private byte computeCRC(byte[] message)
        {
            byte result = 0;

            for (int i = 0; i < message.Length; i++)
            {
                result += message[i];
            }

            return result;
        }

        /// <summary>
        /// Sends message asynchronously, then starts one receive, waiting up to commsTimeout for
        /// each step. A send that never finishes costs only its wait, and the receive still runs.
        /// The reply is whatever the first non-empty read delivered, at most 256 bytes, copied out
        /// of the shared response buffer. An empty result closes the socket, marks it disposed and
        /// returns -1.
        /// </summary>
        private int sendReceiveTCPData(ref DataBadgerSmartDevice targetDevice, byte[] message, ref byte[] receivedData)
        {
            int receivedDataLength = 0;              // Set from the shared receive buffer

            sendDone.Reset();

            Send(targetDevice, message);
            
            sendDone.WaitOne(commsTimeout);

            // responseLength is reset before the receive starts because ReceiveCallback adds to
            // it.
            responseLength = 0;
            Receive(targetDevice.sListener);
            // If this wait runs out, responseLength is still 0 unless a read landed, and the
            // exchange counts as having no reply.
            receiveDone.WaitOne(commsTimeout);
            receivedDataLength = Math.Min(responseLength, response.Length);       // Assigned immediately ...

            if (receivedDataLength == 0)
            {
                if (!SocketIsDisposed(targetDevice))
                {
                    targetDevice.sListener.Close();
                    targetDevice.socketDisposed = true;     // so the next exchange reconnects
                }

                return -1;
            }
            receivedData = new byte[receivedDataLength];

            for (int i = 0; i < receivedDataLength; i++)
            {
                receivedData[i] = response[i];
            }

            // The shared buffer is cleared so the next exchange cannot see these bytes.
            Array.Clear(response, 0, response.Length);

            return receivedDataLength;
        }

        /// <summary>
        /// Reads the device's own flag, not the socket, so it reflects what connectDevice,
        /// disconnectDevice or sendReceiveTCPData last recorded.
        /// </summary>
        private static bool SocketIsDisposed(DataBadgerSmartDevice targetDevice)
        {
            return targetDevice.socketDisposed;
        }

        /// <summary>
        /// Starts one asynchronous receive into a new StateObject and returns at once. receiveDone
        /// is reset first so the caller's wait ends only on this receive's signal. If the receive
        /// cannot start, for example on a closed socket, the error goes to debug output and
        /// receiveDone stays unset, so the caller waits out its timeout.
        /// </summary>
        private static void Receive(Socket client)
        {
            try
            {
                receiveDone.Reset();

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;

                // Begin receiving the data from the remote device.
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                    new AsyncCallback(ReceiveCallback), state);

            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Runs when a read finishes. A read of one or more bytes is copied to the start of the
        /// shared response buffer, added to responseLength and signalled. A zero-byte read, which a
        /// socket returns once the peer has closed its side, starts another receive instead of
        /// signalling, unless state.Stop is set. Exceptions, such as from a socket closed before
        /// the read ended, are only logged.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;                             //State for this receive only
                Socket client = state.workSocket;                                           

                int result = client.EndReceive(ar);
                if (result > 0 | state.Stop == true)                                               
                {
                    // The count is capped at the buffer length, so a read cannot overrun the
                    // shared buffer.
                    int count = Math.Min(result, response.Length);
                    for (int i = 0; i < count; i++)
                    {
                       response[i] = state.buffer[i];                                       //Append this read to the incoming byte buffer
                    }

                    responseLength += count;
                    receiveDone.Set();                                                      //Signal that the operation was successful.
                }
                else
                {
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,
                        new AsyncCallback(ReceiveCallback), state);                         //Go back for more as the payload is of an undetermined size.
                }

            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Completes the asynchronous connect. connectDone is set only when EndConnect succeeds, so
        /// a refused or failed connection leaves connectDevice waiting for its full timeout.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);

                connectDone.Set();

            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous send of the raw bytes; TCP requests carry no framing. Nothing is
        /// sent when the device is marked disposed or its socket is not connected; sendDone then
        /// stays unset and the caller's wait runs out.
        /// </summary>
        private static void Send(DataBadgerSmartDevice targetDevice, byte[] byteData)
        {
            if (SocketIsDisposed(targetDevice) || (targetDevice.sListener.Connected == false))
            {
                return;
            }

            targetDevice.sListener.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), targetDevice.sListener);

        }

        /// <summary>
        /// Completes the send and signals sendDone; a failed EndSend is logged and leaves sendDone
        /// unset.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;

                client.EndSend(ar);

                sendDone.Set();

            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
        }

        #region ReadWriteSettings

        // Writes Data Bridge Labels, Number of data channels, Product ID, Etc.
        public DataBadgerSmartDevice writeDataSetting(DataBadgerSmartDevice targetDevice, int parameter, string setting,
            ref string errorString)
        {
            // Builds a write request from the parameter's stored command prefix plus a value
            // encoded by its entry type, then connects and sends it. The setting is read back so
            // dataSettingsValue shows what the device now holds, and the device is disconnected.
            // The stored prefix array is not changed, because Concat makes new arrays. Failures
            // are reported through errorString, and the read-back can replace a message set
            // earlier.
            byte[] sendMsg = new byte[0];                               // Send buffer
            byte[] receiveMsg = new byte[64];                           // Receive buffer
            int replyLength = 0;
            int error = 0;

            sendMsg = targetDevice.dataSettingsWrite[parameter];

            targetDevice = connectDevice(ref error, targetDevice);          // Connect
            if (error != 0)
            {
                errorString = "Connection error";
                return targetDevice;
            }

            switch (targetDevice.dataSettingsEntryType[parameter])
            {
                case SETTING_STRING:
                    byte[] sLength = new byte[1];
                    // The length prefix is the character count cast to a byte, so it wraps above
                    // 255; characters outside ASCII are encoded as '?'.
                    sLength[0] = (byte)setting.Length;                  //Number of bytes to transmit
                    sendMsg = sendMsg.Concat(sLength).ToArray();
                    sendMsg = sendMsg.Concat(Encoding.ASCII.GetBytes(setting)).ToArray();       //ASCII to byte encoding of widget text input
                    break;
                // NUMBER and HEX entries still send the bare prefix, with no value after it.
                case SETTING_NUMBER:
                    // No write on SETTING_NUMBER
                    break;
                case SETTING_ARRAY:
                    // Match the setting string to the available options for device label.
                    var options = targetDevice.dataSettingsOptions[parameter];
                    byte[] index = new byte[1];
                    // First need to know where this label exists on the device.
                    index[0] = (byte)Array.IndexOf(options, setting);
                    // errorString gets the index text on every path through here; on a miss
                    // "Setting not found" is appended, giving "255Setting not found".
                    errorString = index[0].ToString();
                    if (index[0] == 255)            // No match on availlable indices, out of bounds in the mbtc controller...                   
                    {
                        errorString += "Setting not found";
                        return targetDevice;
                    }
                    sendMsg = sendMsg.Concat(index).ToArray();
                    break;
                case SETTING_HEX:
                    // No write on SETTING_HEX
                    break;
                case SETTING_BINARY:
                    byte[] bytesOut = Encoding.ASCII.GetBytes(setting);
                    sendMsg = sendMsg.Concat(bytesOut).ToArray();
                    break;
                case SETTING_FREQ:

                    // double.TryParse uses the current culture's number format.
                    bool freqSuccess = double.TryParse(setting, out double parsedValue)           // a value beyond the int range once scaled is refused too
                        && Math.Abs(parsedValue * Convert.ToDouble(targetDevice.dataSettingsOptions[parameter][0])) <= int.MaxValue;

                    if (freqSuccess)
                    {
                        // The first option is the scale: setting "50.5" with first option "100"
                        // gives 5050, sent big-endian as 00 00 13 BA.
                        double mult = Convert.ToDouble(targetDevice.dataSettingsOptions[parameter][0]); // Use first option as mult factor
                        int writeValue = Convert.ToInt32(parsedValue * mult);
                        byte[] tempMessage = new byte[4];
                        tempMessage[0] = (byte)(writeValue >> 24);
                        tempMessage[1] = (byte)(writeValue >> 16);
                        tempMessage[2] = (byte)(writeValue >> 8);
                        tempMessage[3] = (byte)(writeValue);
                        sendMsg = sendMsg.Concat(tempMessage).ToArray();
                    }
                    else
                    {
                        errorString = "Setting in incorrect format.";
                        targetDevice = disconnectDevice(ref error, targetDevice);
                        return targetDevice;
                    }

                    break;
            }

            // The reply content is not checked; only -1 counts as failure.
            replyLength = sendReceiveData(targetDevice, sendMsg, ref receiveMsg);     // Send/Receive - local buffer 
            if (replyLength < 0)                                                                // No data means error.
            {
                error = 2;
                errorString = "Update unsuccessful. No reply from device";
            }

            // The read-back refreshes dataSettingsValue from the device and can replace
            // errorString.
            targetDevice = readDataSetting(targetDevice, parameter, ref errorString);
            targetDevice = disconnectDevice(ref error, targetDevice);

            if (error != 0)
            {
                errorString = "Error while disconnecting from device";
            }

            return targetDevice;
        }

        public DataBadgerSmartDevice readDataSetting(DataBadgerSmartDevice targetDevice, int parameter, ref string errorString)
        {
            // Sends the parameter's stored read command without connecting first. It relies on
            // sendReceiveData to reconnect a TCP socket marked disposed or to open a closed serial
            // port. The reply is decoded into dataSettingsValue by entry type. An empty command, a
            // missing reply or a single NAK byte leaves the value unchanged, and entry types with
            // no case here, such as LIST, are ignored.
            byte[] sendMsg = new byte[0];                               // Send buffer
            byte[] receiveMsg = new byte[64];                           // Receive buffer
            int replyLength = 0;
            uint properRead = 0;
            sendMsg = targetDevice.dataSettingsRead[parameter];

            if (sendMsg.Length == 0)                                      //No read command found for a non-readable parameter.
            {
                errorString = "No read command found for requested parameter";
            }

           
            if (sendMsg.Length == 0)                                      //No read command found for a non-readable parameter.
            {
                return targetDevice;
            }

            replyLength = sendReceiveData(targetDevice, sendMsg, ref receiveMsg);     // Send/Receive - local buffer 

            if (replyLength < 0)                                                                // No data means error.
            {
                errorString = "Read unsuccessful. No reply from device";
                return targetDevice;
            }

            if (replyLength <= 0)                                                               // No data means error, exit and dont read
            {
                errorString = "Read unsuccessful. No reply from device";
                return targetDevice;
            }
            else
            {

                //Check for NAK
                if(replyLength == 1)
                {
                    if(receiveMsg[0] == command.NAK)
                    {
                        properRead = 0;
                    }
                    else
                    {
                        properRead = 1;
                    }
                }
                else
                {
                    properRead = 1;
                }

                if(properRead != 0)
                {
                    switch (targetDevice.dataSettingsEntryType[parameter])
                    {
                        case SETTING_STRING:       // 1                                           //Assemble for storage in object
                            byte[] drTemp = new byte[replyLength];
                            for (int i = 0; i < replyLength; i++)
                            {
                                drTemp[i] = receiveMsg[i];
                            }
                            targetDevice.dataSettingsValue[parameter] = Encoding.Default.GetString(drTemp);
                            break;
                        case SETTING_NUMBER:    //2
                            if (replyLength >= 2)
                            {
                                // The first two bytes, big-endian; for example 01 2C gives 300,
                                // and later bytes are ignored. Unlike the other cases, this
                                // assigns an int rather than a string.
                                targetDevice.dataSettingsValue[parameter] = (receiveMsg[0] << 8) + receiveMsg[1];
                            }
                            break;
                        case SETTING_ARRAY:     //3
                            var options = targetDevice.dataSettingsOptions[parameter];
                            // The reply's first byte indexes the options; an index past the end
                            // leaves the value unchanged.
                            if (receiveMsg[0] < options.Length)
                            {
                                targetDevice.dataSettingsValue[parameter] = options[receiveMsg[0]];      // 0-based
                            }
                            break;
                        case SETTING_HEX:       //4
                            // No read on SETTING_HEX
                            break;
                        case SETTING_BINARY:      //5
                            byte[] drData = new byte[replyLength];

                            for (int i = 0; i < replyLength; i++)
                            {
                                drData[i] = receiveMsg[i];
                            }

                            // BitConverter.ToString gives dash-separated hex pairs, for example
                            // 0A-FF.
                            targetDevice.dataSettingsValue[parameter] = BitConverter.ToString(drData);
                            break;
                        case SETTING_FREQ:      //6
                            byte[] dData = new byte[replyLength];

                            for (int i = 0; i < replyLength; i++)
                            {
                                dData[i] = receiveMsg[i];
                            }

                            // Four bytes, big-endian, as a signed int divided by the first option:
                            // 5050 with "100" reads back as 50.5. Fewer than four bytes leave the
                            // value unchanged, and bytes after the fourth are ignored.
                            if (dData.Length >= 4)
                            {
                                var rdOptions = targetDevice.dataSettingsOptions[parameter];
                                double rdmult = Convert.ToDouble(rdOptions[0]);
                                double readValue = (((dData[0] << 24) + (dData[1] << 16) + (dData[2] << 8) + dData[3]) / rdmult);
                                targetDevice.dataSettingsValue[parameter] = readValue.ToString();
                            }
                            break;
                        case SETTING_BYTE:        //8
                            // Only the first byte is used, as decimal text.
                            targetDevice.dataSettingsValue[parameter] = (receiveMsg[0]).ToString();
                            break;
                    }
                }
               
                return targetDevice;
            }
        }

        public DataBadgerSmartDevice writeDeviceSetting(DataBadgerSmartDevice targetDevice, int parameter, string setting,
            ref string errorString)
        {
            // Same flow as writeDataSetting, but on the device-settings lists, with one more entry
            // type, LIST.
            byte[] sendMsg = new byte[0];                               // Send buffer
            byte[] receiveMsg = new byte[64];                           // Receive buffer
            int replyLength = 0;
            int error = 0;

            sendMsg = targetDevice.deviceSettingsWrite[parameter];

            targetDevice = connectDevice(ref error, targetDevice);          // Connect
            if (error != 0)
            {
                errorString = "Connection error";
                return targetDevice;
            }

            switch (targetDevice.deviceSettingsEntryType[parameter])
            {
                case SETTING_STRING:
                    byte[] sLength = new byte[1];
                    sLength[0] = (byte)setting.Length;                  //Number of bytes to transmit
                    sendMsg = sendMsg.Concat(sLength).ToArray();
                    sendMsg = sendMsg.Concat(Encoding.ASCII.GetBytes(setting)).ToArray();// ASCII to byte encoding of widget text input
                    break;
                case SETTING_NUMBER:
                    // No write on SETTING_NUMBER
                    break;
                case SETTING_ARRAY:
                    // Match the setting string to the available options for device label.
                    var options = targetDevice.deviceSettingsOptions[parameter];
                    byte[] index = new byte[1];
                    // First need to know where this label exists on the device.
                    index[0] = (byte)Array.IndexOf(options, setting);
                    errorString = index[0].ToString();
                    if (index[0] == 255)            // No match on availlable indices, out of bounds in the mbtc controller...                   
                    {
                        errorString += "Setting not found";
                        return targetDevice;
                    }                   
                    sendMsg = sendMsg.Concat(index).ToArray();
                    break;
                case SETTING_HEX:
                    // No write on SETTING_HEX
                    break;
                case SETTING_BINARY:
                    byte[] bytesOut = Encoding.ASCII.GetBytes(setting);         //BinaryOptions
                    sendMsg = sendMsg.Concat(bytesOut).ToArray();
                    break;
                case SETTING_FREQ:

                    bool freqSuccess = double.TryParse(setting, out double parsedValue)           // a value beyond the int range once scaled is refused too
                        && Math.Abs(parsedValue * Convert.ToDouble(targetDevice.deviceSettingsOptions[parameter][0])) <= int.MaxValue;

                    if (freqSuccess)
                    {
                        double mult = Convert.ToDouble(targetDevice.deviceSettingsOptions[parameter][0]); // Use first option as mult factor
                        int writeValue = Convert.ToInt32(parsedValue * mult);
                        byte[] tempMessage = new byte[4];
                        tempMessage[0] = (byte)(writeValue >> 24);
                        tempMessage[1] = (byte)(writeValue >> 16);
                        tempMessage[2] = (byte)(writeValue >> 8);
                        tempMessage[3] = (byte)(writeValue);
                        sendMsg = sendMsg.Concat(tempMessage).ToArray();
                    }
                    else
                    {
                        errorString = "Setting in incorrect format.";
                        targetDevice = disconnectDevice(ref error, targetDevice);
                        return targetDevice;
                    }

                    break;                
                case SETTING_LIST:
                    // receiveMsg has not been filled yet, so this stores "0". The bare prefix is
                    // then sent, and the read-back below can replace both options and value.
                    targetDevice.deviceSettingsValue[parameter] = (receiveMsg[0]).ToString();
                    break;
            }
         
            replyLength = sendReceiveData(targetDevice, sendMsg, ref receiveMsg);     // Send/Receive - local buffer 
            if (replyLength < 0)                                                                // No data means error.
            {
                error = 2;
                errorString = "Update unsuccessful. No reply from device";
            }

            targetDevice = readDeviceSetting(targetDevice, parameter, ref errorString);
            targetDevice = disconnectDevice(ref error, targetDevice);

            if (error != 0)
            {
                errorString = "Error while disconnecting from device";
            }

            return targetDevice;
        }

        public DataBadgerSmartDevice readDeviceSetting(DataBadgerSmartDevice targetDevice, int parameter, ref string errorString)
        {
            // Like readDataSetting but on the device-settings lists. It connects first, returning
            // with "Connection error" if that fails, and an empty read command still connects
            // before returning. It also decodes LIST replies, which replace the parameter's
            // options.
            byte[] sendMsg = new byte[0];                               // Send buffer
            byte[] receiveMsg = new byte[64];                           // Receive buffer
            int replyLength = 0;
            int error = 0;
            int properRead = 0;

            sendMsg = targetDevice.deviceSettingsRead[parameter];

            if (sendMsg.Length == 0)                                                            //No read command found??
            {
                errorString = "No read command found for requested parameter";
            }

            targetDevice = connectDevice(ref error, targetDevice);          // Connect
            if (error != 0)
            {
                errorString = "Connection error";
                return targetDevice;
            }

            if (sendMsg.Length != 0)                                        //No read command found for a non-readable parameter.
            {
                replyLength = sendReceiveData(targetDevice, sendMsg, ref receiveMsg);         
            }
            else
            {
               return targetDevice;
            }
            
            if (replyLength < 0)                                                                // No data means error.
            {
                error = 2;
                errorString = "Read unsuccessful. No reply from device";
                return targetDevice;
            }

            if (replyLength <= 0)                                                               // No data means error, exit and dont read
            {
                error = 2;
                errorString = "Read unsuccessful. No reply from device";
                return targetDevice;
            }
            else
            {

                //Check for NAK
                if (replyLength == 1)
                {
                    if (receiveMsg[0] == command.NAK)
                    {
                        properRead = 0;
                    }
                    else
                    {
                        properRead = 1;
                    }
                }
                else
                {
                    properRead = 1;
                }

                if (properRead != 0)
                {


                    switch (targetDevice.deviceSettingsEntryType[parameter])
                    {
                        case SETTING_STRING:
                            byte[] drTemp = new byte[replyLength];
                            for (int i = 0; i < replyLength; i++)
                            {
                                drTemp[i] = receiveMsg[i];
                            }
                            targetDevice.deviceSettingsValue[parameter] = Encoding.Default.GetString(drTemp);
                            break;
                        case SETTING_NUMBER:
                            // No read on SETTING_NUMBER
                            break;
                        case SETTING_ARRAY:
                            var options = targetDevice.deviceSettingsOptions[parameter];
                            if (receiveMsg[0] < options.Length)
                            {
                                targetDevice.deviceSettingsValue[parameter] = options[receiveMsg[0]];      // 0-based
                            }
                            break;
                        case SETTING_HEX:
                            // No read on SETTING_HEX
                            break;
                        case SETTING_BINARY:
                            byte[] drData = new byte[replyLength];

                            for (int i = 0; i < replyLength; i++)
                            {
                                drData[i] = receiveMsg[i];
                            }

                            targetDevice.deviceSettingsValue[parameter] = BitConverter.ToString(drData);
                            break;
                        case SETTING_FREQ:
                            byte[] dData = new byte[replyLength];

                            for (int i = 0; i < replyLength; i++)
                            {
                                dData[i] = receiveMsg[i];
                            }

                            if (dData.Length >= 4)
                            {
                                var rdOptions = targetDevice.deviceSettingsOptions[parameter];
                                double rdmult = Convert.ToDouble(rdOptions[0]);
                                double readValue = (((dData[0] << 24) + (dData[1] << 16) + (dData[2] << 8) + dData[3]) / rdmult);
                                targetDevice.deviceSettingsValue[parameter] = readValue.ToString();
                            }
                            break;
                        case SETTING_BYTE:
                            targetDevice.deviceSettingsValue[parameter] = (receiveMsg[0]).ToString();
                            break;
                        case SETTING_LIST:
                            // Splits the reply into entries ended by CR or LF. Each terminator
                            // also skips the byte after it, which matches CR LF pairs, and zero
                            // bytes are dropped. For example "A\r\nB\r\n" gives A and B, and the
                            // first entry becomes the current value. Text after the last
                            // terminator is not kept, and the whole receive buffer is scanned, not
                            // only replyLength bytes.
                            string holder = "";
                            List<String> received = new List<string>();
                            for (int i = 0; i < receiveMsg.Length; i++)
                            {
                                if (receiveMsg[i] == 10 || receiveMsg[i] == 13)
                                {
                                    
                                    received.Add(holder);
                                    holder = "";
                                    i++;
                                }
                                else if (receiveMsg[i] != 00)
                                {
                                    holder += ((char)receiveMsg[i]).ToString();
                                }
                                
                            }

                            // The options are replaced even when the list comes back empty; the
                            // value then stays as it was.
                            targetDevice.deviceSettingsOptions[parameter] = received.ToArray();
                            if (received.Count > 0)
                            {
                                targetDevice.deviceSettingsValue[parameter] = targetDevice.deviceSettingsOptions[parameter][0];
                            }

                            break;
                    }
                }

                return targetDevice;

            }
        }

        #endregion

        /// <summary>
        /// Matches only the 169.254.x.x link-local range; seekDevices skips those addresses when
        /// choosing where to broadcast, so every other IPv4 address is still used.
        /// </summary>
        private static bool IsLinkLocalIPv4(byte[] ipv4Bytes) =>
            ipv4Bytes[0] == 169 && ipv4Bytes[1] == 254;

        /// <summary>
        /// Byte codes for frame markers (STA, ETX), reply markers (ACK, NAK), and the group,
        /// operation and item bytes that start each request. The ID query, for instance, is the
        /// group byte, the operation byte and the item byte, in that order.
        /// </summary>
        private class deviceCommands
        {
            public byte STA = 2;
            public byte ETX = 3;
            public byte ACK = 6;
            public byte NAK = 21;
            public byte MBTC_READ = 5;
            public byte MBTC_WRITE = 15;
            public byte MBTC_DATA = 32;
            public byte MBTC_SETTINGS = 64;
            public byte MBTC_TCPIP = 96;
            public byte USB_SETTINGS = 128;
            public byte MBTC_BOOTLOADER = 255;
            public byte DeviceModel = 97;
            public byte MACAddress = 98;
            public byte NumChannels = 99;
            public byte DeviceLabel = 100;
            public byte DeviceDataType = 101;
            public byte DeviceResetCause = 102;
            public byte FACTORY_RESET = 103;
            public byte FAULT_REG = 104;
            public byte DHCP_EN = 105;
            public byte MBTC_IPADDRESS = 106;
            public byte SYSTEM_REBOOT = 107;
            public byte USB_SERIAL_ID = 129;
            public byte USB_AP_SCAN = 130;
            public byte USB_SSID = 131;
            public byte USB_SSID_PASSWORD = 132;
            public byte USB_SSID_AUTH_TYPE = 133;
            public byte WIFI_STATE = 134;
            public byte WIFI_SIG_STRENGTH = 135;
            public byte DEVICE_TEMP_CAL = 65;
            public byte MBTC_DEVICE_CONFIG = 66;
            public byte DEVICE_CONFIG_AVG = 67;
            public byte DEVICE_CONFIG_FILT = 68;
            public byte DEVICE_CONFIG_TC = 69;
            public byte DEVICE_APPLY_CAL = 70;
            public byte DEVICE_CLEAR_CAL = 71;
            public byte SET_BOOTLOADER = 240;
            public byte WRITE_FLASH = 241;
            public byte FIRMWARE_VERSION = 242;
            public byte DataOffset = 49;
        }

        // State object for receiving data from remote device.
        public class StateObject
        {
            // Client socket.
            public Socket workSocket = null;
            // Size of receive buffer.
            public const int BufferSize = 256;
            // Receive buffer.
            public byte[] buffer = new byte[BufferSize];
            // Received data string.
            public StringBuilder sb = new StringBuilder();
            public int recData = 0;
            /// <summary>
            /// When set, ReceiveCallback treats a zero-byte read as complete instead of starting
            /// another receive.
            /// </summary>
            public bool Stop = false;
        }

        /// <summary>
        /// Wraps a call so that any exception it throws is swallowed.
        /// </summary>
        private static class LanguageUtils
        {
            /// <summary>
            /// Returns false for a null delegate or a thrown exception, and true otherwise.
            /// </summary>
            public static bool IgnoreErrors(Action operation)
            {
                if (operation == null) return false;

                try
                {
                    operation();
                }
                catch
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns the call's result, or defaultValue for a null delegate or any exception;
            /// seekDevices uses it so one failed UDP receive does not stop the drain of that
            /// client.
            /// </summary>
            public static T IgnoreErrors<T>(Func<T> operation, T defaultValue = default)
            {
                if (operation == null) return defaultValue;

                try
                {
                    return operation();
                }
                catch
                {
                    return defaultValue;
                }
            }
        }
    }
}
