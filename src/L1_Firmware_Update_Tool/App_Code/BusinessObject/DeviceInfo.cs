namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    /// <summary>
    /// What the device reports of itself: its firmware version and model.
    /// </summary>
    class DeviceInfo
    {
        public string fmversion;
        public string model;
    }
}
