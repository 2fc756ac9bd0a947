/*
 * Runs request and reply exchanges with one device through an ICommunicator and registers itself
 * as that communicator's observer. Initialize opens the port and, for PB1000 devices, runs a
 * handshake that creates the session key. The send methods then write a request and poll shared
 * flags until the receive callback delivers a reply through a dataReceived overload, or until a
 * configured timeout passes. Text frames other than the handshake are encrypted on the way out.
 * Replies are decrypted once a session key exists.
 */
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using App.Strings;
using System;
using System.Configuration;
using System.Threading;

namespace FirmwareUpdater {


    class DeviceHandler: IObserver
    {

        /// <summary>
        /// Set true only by a successful Initialize. Shutdown clears it, and so does an exception
        /// in either send method. SendBinaryAndWait stops waiting as soon as it becomes false.
        /// </summary>
        private bool devicePortStatus;
        /// <summary>
        /// Written by the communicator's receive callback and polled by the send methods, so it
        /// links two threads. Each send clears it before writing and again after waiting.
        /// </summary>
        private bool deviceResponseFlag;
        private bool messageSentFlag;

        private string responseMessage = StringTable.GetString0();
        private string portName = StringTable.GetString0();
        /// <summary>
        /// Stays null until PerformHandshake runs. Whether it is null decides if
        /// dataReceived(string) parses the reply as plaintext or decrypts it first.
        /// </summary>
        private byte[] sessionKey;
        private byte[] rawResponseMessage;
        /// <summary>
        /// The IV and tag bytes are also cut from this path, and GetIvSource returns it. The path
        /// must be at least 16 UTF-8 bytes long, or the Array.Copy calls in the send and receive
        /// paths throw.
        /// </summary>
        private string firmwareFilePath = StringTable.GetString0();

        private ICommunicator communicator;
        private DeviceMode deviceType = DeviceMode.UNKNOWN;


        public DeviceHandler(ICommunicator myCommunicator, string portName, string firmwareFile, DeviceMode deviceMode)
        {
            this.communicator = myCommunicator;
            this.portName = portName;

            this.firmwareFilePath = firmwareFile;

            // Replies reach this handler only through this observer link, so the link must exist
            // before Initialize sends the handshake.
            this.communicator.setObserver(this);


            this.deviceType = deviceMode;

        }






