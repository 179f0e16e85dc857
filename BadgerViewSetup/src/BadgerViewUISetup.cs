/*
 * Builds byte commands that read and write a networked device's settings, and turns the replies
 * into text. Each public method opens a connection through the shared comms instance, sends its
 * commands and then disconnects; the closing step is optional in the two write methods. The read
 * methods go through every row of a device's settings table or data-settings table, send the row's
 * stored read command, and decode the reply according to the row's entry type. The write methods
 * append the user's text, encoded by entry type, to the row's stored write command. All row data
 * sits in parallel collections on DataBadgerSmartDevice that share one row index. For numeric
 * rows, the first option string is the scale factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DataBadgerDevices;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DataBadgerComms;

namespace BadgerViewSetup
{
    /// <summary>
    /// Holds one logged channel: which device and channel it is, its scale factor, and its alert
    /// settings. In this file only logDataChannel writes to it.
    /// </summary>
    public class SmartDeviceLoggedChannel
    {
        public int device;
        public int channel;
        public double channelFactor;
        public string channelName;
        public bool isAlertLow;
        public bool isAlertHigh;
        public double LowAlertLimit;
        public double HighAlertLimit;
        public int alertFrequency;
        public DateTime lastAlert;

        /// <summary>
        /// Sets only the device, channel and factor. Name, alert flags, limits, frequency and
        /// lastAlert keep their current values, which on a new instance are false, 0, null and
        /// DateTime.MinValue.
        /// </summary>
        public void logDataChannel(int deviceToLog, int channelToLog, double dataFactor)
        {
            device = deviceToLog;
            channel = channelToLog;  
            channelFactor = dataFactor;
        }
    }

    public class BadgerViewUISetup
    {
        /// <summary>
        /// Byte codes used to build command frames. They are instance fields rather than constants,
        /// so the class reads them through the single command instance. A read frame has the shape
        /// {group, MBTC_READ, register}, as the default buffers below show.
        /// </summary>
        private class deviceCommands
        {
            public byte STA = 0x02;   //start character
            public byte ETX = 0x03;   //end character


            public byte ACK = 0x06;             //ack recieve character
            public byte MBTC_READ = 0x05;   //read from register                
            public byte MBTC_WRITE = 0x0F;   //write to register

            public byte MBTC_DATA = 0x20;        //Device data                   
            public byte MBTC_SETTINGS = 0x40;   //device settings (200-275)
            public byte MBTC_TCPIP = 0x60;      //TCP/IP (400-475)
            public byte USB_SETTINGS = 0x80;    //Device settings for OnBoard (600-675) 
            public byte MBTC_BOOTLOADER = 0xff;  //bootloader mode
            //Device settings from 200>275
            public byte DeviceModel = 0x61;             //200
            public byte MACAddress = 0x62;              //201
            public byte NumChannels = 0x63;             //202
            public byte DeviceLabel = 0x64;             //203
            public byte DeviceDataType = 0x65;          //204
            public byte DeviceResetCause = 0x66;        //205
            public byte FACTORY_RESET = 0x67;           //206
            public byte FAULT_REG = 0x68;               //207
            //Device TCP/IP Settings from 400>475
            public byte DHCP_EN = 0x69;               //400
            public byte MBTC_IPADDRESS = 0x6A;        //401

            public byte SYSTEM_REBOOT = 0x6B;               //700

            //Device USB Settings from 600>675
            public byte USB_SERIAL_ID = 0x81;             //600
            public byte USB_AP_SCAN = 0x82;               //601   this can be read/do not send
            public byte USB_SSID = 0x83;                  //602
            public byte USB_SSID_PASSWORD = 0x84;         //603
            public byte USB_SSID_AUTH_TYPE = 0x85;        //604   this is a list
            public byte WIFI_STATE = 0x86;                //605
            public byte WIFI_SIG_STRENGTH = 0x87;         //606   this can be read/do not send

            //DEVICE DATA
            public byte DEVICE_TEMP_CAL = 0x41;    //64

            //Commands
            public byte MBTC_DEVICE_CONFIG = 0x42;
            public byte DEVICE_CONFIG_AVG = 0x43;
            public byte DEVICE_CONFIG_FILT = 0x44;
            public byte DEVICE_CONFIG_TC = 0x45;
            public byte DEVICE_APPLY_CAL = 0x46;
            public byte DEVICE_CLEAR_CAL = 0x47;

            public byte SET_BOOTLOADER = 0xF0;
            public byte WRITE_FLASH = 0xF1;
            public byte FIRMWARE_VERSION = 0xF2;

            public byte DataOffset = 1 + 48;        //status + data
        };

        deviceCommands command = new deviceCommands();
        /// <summary>
        /// One communications object is shared by all four methods. Each method connects and
        /// disconnects through it.
        /// </summary>
        DataBadgerCommunications comms = new DataBadgerCommunications();

        /// <summary>
        /// Reads every readable device setting over one connection and stores the decoded text in
        /// deviceSettingsValue. Error codes: nonzero from connect, 2 for no reply, 3 on an
        /// exception.
        /// </summary>
        public DataBadgerSmartDevice updateDeviceSettingInfo(DataBadgerSmartDevice targetDevice, ref int error)
        {
            try
            {
                // This default is overwritten by the row's read command before every send, so it
                // is never sent as is.
                byte[] commandBuff = new byte[] { command.MBTC_TCPIP, command.MBTC_READ, command.DeviceLabel };
                int recBytes;
                // The buffer is reused for every row. Copying cases take only the first recBytes
                // bytes, but cases 0x03, 0x08, 0x09 and 0x62 read fixed positions whatever the
                // reply length.
                byte[] replyBuffer = new byte[2048];

                //connect to device
                targetDevice = comms.connectDevice(ref error, targetDevice);

                // A failed connect returns at once without calling disconnect, and error keeps the
                // code set by connectDevice.
                if (error != 0)
                {
                    return targetDevice;
                }

                // Rows are indexed into the parallel read, entry-type, options and value
                // collections. Any of these shorter than deviceSettingsNames throws when indexed,
                // which ends in error 3.
                for (int x = 0; x < targetDevice.deviceSettingsNames.Count; x++)
                {
                    byte[] data;

                    // An empty read command marks a row that cannot be read. Its value is left
                    // unchanged and nothing is sent for it.
                    if (targetDevice.deviceSettingsRead[x].Length == 0)
                    {
                        continue;
                    }
                    else
                    {
                        commandBuff = targetDevice.deviceSettingsRead[x];   
                    }

                    recBytes = comms.sendReceiveData(targetDevice, commandBuff, ref replyBuffer);

                    // No reply ends the read with error 2, after disconnecting as the data path does.
                    if (recBytes < 0)
                    {
                        targetDevice = comms.disconnectDevice(ref error, targetDevice);
                        error = 2;
                        return targetDevice;
                    }

                    // Types 0x02 and 0x04, and any type not listed, leave the row's value
                    // unchanged even though a reply was received.
                    switch (targetDevice.deviceSettingsEntryType[x])
                    {
                        case 0x01:      //string
                            data = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                data[i] = replyBuffer[i];
                            }
                            // The decoded text depends on the runtime's default encoding. NUL
                            // bytes in the reply stay in the string.
                            targetDevice.deviceSettingsValue[x] = Encoding.Default.GetString(data);
                            break;
                        case 0x02:      //string w/ file output
                            break;
                        case 0x03:      //list string
                            string[] options = targetDevice.deviceSettingsOptions[x];
                            // The reply's first byte is an index into the option list. With
                            // options {"A","B","C"} and reply 02 the value becomes "C". An index
                            // past the end throws, which leads to error 3.
                            targetDevice.deviceSettingsValue[x] = options[replyBuffer[0]];
                            break;
                        case 0x04:      //list string w/ file output
                            break;
                        case 0x05:      //set hex bytes 
                            data = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                data[i] = replyBuffer[i];
                            }
                            // BitConverter joins the bytes as hyphen-separated hex pairs, so a
                            // reply of 0A 1B shows as "0A-1B".
                            targetDevice.deviceSettingsValue[x] = BitConverter.ToString(data);
                            break;
                        case 0x06:  //number output / single byte
                            data = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                data[i] = replyBuffer[i];
                            }
                            // The four bytes are read big-endian and divided by the first option
                            // string as the scale factor. The reply must hold at least four bytes
                            // or the indexing throws and the outer catch sets error to 3.
                            double convertedOutput = ((data[0] << 24) + (data[1] << 16) + (data[2] << 8) + (data[3])) / Convert.ToDouble(targetDevice.deviceSettingsOptions[x][0]);
                            // Example: with factor "100" and reply 00 00 04 D2, 1234 / 100 gives
                            // "12.34". The sum is a signed int, so a first byte of 0x80 or more
                            // makes it negative; FF FF FF FF gives -1 before scaling. A factor of
                            // "0" gives Infinity or NaN rather than an exception.
                            targetDevice.deviceSettingsValue[x] = convertedOutput.ToString();
                            break;
                        case 0x07:  //hex output / fixed
                            byte[] address = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                address[i] = replyBuffer[i];
                            }
                            targetDevice.deviceSettingsValue[x] = BitConverter.ToString(address);
                            break;
                        case 0x08:  //single value                                                                      
                            // Only the first byte is used, shown in decimal, so 0x2A becomes "42".
                            targetDevice.deviceSettingsValue[x] = replyBuffer[0].ToString();
                            break;
                        case 0x09:  //two byte output
                            // Two bytes are read big-endian into a signed 16-bit value: 01 2C
                            // gives 300 and FF FE gives -2.
                            Int16 doubleByte = (Int16)((replyBuffer[0] << 8) + replyBuffer[1]);
                            targetDevice.deviceSettingsValue[x] = doubleByte.ToString();
                            break;
                        case 0x0A:  //string for file 
                            data = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                data[i] = replyBuffer[i];
                            }
                            targetDevice.deviceSettingsValue[x] = Encoding.Default.GetString(data);
                            break;
                        // The reply is a list of names separated by CR or LF. The parsed names
                        // replace the row's whole option list.
                        case 0x0B:  //list byte format    
                            string item = "";
                            var values = new List<String>();
                            for (int i = 0; i < recBytes; i++)
                            {
                                if ((replyBuffer[i] == 0x0A) || (replyBuffer[i] == 0x0D))
                                {
                                    values.Add(item);
                                    item = "";
                                    // Skipping the byte after each separator makes a CR LF pair
                                    // end just one item. Bytes after the last separator are not
                                    // added as an item.
                                    i++;
                                }
                                else
                                {
                                    // NUL bytes are dropped. Every other byte becomes the char
                                    // with the same code.
                                    if (replyBuffer[i] != 0x00)
                                    {
                                        item += ((char)replyBuffer[i]).ToString();
                                    }
                                }
                            }

                            if (values.Count == 0)
                            {
                                // Adding "None" keeps the list non-empty, so the [0] lookup below
                                // always has an element.
                                values.Add("None");
                            }

                            targetDevice.deviceSettingsOptions[x] = values.ToArray();
                            targetDevice.deviceSettingsValue[x] = targetDevice.deviceSettingsOptions[x][0];     //set default to the first item of the list   
                            break;
                        case 0x62:      //input mac address use 62 to encode            
                            Int16 twoByteValue = (Int16)((replyBuffer[0] << 8) + replyBuffer[1]);
                            // Example: bytes 00 7B give 123, and inserting dots at positions 1 and
                            // 3 gives "1.2.3". A single-digit value leaves a string too short for
                            // the second insert, which throws and ends in error 3.
                            targetDevice.deviceSettingsValue[x] = twoByteValue.ToString().Insert(1, ".").Insert(3, ".");
                            break;
                    }
                }

                // On the normal path, error ends with whatever value disconnectDevice leaves in
                // it.
                targetDevice = comms.disconnectDevice(ref error, targetDevice);   
            }
            catch (Exception)
            {
                // Any exception, including a decode failure partway through the loop, ends with
                // error 3 after disconnecting. Values decoded before it stay set.
                targetDevice = comms.disconnectDevice(ref error, targetDevice);
                error = 3;
            }

            return targetDevice;
        }

        /// <summary>
        /// Goes through the data-settings table the same way updateDeviceSettingInfo does, but
        /// handles fewer entry types and reports no error. A failed connect, a missing reply or an
        /// exception all just return the device. Rows read before the stop keep their new values;
        /// later rows keep their old ones.
        /// </summary>
        public DataBadgerSmartDevice updateDataSettingInfo(DataBadgerSmartDevice targetDevice)
        {
            int error = 0;
            byte[] commandBuff = new byte[] { command.MBTC_TCPIP, command.MBTC_READ, command.DeviceLabel };
            int recBytes;
            byte[] replyBuffer = new byte[64];

            try
            {
                targetDevice = comms.connectDevice(ref error, targetDevice);

                // A failed connect returns without disconnecting, and the caller receives no code.
                if (error != 0)
                {
                    return targetDevice;
                }

                for (int x = 0; x < targetDevice.dataSettingsNames.Count; x++)
                {
                    if (targetDevice.dataSettingsRead[x].Length == 0)
                    {
                        continue;
                    }
                    else
                    {
                        commandBuff = targetDevice.dataSettingsRead[x];   //offset for read
                    }

                    recBytes = comms.sendReceiveData(targetDevice, commandBuff, ref replyBuffer);
                    // With no reply the method disconnects and returns quietly, so the remaining
                    // rows are not read.
                    if (recBytes < 0)
                    {
                        targetDevice = comms.disconnectDevice(ref error, targetDevice);
                        return targetDevice;
                    }

                    switch (targetDevice.dataSettingsEntryType[x])
                    {
                        case 0x01:      //string
                            byte[] data = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                data[i] = replyBuffer[i];
                            }
                            targetDevice.dataSettingsValue[x] = Encoding.Default.GetString(data);
                            break;
                        case 0x02:      //string w/ file output
                            break;
                        case 0x03:      //list string
                            string[] options = targetDevice.dataSettingsOptions[x];
                            // Any exception here, including an index outside the options, ends
                            // the loop and disconnects, and the caller gets no error code.
                            targetDevice.dataSettingsValue[x] = options[replyBuffer[0]];
                            break;
                        case 0x04:      //list string w/ file output
                            break;
                        case 0x05:      //set hex bytes 
                            byte[] hexBytes = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                hexBytes[i] = replyBuffer[i];
                            }
                            targetDevice.dataSettingsValue[x] = BitConverter.ToString(hexBytes);
                            break;
                        case 0x06:  //number output
                            byte[] numberBytes = new byte[recBytes];
                            for (int i = 0; i < recBytes; i++)
                            {
                                numberBytes[i] = replyBuffer[i];
                            }
                            double factor = Convert.ToDouble(targetDevice.dataSettingsOptions[x][0]);
                            // Example: factor "10" and reply 00 00 00 FA give 250 / 10 = 25.
                            double convertedOutput = ((numberBytes[0] << 24) + (numberBytes[1] << 16) + (numberBytes[2] << 8) + (numberBytes[3])) / factor;
                            targetDevice.dataSettingsValue[x] = convertedOutput.ToString();
                            break;
                        // Type 0x07 and any type not listed leave the value unchanged.
                        case 0x07:  //hex output / fixed
                            break;
                        case 0x08:  //single value                                                                      
                            targetDevice.dataSettingsValue[x] = replyBuffer[0].ToString();                            
                            break;
                    }
                }
                targetDevice = comms.disconnectDevice(ref error, targetDevice);

            }
            catch(Exception)
            {
                targetDevice = comms.disconnectDevice(ref error, targetDevice);
            }

            return targetDevice;
        }

        /// <summary>
        /// Sends one write for row currentRow. The returned error is 0 for success, 1 for input
        /// that cannot be encoded, 2 for no reply, or the connect code. recBytes carries the reply
        /// length back to the caller. With closeConnection false, the connection is left open after
        /// the send. There is no try/catch, so exceptions, such as a non-numeric scale factor,
        /// reach the caller.
        /// </summary>
        public DataBadgerSmartDevice updateDeviceSetting(DataBadgerSmartDevice targetDevice, int currentRow, string data, ref int recBytes, bool closeConnection, ref int error)
        {
            error = 0;
            int disconnectError = 0;        // disconnectDevice always sets its error to 0, so it gets its own
            byte[] commandBuff = new byte[0];
            byte[] replyBuffer = new byte[64];

            // Concat with ToArray always builds a new array, so the stored write command is never
            // modified by the appends below.
            commandBuff = targetDevice.deviceSettingsWrite[currentRow];

            //connect to device
            targetDevice = comms.connectDevice(ref error, targetDevice);

            // Connect failure returns before any encoding and without disconnecting.
            if (error != 0)
            {
                return targetDevice;
            }

            switch (targetDevice.deviceSettingsEntryType[currentRow])
            {
                case 1:         //string
                    // The text is preceded by a one-byte length: "abc" is sent as 03 61 62 63.
                    // Lengths over 255 wrap, so 300 characters give a length byte of 44. Non-ASCII
                    // characters become '?'.
                    var datalenReg = new[] { (byte)data.Length };
                    commandBuff = commandBuff.Concat(datalenReg).ToArray();
                    commandBuff = commandBuff.Concat(Encoding.ASCII.GetBytes(data)).ToArray();
                    break;
                // Restricted types, and types not listed, send the stored write command with no
                // payload.
                case 2:         //Restricted
                    break;
                case 3:         //List String
                    var options = targetDevice.deviceSettingsOptions[currentRow];
                    // Array.IndexOf returns -1 when the text is not an option, and the byte cast
                    // turns that into 0xFF.
                    var indexByte = new[] { (byte)Array.IndexOf(options, data) };
                    commandBuff = commandBuff.Concat(indexByte).ToArray();
                    break;
                case 4:         //Restricted
                    break;
                case 0x05:         //Set of HEX bytes
                    // The characters are sent as typed and are not parsed as hex: "0A" goes out as
                    // 30 41.
                    byte[] payload = Encoding.ASCII.GetBytes(data);
                    commandBuff = commandBuff.Concat(payload).ToArray();
                    break;
                case 0x06:      //update number for parsing
                    bool inputCheck = double.TryParse(data, out double parsedValue)       // a value beyond the int range once scaled is bad input too
                        && Math.Abs(parsedValue * Convert.ToDouble(targetDevice.deviceSettingsOptions[currentRow][0])) <= int.MaxValue;
                    // "NaN" and "Infinity" pass TryParse but fail the range test, because Math.Abs
                    // gives NaN or Infinity. The && skips the scale-factor conversion when the
                    // text does not parse.
                    if (inputCheck)
                    {                        
                        
                        // The entered value is multiplied by the first option string as the scale
                        // factor before it is rounded to an int, so with a factor of 100, "12.34"
                        // becomes 1234 and is sent big-endian as 00 00 04 D2. Convert.ToInt32
                        // rounds half to even.
                        double scaledValue = parsedValue * Convert.ToDouble(targetDevice.deviceSettingsOptions[currentRow][0]);                                              
                        int sendValue = Convert.ToInt32(scaledValue);                                                
                        // Shifting a negative int keeps its sign bits, so -1 is sent as FF FF FF
                        // FF.
                        var valueBytes = new[] { (byte)(sendValue >> 24), (byte)(sendValue >> 16), (byte)(sendValue >> 8), (byte)sendValue };            //parameters need to be byte values
                        commandBuff = commandBuff.Concat(valueBytes).ToArray();                        
                    }                 
                    else
                    {                        
                        // Error 1 is set before anything is sent. The connection is closed only
                        // when the caller asked for it.
                        error = 1;
                        if (closeConnection)
                        {
                            targetDevice = comms.disconnectDevice(ref disconnectError, targetDevice);
                        }
                        return targetDevice;
                    }
                    break;
                case 0x0A:  //ip address  
                    if (IPAddress.TryParse(data, out IPAddress addr))
                    {
                        // An IPv4 address gives four bytes in dotted order. An IPv6 address gives
                        // sixteen, all appended.
                        var bytes = addr.GetAddressBytes();
                        commandBuff = commandBuff.Concat(bytes).ToArray();
                    }
                    else
                    {
                        error = 1;
                        if (closeConnection)
                        {
                            targetDevice = comms.disconnectDevice(ref disconnectError, targetDevice);
                        }
                        return targetDevice;
                    }
                    break;                    
                case 0x0B:      //list index
                    byte optionIndex = 0x00;
                    

                    // The last matching option wins. If nothing matches, index 0 is sent, which
                    // selects the first option.
                    for (int i = 0; i < targetDevice.deviceSettingsOptions[currentRow].Length; i++)
                    {
                        if (targetDevice.deviceSettingsOptions[currentRow][i] == data)
                        {
                            optionIndex = (byte)i;
                        }
                    }

                    var byteList = new[] { optionIndex };
                    commandBuff = commandBuff.Concat(byteList).ToArray();

                    break;
            }

            //send copied commandBuff
            recBytes = comms.sendReceiveData(targetDevice, commandBuff, ref replyBuffer);

            // Only a negative count counts as failure, so a zero-byte reply still leaves error at
            // 0.
            if (recBytes < 0)
            {
                error = 2;
            }

            // The connection is closed here whether or not the send succeeded, as long as
            // closeConnection is set.
            if (closeConnection)
            {
                targetDevice = comms.disconnectDevice(ref disconnectError, targetDevice);
            }

            return targetDevice;
        }

        /// <summary>
        /// Writes one data-settings row the same way updateDeviceSetting writes a device row. Types
        /// 0x0A and 0x0B have no encoding here, so the stored command is sent for them without the
        /// user's text.
        /// </summary>
        public DataBadgerSmartDevice updateDataSetting(DataBadgerSmartDevice targetDevice, int currentRow, string data, ref int recBytes, bool closeConnection, ref int error)
        {
            error = 0;
            int disconnectError = 0;        // disconnectDevice always sets its error to 0, so it gets its own
            byte[] commandBuff = new byte[0];
            byte[] replyBuffer = new byte[64];

            commandBuff = targetDevice.dataSettingsWrite[currentRow];

            //connect to device
            targetDevice = comms.connectDevice(ref error, targetDevice);

            // As with device settings, a failed connect returns without disconnecting.
            if (error != 0)
            {
                return targetDevice;
            }
           
            switch (targetDevice.dataSettingsEntryType[currentRow])
            {

                case 0x01:         //string
                    // The one-byte length wraps above 255 characters, as in updateDeviceSetting.
                    var datalenReg = new[] { (byte)data.Length };
                    commandBuff = commandBuff.Concat(datalenReg).ToArray();
                    commandBuff = commandBuff.Concat(Encoding.ASCII.GetBytes(data)).ToArray();
                    break;
                case 0x02:         //Restricted
                    break;
                case 0x03:         //List String
                    string[] options = targetDevice.dataSettingsOptions[currentRow];
                    // Text that is not among the options is sent as 0xFF.
                    var indexByte = new[] { (byte)Array.IndexOf(options, data) };
                    commandBuff = commandBuff.Concat(indexByte).ToArray();
                    break;
                case 0x04:         //Restricted
                    break;
                case 0x05:         //Set of HEX bytes
                    byte[] payload = Encoding.ASCII.GetBytes(data);
                    commandBuff = commandBuff.Concat(payload).ToArray();
                    break;
                case 0x06:      //update number for parsing
                    bool inputCheck = double.TryParse(data, out double parsedValue)       // a value beyond the int range once scaled is bad input too
                        && Math.Abs(parsedValue * Convert.ToDouble(targetDevice.dataSettingsOptions[currentRow][0])) <= int.MaxValue;
                    if (inputCheck)
                    {
                        // Example: factor "10" and input "2.5" give 25, which is sent as 00 00 00
                        // 19.
                        double scaledValue = parsedValue * Convert.ToDouble(targetDevice.dataSettingsOptions[currentRow][0]);                        
                        int sendValue = Convert.ToInt32(scaledValue);
                        var valueBytes = new[] { (byte)(sendValue >> 24), (byte)(sendValue >> 16), (byte)(sendValue >> 8), (byte)sendValue };            //parameters need to be byte values
                        commandBuff = commandBuff.Concat(valueBytes).ToArray();
                    }
                    else
                    {
                        error = 1;
                        if (closeConnection)
                        {
                            targetDevice = comms.disconnectDevice(ref disconnectError, targetDevice);
                        }
                        return targetDevice;
                    }
                    break;
                // These types add no payload, so the stored write command goes out alone.
                case 0x06F:                //fixed value from input
                    break;
                case 0x07:     //hex
                    break;
                case 0x0B:      //list
                    break;

            }

            //send copied commandBuff
            recBytes = comms.sendReceiveData(targetDevice, commandBuff, ref replyBuffer);

            // As above, only a negative count sets error 2.
            if (recBytes < 0)
            {
                error = 2;
            }

            if (closeConnection)
            {
                // disconnectError keeps any disconnect result out of the error value returned to
                // the caller.
                targetDevice = comms.disconnectDevice(ref disconnectError, targetDevice);
            }

            return targetDevice;
        }
    }
}
