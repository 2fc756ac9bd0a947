namespace L1_Firmware_Update_Tool.App_Code.Configuration
{
    static class AppFlags
    {
        // Set by ReadFirmwareVersion when the device has no firmware version.
        public static bool noFirmwareVersion;
    }
}
