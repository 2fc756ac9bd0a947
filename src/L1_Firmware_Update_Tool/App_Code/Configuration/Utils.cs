using System;
using System.Security.Cryptography;

namespace L1_Firmware_Update_Tool.App_Code.Configuration
{
    /// <summary>
    /// Frame separators, command and management request codes, time stamps and session keys.
    /// </summary>
    class Utils
    {
        public const string SEPERATOR = ",";
        public const string EOF_NEWLINE = "\n";

        // Command codes, carried in a frame's command code field.
        public const int HANDSHAKE = 1;
        public const int GET_FIRMWARE_VERSION = 2;
        public const int UPDATE_FIRMWARE = 3;

        // Request codes of the management service.
        public const int MGT_REQ_GETVERSION = 1;
        public const int MGT_REQ_UPDATE_FIRMWARE = 2;


        public static string getSystemTimeStamp()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }


        public static byte[] getAESKey()
        {
            try
            {
                return RandomNumberGenerator.GetBytes(32);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
