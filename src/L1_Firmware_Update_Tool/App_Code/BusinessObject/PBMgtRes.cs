namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    /// <summary>
    /// The management service's reply, read and written with XmlSerializer; errCode 0 is success.
    /// </summary>
    public class PBMgtRes
    {
        public int errCode;
        public string errMsg;
        public PBMgtResData data;
    }


    public class PBMgtResData
    {
        public string Firmware;
        public string FirmwareVersion;
        public string FirmwareChecksum;
    }
}
