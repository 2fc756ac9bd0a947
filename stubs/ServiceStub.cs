// Stand-in for the management service, listening on 127.0.0.1. It is plain: it offers one
// firmware version for one device model, with the checksum of the package built from one
// firmware file and its .dat companion, and accepts update requests for that model.
using App.Strings;
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;

namespace Stubs
{
    class ServiceStub
    {
        private int port;
        private string model;
        private string version;
        private string checksum;


        public ServiceStub(int port, string model, string version, string firmwareFile)
        {
            this.port = port;
            this.model = model;
            this.version = version;

            string datFile = firmwareFile.Replace(StringTable.GetString17(), StringTable.GetString36());
            string package = Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(firmwareFile))) + StringTable.GetString88() + Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(datFile)));

            this.checksum = AesCipher.Checksum(Encoding.UTF8.GetBytes(package));
        }


        public void Run()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, this.port);
            XmlSerializer serializer = new XmlSerializer(typeof(PBMgtRes));

            listener.Start();

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string line = new StreamReader(stream).ReadLine();

                    Console.WriteLine("request: " + line);
                    serializer.Serialize(stream, this.Answer(line.Split(Utils.SEPERATOR, 3)));
                }
            }
        }


        private PBMgtRes Answer(string[] request)
        {
            PBMgtRes response = new PBMgtRes();

            if (request[1] != this.model)
            {
                response.errCode = 1;
                response.errMsg = "unknown model " + request[1];
            }
            else if (request[0] == Utils.MGT_REQ_GETVERSION.ToString())
            {
                response.data = new PBMgtResData();
                response.data.FirmwareVersion = this.version;
                response.data.FirmwareChecksum = this.checksum;
            }
            else if (request[0] != Utils.MGT_REQ_UPDATE_FIRMWARE.ToString())
            {
                response.errCode = 2;
                response.errMsg = "unknown request " + request[0];
            }

            return response;
        }
    }
}
