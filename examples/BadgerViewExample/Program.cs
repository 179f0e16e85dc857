// Finds DataBadger devices, writes the label given as the only argument, then prints each device.
using System;
using System.Collections.Generic;
using BadgerViewSetup;
using DataBadgerComms;
using DataBadgerDevices;

namespace BadgerViewExample
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // seekDevices fills devices through ref. The loop below runs once per device found,
            // and not at all if none was found, but the errors line is printed either way.
            DataBadgerCommunications comms = new DataBadgerCommunications();
            BadgerViewUISetup setup = new BadgerViewUISetup();
            List<DataBadgerSmartDevice> devices = new List<DataBadgerSmartDevice>();
            string errors = "";

            comms.seekDevices(ref errors, ref devices);
            Console.WriteLine("Errors: " + errors);

            for (int d = 0; d < devices.Count; d++)
            {
                DataBadgerSmartDevice device = devices[d];
                // The label row is found by name, so it does not depend on where deviceSettings
                // put the setting.
                int labelRow = device.deviceSettingsNames.IndexOf("Device Label");
                int error = 0;
                int recBytes = 0;

                // The label is written only when exactly one argument is given. With none, or with
                // more than one, the device keeps its label.
                if (args.Length == 1)
                {
                    device = setup.updateDeviceSetting(device, labelRow, args[0], ref recBytes, true, ref error);
                }

                // The settings are read back after the write, so the label printed below is what
                // the device now holds, not just the text that was sent.
                device = setup.updateDeviceSettingInfo(device, ref error);
                device = setup.updateDataSettingInfo(device);

                Console.WriteLine("Label: " + device.deviceSettingsValue[labelRow]);
                Console.WriteLine("Model: " + device.model);
                Console.WriteLine("Channels: " + device.numChannels);

                // Channels are passed 0-based, 0 to numChannels - 1.
                for (int c = 0; c < device.numChannels; c++)
                {
                    Console.WriteLine("Channel " + c + ": " + comms.readDeviceData(ref error, device, c));
                }

                // Disconnecting here is enough, because the loops below only print values already
                // held in the device object.
                device = comms.disconnectDevice(ref error, device);

                for (int s = 0; s < device.dataSettingsNames.Count; s++)
                {
                    Console.WriteLine(device.dataSettingsNames[s] + " = " + device.dataSettingsValue[s]);
                }

                for (int s = 0; s < device.deviceSettingsNames.Count; s++)
                {
                    Console.WriteLine(device.deviceSettingsNames[s] + " = " + device.deviceSettingsValue[s]);
                }
            }
        }
    }
}
