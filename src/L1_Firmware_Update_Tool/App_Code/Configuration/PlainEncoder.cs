using System;

namespace L1_Firmware_Update_Tool.App_Code.Configuration
{
    /// <summary>
    /// Encodes a line that goes out unencrypted, such as the handshake.
    /// </summary>
    static class PlainEncoder
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data);
        }
    }
}
