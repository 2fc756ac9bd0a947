/*
 * Lists device modes; UNKNOWN is -1, outside the numbered modes.
 */
namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    enum DeviceMode { 
        UNKNOWN = -1, 
        PB1000 = 1,
        PBOEM = 2,
        FACTORY = 3
    };

}
