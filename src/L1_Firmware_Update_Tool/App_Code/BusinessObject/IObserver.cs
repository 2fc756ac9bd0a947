/*
 * Declares callbacks for received text or bytes, plus a device-model query.
 */
using System;

namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    interface IObserver {
        void dataReceived(string receivedData);
        void dataReceived(byte[] receivedData);
        string getDeviceModel();
    }
}
