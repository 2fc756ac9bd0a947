using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// A socat pty pair, the device stand-in on its far end and the management service stand-in
    /// on the App.config port, offering 2.0.0 for PB1000 with the checksum of FirmwareFile.
    /// </summary>
    public class SerialLineFixture : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("fwtest").FullName;
        public readonly string ToolTty;
        private readonly string deviceTty;
        public readonly string FirmwareFile;

        private Process socat;
        private Process device;
        private Process service;


        public SerialLineFixture()
        {
            this.ToolTty = Path.Combine(this.Folder, "ttyFW");
            this.deviceTty = Path.Combine(this.Folder, "ttyDEV");
            this.FirmwareFile = this.WriteFirmware("PB1000-firmware", "FIRMWARE IMAGE v2\n", "checksum data\n");
            // raw and echo=0 pass bytes unchanged and stop a pty from echoing a line back to its
            // writer.
            this.socat = Start("socat", "pty,raw,echo=0,link=" + this.ToolTty + " pty,raw,echo=0,link=" + this.deviceTty);

            while (!File.Exists(this.deviceTty))
            {
                Thread.Sleep(50);
            }

            this.StartService();
            this.StartDevice("1.0.0");
        }


        public string WriteFirmware(string name, string firmware, string data)
        {
            string file = Path.Combine(this.Folder, name + ".fmw");

            File.WriteAllText(file, firmware);
            File.WriteAllText(Path.ChangeExtension(file, ".dat"), data);

            return file;
        }


        public void StartDevice(string version)
        {
            Stop(this.device);
            this.device = StartStub("device " + this.deviceTty + " " + this.FirmwareFile + " " + version);
        }


        public void StopDevice()
        {
            Stop(this.device);
        }


        public void StartService()
        {
            // ServicePort is the same setting ManagementRequest connects to.
            this.service = StartStub("service " + ConfigurationManager.AppSettings["ServicePort"] + " PB1000 2.0.0 " + this.FirmwareFile);
        }


        public void StopService()
        {
            Stop(this.service);
        }


        public static Process Start(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.RedirectStandardOutput = true;

            return Process.Start(start);
        }


        private static Process StartStub(string arguments)
        {
            Process stub = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Stubs.dll") + " " + arguments);

            // Time for the stand-in to open its tty or its port.
            Thread.Sleep(1000);

            return stub;
        }


        private static void Stop(Process process)
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
        }


        public void Dispose()
        {
            Stop(this.device);
            Stop(this.service);
            Stop(this.socat);
            Directory.Delete(this.Folder, true);
        }
    }


    [CollectionDefinition("Serial line")]
    public class SerialLineCollection : ICollectionFixture<SerialLineFixture>
    {
    }
}
