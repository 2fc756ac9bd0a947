/*
 * Updates one device's firmware from the command line. It opens a PB1000 session on the given
 * port, reads the device's version and asks the service which version it offers. It then builds
 * the package from the firmware file and, if IsUpdateRequired agrees, starts the update on the
 * device and then at the service. Afterwards it reconnects in FACTORY mode to print the status
 * code. Wrong arguments, no connection or an exception from any step give exit code 1. Exit code 0
 * means the run ended, with or without an update.
 */
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using System;

namespace FirmwareUpdater
{
    /// <summary>
    /// Runs one firmware update: FirmwareUpdater &lt;serial port&gt; &lt;firmware file&gt;.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: FirmwareUpdater <serial port> <firmware file>");
                return 1;
            }

            string port = args[0];
            string file = args[1];

            try
            {
                DeviceSession session = new DeviceSession(port, file, DeviceMode.PB1000);

                if (!session.IsConnected())
                {
                    Console.WriteLine("not connected to the device on " + port);
                    return 1;
                }

                Console.WriteLine("connected to the device on " + port);

                DeviceInfo deviceInfo = session.ReadFirmwareVersion();
                // ReadFirmwareVersion gives null for a device without a version, and that null is
                // still handed to IsUpdateRequired.
                Console.WriteLine(deviceInfo == null ? "device firmware version: none" : "device firmware version: " + deviceInfo.fmversion);

                PBMgtRes offered = session.QueryVersion();
                Console.WriteLine("offered firmware version: " + offered.data.FirmwareVersion);

                PBMgtRes package = session.BuildFirmwarePackage(file);

                if (session.IsUpdateRequired(deviceInfo, package, offered))
                {
                    session.UpdateFirmware();
                    session.RequestFirmwareUpdate();
                    Console.WriteLine("update requested");

                    session.Disconnect();
                    session.Connect(port, file, DeviceMode.FACTORY);
                    Console.WriteLine("device status code: " + session.GetStatusCode());
                    session.Disconnect();
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
