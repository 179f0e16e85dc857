// Stand-in for the DataBadger hardware, not the device itself: it answers only what
// DataBadgerCommunications sends, so the libraries can run on a machine without a device.
// Discovery on UDP 30331, requests on TCP 9772, or the same requests framed on a serial port.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DataBadgerDevice
{
    public class Program
    {
        private const byte STA = 2;
        private const byte ETX = 3;
        private const byte ACK = 6;
        private const byte NAK = 21;
        private const byte MBTC_READ = 5;
        private const byte MBTC_WRITE = 15;
        private const byte MBTC_DATA = 32;
        private const byte MBTC_TCPIP = 96;

        private static Dictionary<byte, byte[]> registers = new Dictionary<byte, byte[]>();
        private static int[] inputs = new int[4];          // each output is wired back to the input of the same channel
        private static UdpClient discovery;
        private static byte[] discoveryReply;

        public static void Main(string[] args)
        {
            string model = "DataBadger";
            string label = "Badger-1";
            string serialPath = null;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--model":
                        model = args[i + 1];
                        break;
                    case "--label":
                        label = args[i + 1];
                        break;
                    case "--serial":
                        serialPath = args[i + 1];
                        break;
                }
            }

            registers[97] = Encoding.ASCII.GetBytes(model);                                 // DeviceModel
            registers[100] = Encoding.ASCII.GetBytes(label);                                // DeviceLabel
            registers[99] = new byte[] { (byte)inputs.Length };                             // NumChannels
            registers[98] = new byte[] { 0x02, 0x42, 0xBA, 0xD6, 0xE0, 0x01 };              // MACAddress
            registers[105] = new byte[] { 1 };                                              // DHCP_EN
            registers[130] = Encoding.ASCII.GetBytes("Lab\r\nOffice\r\n");                  // USB_AP_SCAN
            registers[131] = Encoding.ASCII.GetBytes("Lab");                                // USB_SSID
            registers[132] = new byte[0];                                                   // USB_SSID_PASSWORD
            registers[133] = new byte[] { 3 };                                              // USB_SSID_AUTH_TYPE
            registers[135] = new byte[] { 60 };                                             // WIFI_SIG_STRENGTH
            registers[65] = new byte[] { 0, 0, 0x08, 0x66 };                                // DEVICE_TEMP_CAL, 2150
            registers[69] = new byte[] { 1 };                                               // DEVICE_CONFIG_TC
            registers[129] = new byte[] { 188, 39, 11, 177, 96, 222, 7, 57, 178, 217, 223, 52, 62, 24, 65, 254 };  // USB_SERIAL_ID, setup mode

            if (serialPath != null)
            {
                serveSerial(serialPath);
            }
            else
            {
                serveNetwork(model);
            }
        }

        /// <summary>
        /// Answers one unframed request: [group, op, register, payload...].
        /// </summary>
        private static byte[] answer(byte[] request)
        {
            if (request.Length < 3)
            {
                return new byte[] { NAK };
            }

            byte register = request[2];
            byte[] payload = new byte[request.Length - 3];
            Array.Copy(request, 3, payload, 0, payload.Length);

            if ((request[0] == MBTC_TCPIP) && registers.ContainsKey(register))
            {
                if (request[1] == MBTC_READ)
                {
                    return registers[register];
                }

                if ((request[1] == MBTC_WRITE) && (payload.Length > 0))
                {
                    if ((register == 100) || (register == 131) || (register == 132))    // DeviceLabel, USB_SSID, USB_SSID_PASSWORD
                    {
                        payload = payload[1..];                                         // drop the length byte before the text
                    }

                    registers[register] = payload;
                    return new byte[] { ACK };
                }
            }

            if (request[0] == MBTC_DATA)
            {
                if ((request[1] == MBTC_READ) && (register >= 1) && (register <= inputs.Length))      // 1-based input
                {
                    int value = inputs[register - 1];
                    return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
                }

                if ((request[1] == MBTC_WRITE) && (register < inputs.Length) && (payload.Length > 0))  // 0-based output
                {
                    inputs[register] = payload[0];
                    return new byte[] { ACK };
                }
            }

            return new byte[] { NAK };
        }

        private static void serveNetwork(string model)
        {
            discovery = new UdpClient(new IPEndPoint(IPAddress.Any, 30331));                // AnnouncePort
            discoveryReply = Encoding.ASCII.GetBytes(model);
            new Thread(answerDiscovery) { IsBackground = true }.Start();

            TcpListener listener = new TcpListener(IPAddress.Any, 9772);                    // dataServerPort
            listener.Start();
            Console.WriteLine("DataBadger stand-in ready on UDP 30331 and TCP 9772");

            byte[] buffer = new byte[256];

            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    try
                    {
                        int received;

                        // Each read is one request and gets one write back.
                        while ((received = client.Receive(buffer)) > 0)
                        {
                            client.Send(answer(buffer[0..received]));
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        private static void answerDiscovery()
        {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                byte[] datagram = discovery.Receive(ref sender);

                if (Encoding.ASCII.GetString(datagram) == "Discovery")
                {
                    discovery.Send(discoveryReply, discoveryReply.Length, sender);
                }
            }
        }

        /// <summary>
        /// Request: STA, length (payload + 2), payload, checksum (length + payload, mod 256), ETX.
        /// Reply: STA, length (data + 5), the three command bytes, data, checksum (length + data), ETX.
        /// </summary>
        private static void serveSerial(string path)
        {
            SerialPort port = new SerialPort(path, 19200, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("DataBadger stand-in ready on " + path);

            while (true)
            {
                if (port.ReadByte() != STA)
                {
                    continue;                                                               // skip anything up to the next STA
                }

                int length = port.ReadByte();

                if (length < 5)
                {
                    continue;
                }

                byte[] request = new byte[length - 2];
                byte sum = (byte)length;

                for (int i = 0; i < request.Length; i++)
                {
                    request[i] = (byte)port.ReadByte();
                    sum += request[i];
                }

                if ((port.ReadByte() != sum) || (port.ReadByte() != ETX))
                {
                    continue;
                }

                byte[] data = answer(request);
                byte[] reply = new byte[data.Length + 7];
                reply[0] = STA;
                reply[1] = (byte)(data.Length + 5);
                Array.Copy(request, 0, reply, 2, 3);
                Array.Copy(data, 0, reply, 5, data.Length);
                sum = reply[1];

                for (int i = 0; i < data.Length; i++)
                {
                    sum += data[i];
                }

                reply[data.Length + 5] = sum;
                reply[data.Length + 6] = ETX;
                port.Write(reply, 0, reply.Length);
            }
        }
    }
}
