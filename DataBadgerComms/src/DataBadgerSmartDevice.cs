/*
 * Holds one DataBadger device's connection details and two settings tables, data settings and
 * device settings, each kept as six parallel lists. deviceSettings clears both tables and the
 * channel multipliers, then rebuilds them for model "DataBadger" by calling addDataSetting or
 * addDeviceSetting once per setting. Each of those calls appends to all six lists of its table, so
 * index i names the same setting in every list. Values start as empty strings, and the tests fill
 * them through DataBadgerCommunications and BadgerViewUISetup. numChannels must be set before
 * deviceSettings runs, because it adds one multiplier per channel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;

namespace DataBadgerDevices
{
    public class DataBadgerSmartDevice
    {
        public int commInterface;          // 1 = TCPIP, 2 = Serial
        public string commChannel;         // IPAddress or SerialPort
        public IPEndPoint ipEndPoint;
        public Socket sListener;
        public SerialPort activePort;
        public bool socketDisposed;

        public string deviceName;
        public string model;
        public int numChannels;
        public byte[] channels;
        /// <summary>
        /// Holds one entry per channel, index 0 to numChannels - 1. deviceSettings puts 100 in
        /// each, so a list built while numChannels is 0 stays empty.
        /// </summary>
        public List<double> channelMultFactor = new List<double>();         // 0-based channel

        /// <summary>
        /// Entry i of each dataSettings list describes the same setting. Only deviceSettings and
        /// addDataSetting change their lengths, and they change all six together.
        /// </summary>
        public List<string> dataSettingsNames = new List<string>();
        public List<byte[]> dataSettingsRead = new List<byte[]>();          // empty: not readable
        public List<byte[]> dataSettingsWrite = new List<byte[]>();         // empty: not writable
        /// <summary>
        /// Codes used here are 1, 3, 5, 6, 8 and 11. Settings of code 3 carry their choices in the
        /// options array, and the tests read a stored 1 back as the second choice.
        /// </summary>
        public List<int> dataSettingsEntryType = new List<int>();
        public List<string[]> dataSettingsOptions = new List<string[]>();
        /// <summary>
        /// Unlike deviceSettingsValue this holds objects, but addDataSetting only stores strings,
        /// and the tests compare them as strings.
        /// </summary>
        public List<object> dataSettingsValue = new List<object>();

        /// <summary>
        /// The deviceSettings lists follow the same parallel rule as the data lists, through
        /// addDeviceSetting.
        /// </summary>
        public List<string> deviceSettingsNames = new List<string>();
        public List<byte[]> deviceSettingsRead = new List<byte[]>();        // empty: not readable
        public List<byte[]> deviceSettingsWrite = new List<byte[]>();       // empty: not writable
        public List<int> deviceSettingsEntryType = new List<int>();
        public List<string[]> deviceSettingsOptions = new List<string[]>();
        public List<string> deviceSettingsValue = new List<string>();

        /// <summary>
        /// Looks up the settings of the device's model and fills both sets, one value slot per
        /// setting, and one multiplier per channel. An unknown model sets error and fills nothing.
        /// Commands are group MBTC_TCPIP (96), op MBTC_READ (5) or MBTC_WRITE (15), register.
        /// </summary>
        public DataBadgerSmartDevice deviceSettings(DataBadgerSmartDevice targetDevice, ref bool error)
        {
            // The comparison is exact and case-sensitive, and a null model also fails it. error is
            // only ever set to true here, never reset, so the caller must start it at false.
            if (targetDevice.model != "DataBadger")
            {
                error = true;
                return targetDevice;
            }

            // Clearing all thirteen lists first makes a repeat call rebuild the tables instead of
            // appending a second copy of every setting, which would shift nothing but double every
            // count.
            targetDevice.dataSettingsNames.Clear();
            targetDevice.dataSettingsRead.Clear();
            targetDevice.dataSettingsWrite.Clear();
            targetDevice.dataSettingsEntryType.Clear();
            targetDevice.dataSettingsOptions.Clear();
            targetDevice.dataSettingsValue.Clear();
            targetDevice.deviceSettingsNames.Clear();
            targetDevice.deviceSettingsRead.Clear();
            targetDevice.deviceSettingsWrite.Clear();
            targetDevice.deviceSettingsEntryType.Clear();
            targetDevice.deviceSettingsOptions.Clear();
            targetDevice.deviceSettingsValue.Clear();
            targetDevice.channelMultFactor.Clear();

            // Its index 0 is relied on by the tests. They expect a stored 2150 to read as "21.5",
            // which matches dividing by the factor 100 held as the only option.
            addDataSetting(targetDevice, "Temperature Calibration", 6, new byte[] { 96, 5, 65 }, new byte[] { 96, 15, 65 },
                new string[] { "100" });                                    // DEVICE_TEMP_CAL, first option is the factor
            // The order of the options matters: a stored 1 reads as "K" in the tests, so 0 is J, 1
            // is K and so on.
            addDataSetting(targetDevice, "Thermocouple Type", 3, new byte[] { 96, 5, 69 }, new byte[] { 96, 15, 69 },
                new string[] { "J", "K", "T", "E", "N", "R", "S", "B" });   // DEVICE_CONFIG_TC

            // Device Label must stay at device index 0, because the tests read and write it
            // through index 0 directly.
            addDeviceSetting(targetDevice, "Device Label", 1, new byte[] { 96, 5, 100 }, new byte[] { 96, 15, 100 }, new string[0]);       // DeviceLabel
            // The empty write array makes MAC Address read-only.
            addDeviceSetting(targetDevice, "MAC Address", 5, new byte[] { 96, 5, 98 }, new byte[0], new string[0]);                        // MACAddress
            addDeviceSetting(targetDevice, "DHCP", 3, new byte[] { 96, 5, 105 }, new byte[] { 96, 15, 105 },
                new string[] { "Disabled", "Enabled" });                    // DHCP_EN
            // Read-only. The tests expect the scanned names to end up as this setting's options,
            // with the first name as its value.
            addDeviceSetting(targetDevice, "WiFi Networks", 11, new byte[] { 96, 5, 130 }, new byte[0], new string[0]);                    // USB_AP_SCAN
            addDeviceSetting(targetDevice, "WiFi SSID", 1, new byte[] { 96, 5, 131 }, new byte[] { 96, 15, 131 }, new string[0]);          // USB_SSID
            addDeviceSetting(targetDevice, "WiFi Password", 1, new byte[0], new byte[] { 96, 15, 132 }, new string[0]);                    // USB_SSID_PASSWORD, write-only
            addDeviceSetting(targetDevice, "WiFi Security", 3, new byte[] { 96, 5, 133 }, new byte[] { 96, 15, 133 },
                new string[] { "Open", "WEP", "WPA", "WPA2" });             // USB_SSID_AUTH_TYPE
            addDeviceSetting(targetDevice, "WiFi Signal Strength", 8, new byte[] { 96, 5, 135 }, new byte[0], new string[0]);              // WIFI_SIG_STRENGTH

            // For example, 4 channels gives four entries of 100. A zero or negative count adds
            // none.
            for (int i = 0; i < targetDevice.numChannels; i++)
            {
                targetDevice.channelMultFactor.Add(100);
            }

            return targetDevice;
        }

        /// <summary>
        /// Appends to the six data lists in the same order every time, so their lengths stay equal.
        /// The arrays are stored by reference as given, and the value starts as an empty string.
        /// </summary>
        private static void addDataSetting(DataBadgerSmartDevice targetDevice, string name, int entryType, byte[] read, byte[] write, string[] options)
        {
            targetDevice.dataSettingsNames.Add(name);
            targetDevice.dataSettingsEntryType.Add(entryType);
            targetDevice.dataSettingsRead.Add(read);
            targetDevice.dataSettingsWrite.Add(write);
            targetDevice.dataSettingsOptions.Add(options);
            targetDevice.dataSettingsValue.Add("");
        }

        /// <summary>
        /// Does the same as addDataSetting for the six device lists, with an empty string as the
        /// starting value.
        /// </summary>
        private static void addDeviceSetting(DataBadgerSmartDevice targetDevice, string name, int entryType, byte[] read, byte[] write, string[] options)
        {
            targetDevice.deviceSettingsNames.Add(name);
            targetDevice.deviceSettingsEntryType.Add(entryType);
            targetDevice.deviceSettingsRead.Add(read);
            targetDevice.deviceSettingsWrite.Add(write);
            targetDevice.deviceSettingsOptions.Add(options);
            targetDevice.deviceSettingsValue.Add("");
        }
    }
}
