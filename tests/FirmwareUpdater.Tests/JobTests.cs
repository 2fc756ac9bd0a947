using App.Strings;
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// One test a job, through DeviceSession and its SerialCommunicator as Program joins them.
    /// </summary>
    [Collection("Serial line")]
    public class JobTests
    {
        private static readonly string ExpectedPackage = Convert.ToBase64String(Encoding.UTF8.GetBytes("FIRMWARE IMAGE v2\n")) + "|" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes("checksum data\n"));

        private SerialLineFixture line;


        public JobTests(SerialLineFixture line)
        {
            this.line = line;
        }


        /// <summary>
        /// Disconnects in finally, even after a failed assertion, so the serial port is free for
        /// the next session.
        /// </summary>
        private void WithSession(DeviceMode mode, Action<DeviceSession> test)
        {
            DeviceSession session = new DeviceSession(this.line.ToolTty, this.line.FirmwareFile, mode);

            try
            {
                test(session);
            }
            finally
            {
                session.Disconnect();
            }
        }


        /// <summary>
        /// Runs the built program as its own process. Start redirects its standard output, so a
        /// test can read what it printed and check ExitCode once it has exited.
        /// </summary>
        private Process RunProgram()
        {
            Process program = SerialLineFixture.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "FirmwareUpdater.dll") + " " + this.line.ToolTty + " " + this.line.FirmwareFile);

            program.WaitForExit();

            return program;
        }


        [Fact]
        public void ProgramUpdatesAnOlderDeviceAndRefusesANewerOne()
        {
            this.line.StartDevice("1.0.0");
            Process program = this.RunProgram();

            Assert.EndsWith("update requested\ndevice status code: 1\n", program.StandardOutput.ReadToEnd());
            Assert.Equal(0, program.ExitCode);

            // Device 3.0.0 is newer than 2.0.0, so the run ends in its exception path with exit
            // code 1.
            this.line.StartDevice("3.0.0");

            Assert.Equal(1, this.RunProgram().ExitCode);
        }


        [Fact]
        public void ConnectsWithTheSharedKeyOnlyAndAgainAfterDisconnect()
        {
            DeviceSession stranger = new DeviceSession(this.line.ToolTty, Path.Combine(this.line.Folder, "another-firmware.fmw"), DeviceMode.PB1000);
            bool strangerConnected = stranger.IsConnected();
            stranger.Disconnect();

            Assert.False(strangerConnected);

            SerialCommunicator communicator = new SerialCommunicator();
            communicator.initDevice(this.line.ToolTty);
            Assert.True(communicator.IsConnected());
            communicator.deinitDevice();
            Assert.False(communicator.IsConnected());

            this.WithSession(DeviceMode.PB1000, session =>
            {
                Assert.True(session.IsConnected());
                Assert.Equal(0, session.Disconnect());
                Assert.False(session.IsConnected());
                Assert.Equal(0, session.Connect(this.line.ToolTty, this.line.FirmwareFile, DeviceMode.FACTORY));
                Assert.True(session.IsConnected());
            });
        }


        [Fact]
        public void ReadsTheFirmwareVersionOrLearnsThereIsNone()
        {
            this.line.StartDevice("1.0.0");
            this.WithSession(DeviceMode.PB1000, session =>
            {
                Assert.Equal("1.0.0", session.ReadFirmwareVersion().fmversion);
                Assert.False(AppFlags.noFirmwareVersion);

                // A device that has lost the session key stays silent: no earlier reply stands in for its answer.
                this.line.StartDevice(null);
                // Assert.Throws matches the exact type, so this check and the other Throws checks
                // expect Exception itself, not a subclass.
                Assert.Throws<Exception>(() => session.ReadFirmwareVersion());
            });

            this.WithSession(DeviceMode.PB1000, session =>
            {
                Assert.Null(session.ReadFirmwareVersion());
                Assert.True(AppFlags.noFirmwareVersion);
            });
        }


        [Fact]
        public void QueriesTheOfferedVersionAndChecksum()
        {
            this.WithSession(DeviceMode.PB1000, session =>
            {
                PBMgtRes offered = session.QueryVersion();

                Assert.Equal("2.0.0", offered.data.FirmwareVersion);
                // Hex SHA-256 of the UTF-8 bytes of ExpectedPackage, hashed as AesCipher.Checksum
                // does.
                Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ExpectedPackage))), offered.data.FirmwareChecksum);

                this.line.StopService();

                try
                {
                    Assert.Equal(StringTable.GetString86(), Assert.Throws<Exception>(() => session.QueryVersion()).Message);
                }
                finally
                {
                    this.line.StartService();
                }
            });
        }


        [Fact]
        public void BuildsThePackageFromTheFirmwareAndItsDatFile()
        {
            this.WithSession(DeviceMode.FACTORY, session =>
            {
                Assert.Equal(ExpectedPackage, session.BuildFirmwarePackage(this.line.FirmwareFile).data.Firmware);
                Assert.Throws<Exception>(() => session.BuildFirmwarePackage(Path.Combine(this.line.Folder, "missing.fmw")));
                Assert.Throws<Exception>(() => session.BuildFirmwarePackage(this.line.WriteFirmware("empty", "", "data\n")));
            });
        }


        [Fact]
        public void DecidesOnAnUpdateByChecksumAndVersion()
        {
            this.WithSession(DeviceMode.PB1000, session =>
            {
                PBMgtRes offered = session.QueryVersion();
                PBMgtRes package = session.BuildFirmwarePackage(this.line.FirmwareFile);
                // Same .dat text but a different image, so its checksum cannot match the offered
                // one.
                PBMgtRes otherPackage = session.BuildFirmwarePackage(this.line.WriteFirmware("other", "OTHER IMAGE\n", "checksum data\n"));
                Func<string, DeviceInfo> device = version => new DeviceInfo { fmversion = version };

                Assert.True(session.IsUpdateRequired(device("1.0.0"), package, offered));
                Assert.True(session.IsUpdateRequired(null, package, offered));
                // A device version equal to or newer than the offered one is refused with
                // GetString93's message.
                Assert.Equal(StringTable.GetString93(), Assert.Throws<Exception>(() => session.IsUpdateRequired(device("2.0.0"), package, offered)).Message);
                Assert.Equal(StringTable.GetString93(), Assert.Throws<Exception>(() => session.IsUpdateRequired(device("3.0.0"), package, offered)).Message);
                // A checksum mismatch is refused with GetString97's message, even for a device
                // without a version.
                Assert.Equal(StringTable.GetString97(), Assert.Throws<Exception>(() => session.IsUpdateRequired(null, otherPackage, offered)).Message);
            });
        }


        [Fact]
        public void StartsTheUpdateOnTheDeviceAndAtTheService()
        {
            this.line.StartDevice("1.0.0");
            this.WithSession(DeviceMode.PB1000, session =>
            {
                session.UpdateFirmware();

                Assert.Equal(0, session.RequestFirmwareUpdate().errCode);

                // The status is read in FACTORY mode, so the session is disconnected and connected
                // again first.
                session.Disconnect();
                session.Connect(this.line.ToolTty, this.line.FirmwareFile, DeviceMode.FACTORY);

                Assert.Equal(1, session.GetStatusCode());
            });
        }


        [Fact]
        public void ReadsTheStatusCodeInFactoryMode()
        {
            this.line.StartDevice("1.0.0");
            this.WithSession(DeviceMode.FACTORY, session =>
            {
                Assert.Equal(0, session.GetStatusCode());

                this.line.StopDevice();

                try
                {
                    Assert.Equal(StringTable.GetString83(), Assert.Throws<Exception>(() => session.GetStatusCode()).Message);
                }
                finally
                {
                    this.line.StartDevice("1.0.0");
                }
            });
        }
    }
}
