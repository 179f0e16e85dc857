/*
 * Runs DataBadgerCommunications, BadgerViewUISetup and DataBadgerSmartDevice against a device
 * answering over the network and a device on a serial port. SeekFixture calls seekDevices once,
 * and both test classes in its collection share its comms object and its first device. Writes made
 * by one test are therefore seen by the next, so each test writes the values it asserts, and
 * seekDataValues keeps the values as first read. Test parallelisation is turned off for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using BadgerViewSetup;
using DataBadgerComms;
using DataBadgerDevices;
using Xunit;

// DataBadgerCommunications shares static buffers and events across instances.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BadgerView.Tests
{
    /// <summary>
    /// One seekDevices call, inside badger-host, shared by the tests that use a network device.
    /// </summary>
    public class SeekFixture
    {
        public DataBadgerCommunications comms = new DataBadgerCommunications();
        public List<DataBadgerSmartDevice> devices = new List<DataBadgerSmartDevice>();
        public string errors = "";
        public List<object> seekDataValues;         // as seekDevices read them, before any test writes

        public SeekFixture()
        {
            // The library blocks on waits that its socket callbacks end, and those run on the
            // thread pool, which the test host's own threads can otherwise leave short.
            ThreadPool.SetMinThreads(16, 16);
            // devices[0] assumes at least one device was found. Otherwise the fixture constructor
            // throws and every test in the collection fails.
            comms.seekDevices(ref errors, ref devices);
            // Copied into a new list, so later writes to dataSettingsValue do not change this
            // snapshot.
            seekDataValues = new List<object>(devices[0].dataSettingsValue);
        }
    }

    /// <summary>
    /// xUnit creates one SeekFixture for this collection and passes the same instance to every test
    /// class marked with the collection's name.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<SeekFixture>
    {
    }

    [Collection("stand-in")]
    public class DataBadgerCommunicationsTests
    {
        private SeekFixture fixture;
        private DataBadgerCommunications comms;
        private DataBadgerSmartDevice device;

        /// <summary>
        /// xUnit builds a new instance for each test, but comms and device are the fixture's shared
        /// objects, not copies.
        /// </summary>
        public DataBadgerCommunicationsTests(SeekFixture fixture)
        {
            this.fixture = fixture;
            comms = fixture.comms;
            device = fixture.devices[0];
        }

        [Fact]
        public void seekDevicesFindsTheStandInAndReadsItsSettings()
        {
            // Assert.Single also fails if more than one device answered discovery.
            DataBadgerSmartDevice found = Assert.Single(fixture.devices);

            Assert.Equal("", fixture.errors);
            Assert.Equal("Badger-1", found.deviceName);
            Assert.Equal("DataBadger", found.model);
            Assert.Equal(4, found.numChannels);
            // "21.5" is the stored 2150 divided by the factor 100, and "K" is option 1 of the
            // thermocouple list.
            Assert.Equal(new object[] { "21.5", "K" }, fixture.seekDataValues);
            Assert.Equal("Enabled", found.deviceSettingsValue[found.deviceSettingsNames.IndexOf("DHCP")]);
            // The scanned names become the options of WiFi Networks, one entry per name.
            Assert.Equal(new string[] { "Lab", "Office" }, found.deviceSettingsOptions[found.deviceSettingsNames.IndexOf("WiFi Networks")]);

            // An empty label gets no reply; the model is still read on a new connection.
            List<DataBadgerSmartDevice> again = new List<DataBadgerSmartDevice>();
            string errors = "";
            string errorString = "";

            // Index 0 is Device Label. The label is put back to "Badger-1" afterwards, so later
            // reads of the label see the value the other assertions use.
            comms.writeDeviceSetting(found, 0, "", ref errorString);
            comms.seekDevices(ref errors, ref again);
            comms.writeDeviceSetting(found, 0, "Badger-1", ref errorString);

            Assert.Equal("", errors);
            Assert.Equal("DataBadger", Assert.Single(again).model);
        }

        [Fact]
        public void writtenChannelDataReadsBackAndAnOutOfRangeChannelGivesNaN()
        {
            int error = 0;

            // Channel 3 is the last of the four, because channels are 0-based.
            comms.writeDeviceData(ref error, device, 0, 2.5);
            comms.writeDeviceData(ref error, device, 3, 1.2);

            Assert.Equal(2.5, comms.readDeviceData(ref error, device, 0));
            Assert.Equal(1.2, comms.readDeviceData(ref error, device, 3));
            // error is checked before the out-of-range read, since the same variable then receives
            // -1.
            Assert.Equal(0, error);
            // Channel 4 is one past the last channel, so the read gives NaN and sets error to -1.
            Assert.True(double.IsNaN(comms.readDeviceData(ref error, device, 4)));
            Assert.Equal(-1, error);
            comms.disconnectDevice(ref error, device);
        }

        [Fact]
        public void writeDeviceSettingStoresOptionsAndTextAndRefusesUnknownOptions()
        {
            // Rows are looked up by name, so these tests do not depend on the order in
            // deviceSettings.
            int label = device.deviceSettingsNames.IndexOf("Device Label");
            int security = device.deviceSettingsNames.IndexOf("WiFi Security");
            int dhcp = device.deviceSettingsNames.IndexOf("DHCP");
            string errorString = "";

            device = comms.writeDeviceSetting(device, label, "Bench-3", ref errorString);
            device = comms.writeDeviceSetting(device, security, "WPA", ref errorString);
            Assert.Equal("Bench-3", device.deviceSettingsValue[label]);
            Assert.Equal("WPA", device.deviceSettingsValue[security]);

            // "Sometimes" is not one of DHCP's options, Disabled or Enabled. EndsWith allows other
            // text in errorString before the message.
            device = comms.writeDeviceSetting(device, dhcp, "Sometimes", ref errorString);
            Assert.EndsWith("Setting not found", errorString);
        }

        [Fact]
        public void writeDataSettingScalesTheNumberAndKeepsTheValueOnBadInput()
        {
            string errorString = "";

            // Data index 0 is Temperature Calibration. Other tests may also write it, which is why
            // this test writes the value it checks.
            device = comms.writeDataSetting(device, 0, "12.34", ref errorString);
            Assert.Equal("12.34", device.dataSettingsValue[0]);

            // A non-number is rejected with this exact message and leaves the stored "12.34"
            // unchanged.
            device = comms.writeDataSetting(device, 0, "abc", ref errorString);
            Assert.Equal("Setting in incorrect format.", errorString);
            Assert.Equal("12.34", device.dataSettingsValue[0]);
        }

        [Fact]
        public void serialDeviceAnswersSettingAndDataReads()
        {
            DataBadgerSmartDevice serial = new DataBadgerSmartDevice();
            bool unsupported = false;
            int error = 0;
            string errorString = "";

            // The serial device is built by hand instead of found by seekDevices. 2 selects
            // serial, and the port path comes from a file written outside the tests.
            serial.commInterface = 2;
            serial.commChannel = File.ReadAllText("/tmp/badgerview/serial-port").Trim();     // written by stubs/network.sh
            serial.activePort = new SerialPort(serial.commChannel, 19200, Parity.None, 8, StopBits.One);
            serial.model = "DataBadger";
            serial.numChannels = 4;
            // model must be set before this call, for the model check, and so must numChannels,
            // for the four multipliers.
            serial = serial.deviceSettings(serial, ref unsupported);

            serial = comms.readDeviceSetting(serial, 0, ref errorString);
            Assert.Equal("Badger-1", serial.deviceSettingsValue[0]);

            // A label much longer than the others in these tests, written and then checked as a
            // whole.
            serial = comms.writeDeviceSetting(serial, 0, "Bench rig 3, north wall, second shelf, left of the old scope", ref errorString);
            comms.writeDeviceData(ref error, serial, 2, 0.75);

            Assert.Equal("Bench rig 3, north wall, second shelf, left of the old scope", serial.deviceSettingsValue[0]);
            // Channel 2 is written and read back over the same serial port.
            Assert.Equal(0.75, comms.readDeviceData(ref error, serial, 2));
            comms.disconnectDevice(ref error, serial);
        }

        [Fact]
        public void deviceSettingsRefusesAnUnknownModel()
        {
            DataBadgerSmartDevice other = new DataBadgerSmartDevice();
            bool error = false;

            // Any model other than "DataBadger" is refused, and the lists stay empty.
            other.model = "OtherBadger";
            other.deviceSettings(other, ref error);

            Assert.True(error);
            Assert.Empty(other.deviceSettingsNames);
        }
    }

    [Collection("stand-in")]
    public class BadgerViewUISetupTests
    {
        private BadgerViewUISetup setup = new BadgerViewUISetup();
        private DataBadgerSmartDevice device;

        public BadgerViewUISetupTests(SeekFixture fixture)
        {
            device = fixture.devices[0];
        }

        [Fact]
        public void updateSettingInfoFillsBothSetsFromTheDevice()
        {
            // error starts at -5, so the later check for 0 shows that updateDeviceSettingInfo set
            // it.
            int error = -5;

            // All device values are cleared, so the assertions show they were read again and not
            // left over from the seek.
            for (int i = 0; i < device.deviceSettingsValue.Count; i++)
            {
                device.deviceSettingsValue[i] = "";
            }

            // Only data index 1 is cleared, because index 0 may hold a value that another test
            // wrote.
            device.dataSettingsValue[1] = "";
            device = setup.updateDeviceSettingInfo(device, ref error);
            device = setup.updateDataSettingInfo(device);

            Assert.Equal(0, error);
            // The six stored MAC bytes come back as dash-separated pairs of upper-case hex digits.
            Assert.Equal("02-42-BA-D6-E0-01", device.deviceSettingsValue[device.deviceSettingsNames.IndexOf("MAC Address")]);
            Assert.Equal("Enabled", device.deviceSettingsValue[device.deviceSettingsNames.IndexOf("DHCP")]);
            // The value of WiFi Networks is the first scanned name, "Lab".
            Assert.Equal("Lab", device.deviceSettingsValue[device.deviceSettingsNames.IndexOf("WiFi Networks")]);
            Assert.Equal("60", device.deviceSettingsValue[device.deviceSettingsNames.IndexOf("WiFi Signal Strength")]);
            Assert.Equal("K", device.dataSettingsValue[1]);
        }

        [Fact]
        public void updateSettingWritesOverOneOrManyConnectionsAndReportsBadInput()
        {
            int label = device.deviceSettingsNames.IndexOf("Device Label");
            int ssid = device.deviceSettingsNames.IndexOf("WiFi SSID");
            int security = device.deviceSettingsNames.IndexOf("WiFi Security");
            int recBytes = 0;
            int error = 0;

            // The fifth argument is true for two writes and false for one. The test name ties it
            // to writing over one or many connections.
            device = setup.updateDeviceSetting(device, label, "Bench-7", ref recBytes, true, ref error);
            device = setup.updateDeviceSetting(device, ssid, "Office", ref recBytes, false, ref error);
            device = setup.updateDeviceSetting(device, security, "WEP", ref recBytes, true, ref error);
            // The settings are reread, so the three values below come from the device and not from
            // what was sent.
            device = setup.updateDeviceSettingInfo(device, ref error);

            Assert.Equal("Bench-7", device.deviceSettingsValue[label]);
            Assert.Equal("Office", device.deviceSettingsValue[ssid]);
            Assert.Equal("WEP", device.deviceSettingsValue[security]);

            // Text that is not a number sets error to 1.
            device = setup.updateDataSetting(device, 0, "abc", ref recBytes, true, ref error);
            Assert.Equal(1, error);

            // A valid number then sets error back to 0, and rereading returns "12.5".
            device = setup.updateDataSetting(device, 0, "12.5", ref recBytes, true, ref error);
            device = setup.updateDataSettingInfo(device);
            Assert.Equal(0, error);
            Assert.Equal("12.5", device.dataSettingsValue[0]);
        }
    }
}
