/*
 * Sends one request line to the management service over TCP, at the ServiceHost and ServicePort
 * settings. It returns everything the service writes until the service closes the connection. Any
 * failure, including a read that outlasts the timeout, is logged and becomes
 * StringTable.GetString0() rather than an exception.
 */
using L1_Firmware_Update_Tool.App_Code.Configuration;
using App.Strings;
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    /// <summary>
    /// One request to the management service: a line of request code, device model and key,
    /// answered by a PBMgtRes in XML before the service closes the connection.
    /// </summary>
    class ManagementRequest
    {
        private int request;
        private string model;
        private string key;
        private int timeout;


        /// <summary>
        /// Reads the timeout in seconds from the setting named by StringTable.GetString30() and
        /// converts it to milliseconds, so 30 gives 30000. A missing setting converts to 0, which
        /// TcpClient treats as no receive timeout.
        /// </summary>
        public ManagementRequest(int request, string model, string key)
            : this(request, model, key, Convert.ToInt32(ConfigurationManager.AppSettings[StringTable.GetString30()]) * 1000)
        {
        }


        public ManagementRequest(int request, string model, string key, int timeout)
        {
            this.request = request;
            this.model = model;
            this.key = key;
            this.timeout = timeout;
        }


        public string Send()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.ReceiveTimeout = this.timeout;
                    client.Connect(ConfigurationManager.AppSettings["ServiceHost"], Convert.ToInt32(ConfigurationManager.AppSettings["ServicePort"]));

                    NetworkStream stream = client.GetStream();
                    // With request 1, model PB1000 and key k, the bytes sent are 1,PB1000,k
                    // followed by a newline.
                    byte[] line = Encoding.UTF8.GetBytes(this.request + Utils.SEPERATOR + this.model + Utils.SEPERATOR + this.key + Utils.EOF_NEWLINE);
                    stream.Write(line, 0, line.Length);

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
                return StringTable.GetString0();
            }
        }
    }
}