        /// <summary>
        /// Returns 0 on success, or the nonzero status from opening the port or from the handshake.
        /// Device types other than PB1000 are ready as soon as the port opens. Any exception is
        /// rethrown as a plain Exception that keeps only the message.
        /// </summary>
        public int Initialize()
        {

            try
            {
                int openPorStatus = this.communicator.initDevice(this.portName);

                if (openPorStatus != 0)
                {
                    return openPorStatus;
                }

                if (this.deviceType == DeviceMode.PB1000)
                {
                    int initConnectionStatus = this.PerformHandshake();

                    if (initConnectionStatus != 0)
                    {
                        // A failed handshake clears the key, so later string replies are parsed as
                        // plaintext again.
                        this.devicePortStatus = false;
                        this.sessionKey = null;

                        return initConnectionStatus;
                    }
                }

                this.devicePortStatus = true;

                return 0;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

        }










        private int PerformHandshake()
        {
            int status = -1;
            CommandFrame myRequest = new CommandFrame();






            // The key is stored before the request goes out, so the device's handshake reply is
            // already decrypted by dataReceived(string).
            this.sessionKey = Utils.getAESKey();

            if (this.sessionKey == null)
            {
                return status;
            }

            myRequest.SetMessageType(1);
            myRequest.SetCrc(0);
            myRequest.SetCommandCode(Utils.HANDSHAKE);
            myRequest.SetPayload(Convert.ToBase64String(this.sessionKey));


            string response = this.SendFrameAndWait(myRequest.ToFrameString(), true);


            // An empty reply covers a timeout, a send failure and any parse or decrypt error in
            // dataReceived.
            if (response == null || response == StringTable.GetString0())
            {
                return status;
            }

            CommandFrame deviceHandshakeResponse = new CommandFrame(response);

            // Success needs the HANDSHAKE command code echoed back with error code 0. Any other
            // reply leaves the status at -1.
            if (deviceHandshakeResponse.GetCommandCode() == Utils.HANDSHAKE && deviceHandshakeResponse.GetErrorCode() == 0)
            {
                status = 0;
            }

            return status;
        }



        public int Shutdown()
        {

            try
            {


                int cLosePortStatus = this.communicator.deinitDevice();


                if (cLosePortStatus != 0)
                {
                    return cLosePortStatus;
                }



                this.devicePortStatus = false;

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

            return 0;
        }






        public byte[] SendBinaryAndWait(byte[] request)
        {
            try
            {
                this.messageSentFlag = true;
                this.deviceResponseFlag = false;
                this.rawResponseMessage = null;


                if (this.communicator.send(request) != 0)
                {

                    this.messageSentFlag = false;
                    return null;
                }


                // The timeout in seconds comes from app settings. A missing key throws, and the
                // outer catch then marks the handler not ready.
                var stopTime = DateTime.Now.AddSeconds(Convert.ToInt32(ConfigurationManager.AppSettings[StringTable.GetString30()].ToString()));

                // Ends when a reply arrives, when the timeout passes, or when the handler stops
                // being ready. On a timeout the result is null, because rawResponseMessage was
                // cleared above.
                while (!this.deviceResponseFlag && this.devicePortStatus)
                {
                    try
                    {
                        Thread.Sleep(10);

                        if (DateTime.Now > stopTime)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                this.deviceResponseFlag = false;

                this.messageSentFlag = false;


                return this.rawResponseMessage;
            }
            catch (Exception e)
            {
                this.messageSentFlag = false;
                this.devicePortStatus = false;
                throw new Exception(e.Message);
            }
        }






        public String SendFrameAndWait(string requestMessage, bool waitForResponse)
        {



            try
            {

                // The request is parsed only to read its command code, so it must be a well-formed
                // frame string.
                CommandFrame myrequest = new CommandFrame(requestMessage);


                if (myrequest.GetCommandCode() == Utils.HANDSHAKE)
                {

                    requestMessage = PlainEncoder.Encode(System.Text.Encoding.UTF8.GetBytes(requestMessage));
                }
                else
                {

                    // The IV and tag are derived here the same way as in dataReceived(string).
                    // Both places must stay the same for replies to decrypt.
                    byte[] ivBytes = new byte[12];
                    byte[] tagBytes = new byte[16];

                    byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(this.firmwareFilePath);

                    Array.Copy(pathBytes, pathBytes.Length - 12, ivBytes, 0, 12);
                    Array.Copy(pathBytes, pathBytes.Length - 16, tagBytes, 0, 16);


                    requestMessage = AesCipher.Encrypt(System.Text.Encoding.UTF8.GetBytes(requestMessage), this.sessionKey, ivBytes, tagBytes);
                }



                // Utils.EOF_NEWLINE ends the frame. The text receiver in SerialCommunicator
                // likewise splits incoming data at byte 10.
                requestMessage += Utils.EOF_NEWLINE;

                this.deviceResponseFlag = false;
                // Cleared before sending so that a stale reply is not returned. When
                // waitForResponse is false, the method returns this empty value unless a reply
                // arrived during the send.
                this.responseMessage = StringTable.GetString0();

                if (this.communicator.send(requestMessage) != 0)
                {
                    this.messageSentFlag = false;
                    return StringTable.GetString0();
                }







                var timeout = Convert.ToInt32(ConfigurationManager.AppSettings[StringTable.GetString30()].ToString());
                var startTime = DateTime.Now;
                var stopTime = startTime.AddSeconds(timeout);




                // startTime is refreshed on every pass, so the loop ends once the clock reaches
                // stopTime. For a configured value of 5, that is about 5 seconds after sending.
                while (!this.deviceResponseFlag && waitForResponse)
                {
                    try
                    {
                        Thread.Sleep(10);

                        if (stopTime > startTime)
                        {
                            startTime = DateTime.Now;
                        }
                        else
                        {
                            break;
                        }

                    }
                    catch (Exception)
                    {
                    }
                }

                this.deviceResponseFlag = false;

                this.messageSentFlag = false;


                return this.responseMessage;
            }
            catch (Exception e)
            {
                this.messageSentFlag = false;
                this.devicePortStatus = false;
                throw new Exception(e.Message);
            }
        }






        /// <summary>
        /// Called on the communicator's receive thread, once per complete line. Only frames with
        /// message type 2 release a waiting sender. Other frames leave the flag unset, so the
        /// sender keeps waiting.
        /// </summary>
        public void dataReceived(string responseMessage)
        {

            try
            {

                CommandFrame myResponseMessage = null;

                if (this.sessionKey == null)
                {



                    myResponseMessage = new CommandFrame(responseMessage);


                    if (myResponseMessage.GetMessageType() == 2)
                    {
                        this.responseMessage = responseMessage;
                        this.deviceResponseFlag = true;
                    }
                }
                else
                {




                    byte[] ivBytes = new byte[12];
                    byte[] tagBytes = new byte[16];

                    byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(this.firmwareFilePath);

                    Array.Copy(pathBytes, pathBytes.Length - 12, ivBytes, 0, 12);
                    Array.Copy(pathBytes, pathBytes.Length - 16, tagBytes, 0, 16);


                    // Encrypted replies arrive as Base64 text. The decrypted frame is stored even
                    // when its type is not 2, but the flag is raised only for type 2.
                    this.responseMessage = AesCipher.Decrypt(System.Convert.FromBase64String(responseMessage), this.sessionKey, ivBytes, tagBytes);


                    myResponseMessage = new CommandFrame(this.responseMessage);

                    if (myResponseMessage.GetMessageType() == 2)
                    {
                        this.deviceResponseFlag = true;
                    }
                }
            }
            catch (Exception)
            {
                // Any parse, Base64 or decrypt failure wakes the sender with an empty reply, which
                // callers treat as no response.
                this.deviceResponseFlag = true;
                this.responseMessage = StringTable.GetString0();
            }
        }









        public void dataReceived(byte[] responseMessage)
        {
            try
            {

                // Any chunk wakes the sender. If a second chunk arrives before the sender reads
                // the first, it replaces the stored bytes.
                this.deviceResponseFlag = true;

                this.rawResponseMessage = new byte[responseMessage.Length];

                for (int i = 0; i < responseMessage.Length; i++)
                {
                    this.rawResponseMessage[i] = responseMessage[i];
                }
            }
            catch (Exception)
            {
                this.deviceResponseFlag = true;
                this.rawResponseMessage = null;
            }
        }







        public bool IsReady()
        {
            return this.devicePortStatus;
        }




        /// <summary>
        /// True only from the start of SendBinaryAndWait, or from a failed send in
        /// SendFrameAndWait, until the wait ends. SendFrameAndWait never sets it true itself.
        /// </summary>
        public bool IsBusy()
        {
            return this.messageSentFlag;
        }



        public string getDeviceModel()
        {
            return this.deviceType.ToString();
        }


        /// <summary>
        /// Returns the firmware file path, which also serves as the IV source. DeviceSession passes
        /// it on as the device key.
        /// </summary>
        public string GetIvSource()
        {
            return this.firmwareFilePath;
        }



        public DeviceMode GetDeviceMode()
        {
            return this.deviceType;
        }
    }
}
