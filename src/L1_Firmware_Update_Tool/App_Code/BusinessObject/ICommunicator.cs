/*
 * Declares a device link opened on a named port that sends text or raw bytes and accepts an
 * observer.
 */
using System;

namespace L1_Firmware_Update_Tool.App_Code.BusinessObject
{
    interface ICommunicator{
        int initDevice(string port);
        int deinitDevice();
        int send(string inputData);
        int send(byte[] inputData);
        void setObserver(IObserver observer);
    }
}
