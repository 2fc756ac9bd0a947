/*
 * Implements ICommunicator over a SerialPort. initDevice opens the port and hooks a DataReceived
 * handler, the two send overloads write text or raw bytes, and deinitDevice closes the port.
 * Incoming data is routed by the observer's device model. One model gets newline-delimited text
 * lines through dataReceived(string), and the other gets raw bytes through dataReceived(byte[]).
 * setObserver must be called before any data arrives, because the handler reads the observer on
 * every event.
 */
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using App.Strings;
using System;
using System.IO.Ports;
using System.Text;

namespace FirmwareUpdater
{


    class SerialCommunicator : ICommunicator
    {

        private bool connected;

        private SerialPort serialPort;
        private IObserver observer;
        /// <summary>
        /// Holds a partial line between DataReceived events, so a line split across several events
        /// is still delivered whole.
        /// </summary>
        private StringBuilder message = new StringBuilder();


        public int initDevice(string portName)
        {
            try
            {

                this.serialPort = new SerialPort();
                this.serialPort.PortName = portName;
                // The port runs at 9600 baud with 8 data bits, no parity, one stop bit and no flow
                // control. The read buffer is 90 KB.
                this.serialPort.BaudRate = 9600;
                this.serialPort.Parity = Parity.None;
                this.serialPort.DataBits = 8;
                this.serialPort.StopBits = StopBits.One;
                this.serialPort.Handshake = Handshake.None;
                this.serialPort.ReadTimeout = 1000;
                this.serialPort.WriteTimeout = 1000;
                this.serialPort.ReadBufferSize = 90 * 1024;
                this.serialPort.Open();
                this.serialPort.StopBits = StopBits.One;
                // The handler is attached after Open. SerialPort raises DataReceived on a
                // secondary thread, so observer callbacks run off the caller's thread.
                this.serialPort.DataReceived += new SerialDataReceivedEventHandler(this.OnDataReceived);
                this.connected = true;

                return 0;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }


       private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
       {

            string inMessage = StringTable.GetString0();

            SerialPort comPort = (SerialPort)sender;


            try
            {

                byte[] rawMessage;

                
                string deviceModel = this.observer.getDeviceModel();

                if (deviceModel == StringTable.GetString22())
                {


                    inMessage = comPort.ReadExisting();

                    byte[] inBytes = System.Text.Encoding.UTF8.GetBytes(inMessage);



                    foreach (byte b in inBytes)
                    {


                        // Byte 10 ends a line and is not passed on. Every other byte, including
                        // 13, is appended to the current line.
                        if (b == 10)
                        {
                            this.observer.dataReceived(this.message.ToString());
                            this.message.Clear();
                        }
                        else
                        {


                            byte[] byteArray = new byte[1];
                            byteArray[0] = b;



                            message.Append(System.Text.Encoding.UTF8.GetString(byteArray, 0, 1));
                        }
                    }
                


                }
                else if (deviceModel == StringTable.GetString134())
                {

                    // Forwards whatever bytes are buffered at this moment as one chunk, with no
                    // framing applied.
                    rawMessage = new byte[comPort.BytesToRead];


                    comPort.Read(rawMessage, 0, rawMessage.Length);


                    this.observer.dataReceived(rawMessage);
                }
                
            }
            catch (Exception ex)
            {
                // Errors are logged and not passed on, so a waiting sender notices only through
                // its timeout.
                Log.Write(StringTable.GetString135() + ex.Message);
            }


       }





        public int deinitDevice()
        {
            try
            {


                // serialPort is not set to null here. A later send therefore reaches Write on a
                // closed port and fails with the wrapped exception, not with the null-port
                // message.
                this.serialPort.Close();
                this.serialPort.Dispose();
                this.connected = false;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

            return 0;
        }






        /// <summary>
        /// Returns 0 on success and throws otherwise. This implementation never returns a nonzero
        /// status.
        /// </summary>
        public int send(string writeString)
        {
            try
            {
                if (this.serialPort == null)
                {
                    throw new Exception(StringTable.GetString136());
                }


                this.serialPort.Write(writeString);

            }
            catch (Exception e)
            {
                throw new Exception(StringTable.GetString137() + e.Message);
            }

            return 0;
        }







        public int send(byte[] rawBytes)
        {
            try
            {
                if (this.serialPort == null)
                {
                    throw new Exception(StringTable.GetString136());
                }



                this.serialPort.Write(rawBytes, 0, rawBytes.Length);
            }
            catch (Exception e)
            {
                throw new Exception(StringTable.GetString137() + e.Message);
            }

            return 0;
        }






        public void setObserver(IObserver myObserver)
        {
            this.observer = myObserver;
        }


        public bool IsConnected()
        {
            return this.connected;
        }

    }


}
