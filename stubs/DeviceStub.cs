// Stand-in for the PB1000 device at the far end of the serial line (a pty pair made by socat).
// It is plain: it takes the session key from the handshake, answers the handshake and
// GET_FIRMWARE_VERSION with AES-GCM frames, remembers an UPDATE_FIRMWARE request,
// and answers the status byte 17 with its status, 0 or 1 once it has had that request.
using App.Strings;
using FirmwareUpdater;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Stubs
{
    class DeviceStub
    {
        private const int StatusRequest = 17;

        private string tty;
        private string version;
        private byte[] iv = new byte[12];
        private byte[] tag = new byte[16];
        private byte[] key;
        private byte status;
        private SerialPort port;


        public DeviceStub(string tty, string keyText, string version)
        {
            this.tty = tty;
            this.version = version;

            byte[] pathBytes = Encoding.UTF8.GetBytes(keyText);

            Array.Copy(pathBytes, pathBytes.Length - 12, this.iv, 0, 12);
            Array.Copy(pathBytes, pathBytes.Length - 16, this.tag, 0, 16);
        }


        public void Run()
        {
            this.port = new SerialPort(this.tty);
            this.port.Open();

            StringBuilder line = new StringBuilder();

            while (true)
            {
                int b = this.port.ReadByte();

                if (b == StatusRequest && line.Length == 0)
                {
                    Console.WriteLine("status request: " + this.status);
                    this.port.Write(new byte[] { this.status }, 0, 1);
                }
                else if (b == '\n')
                {
                    try
                    {
                        this.Answer(line.ToString());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("unreadable line: " + e.Message);
                    }

                    line.Clear();
                }
                else
                {
                    line.Append((char)b);
                }
            }
        }


        private void Answer(string line)
        {
            byte[] data = Convert.FromBase64String(line);
            CommandFrame request;

            try
            {
                request = new CommandFrame(AesCipher.Decrypt(data, this.key, this.iv, this.tag));
            }
            catch (Exception)
            {
                // Not under the current key: only a new connection's plain handshake comes so.
                request = new CommandFrame(Encoding.UTF8.GetString(data));

                if (request.GetCommandCode() != Utils.HANDSHAKE)
                {
                    throw new InvalidDataException("neither under the session key nor a handshake");
                }
            }

            string payload = StringTable.GetString0();

            switch (request.GetCommandCode())
            {
                case Utils.HANDSHAKE:
                    Console.WriteLine("handshake");
                    this.key = Convert.FromBase64String(request.GetPayload());
                    break;

                case Utils.GET_FIRMWARE_VERSION:
                    Console.WriteLine("firmware version request: " + (this.version ?? "none"));
                    payload = this.version ?? StringTable.GetString81();
                    break;

                case Utils.UPDATE_FIRMWARE:
                    Console.WriteLine("update firmware request");
                    this.status = 1;
                    return;

                default:
                    Console.WriteLine("unknown request " + request.GetCommandCode());
                    return;
            }

            string reply = new CommandFrame(2, request.GetCommandCode(), payload).ToFrameString();

            this.port.Write(AesCipher.Encrypt(Encoding.UTF8.GetBytes(reply), this.key, this.iv, this.tag) + Utils.EOF_NEWLINE);
        }
    }
}
