/*
 * Provides the firmware update steps on top of a DeviceHandler that uses a serial communicator.
 * These steps cover connecting, reading the firmware version, sending the update command, polling
 * a status byte and exchanging XML management messages. Device calls build CommandFrame strings
 * and send them through DeviceHandler. QueryVersion and RequestFirmwareUpdate instead send a
 * ManagementRequest and deserialize a PBMgtRes reply. BuildFirmwarePackage reads two files into a
 * Base64 package, VerifyChecksum compares its checksum with the one reported in a management
 * reply, and IsUpdateRequired combines that check with a version comparison.
 */
using L1_Firmware_Update_Tool.App_Code.BusinessObject;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using App.Strings;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;


namespace FirmwareUpdater
{
    class DeviceSession
    {
        private DeviceHandler deviceHandler;
        /// <summary>
        /// Every handler this session creates uses this one communicator, including the handlers
        /// made by Connect.
        /// </summary>
        private ICommunicator communicator = new SerialCommunicator();


        /// <summary>
        /// The status returned by Initialize is ignored here. A failed handshake therefore leaves a
        /// session whose IsConnected returns false, rather than throwing.
        /// </summary>
        public DeviceSession(string portName, string firmwareFile, DeviceMode deviceMode)
        {
            try
            {

                this.deviceHandler = new DeviceHandler(this.communicator, portName, firmwareFile, deviceMode);

                this.deviceHandler.Initialize();

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }




        /// <summary>
        /// Replaces the current handler with a new one on the same communicator and returns
        /// Initialize's status, which is 0 on success.
        /// </summary>
        public int Connect(string portName, string firmwareFile, DeviceMode deviceMode)
        {
            int result = -1;


            try
            {

                this.deviceHandler = new DeviceHandler(this.communicator, portName, firmwareFile, deviceMode);

                result = this.deviceHandler.Initialize();

            }
            catch(Exception e)
            {
                throw new Exception(e.Message);
            }
            
            return result;
        }




        public int Disconnect()
        {
            return this.deviceHandler.Shutdown();
        }




        /// <summary>
        /// Parses a full reply frame and returns everything from its sixth comma-separated field
        /// on.
        /// </summary>
        private String ExtractPayload(string message)
        {
            CommandFrame myMessege = new CommandFrame(message);
            myMessege.GetErrorCode();

            return myMessege.GetPayload();
        }



        public DeviceInfo ReadFirmwareVersion()
        {

            DeviceInfo myDeviceInfo = null;

            string response = StringTable.GetString0();

            try
            {
                response = this.deviceHandler.SendFrameAndWait(new CommandFrame(1, Utils.GET_FIRMWARE_VERSION).ToFrameString(), true);

                // An empty reply means a timeout, a send failure or a reply that could not be
                // read.
                if (response == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString80());
                }

                response = this.ExtractPayload(response);


                // A payload equal to StringTable.GetString81() means the device reports no
                // firmware version. In that case the flag is set and null is returned instead of a
                // DeviceInfo.
                if(response == StringTable.GetString81())
                {
                    AppFlags.noFirmwareVersion = true;
                    return myDeviceInfo;

                }
                else
                {
                    AppFlags.noFirmwareVersion = false;
                }


                myDeviceInfo = new DeviceInfo();
                myDeviceInfo.fmversion = response;
                myDeviceInfo.model = StringTable.GetString22();

                return myDeviceInfo;

            }
            catch (Exception e)
            {
                // Every failure, including the empty-reply case above, is logged and replaced by
                // one generic message.
                Log.Write(e.Message);
                throw new Exception(StringTable.GetString82());
            }
        }




        public void UpdateFirmware()
        {
            try
            {
                // Sent without waiting, so the method returns right after the frame is written,
                // with no reply checked.
                this.deviceHandler.SendFrameAndWait(new CommandFrame(1, Utils.UPDATE_FIRMWARE).ToFrameString(), false);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }




        public int GetStatusCode()
        {

            byte[] bData = new byte[1];

            // The request is a single raw byte with value 17, and the first byte of the reply is
            // returned as the status.
            bData[0] = 17;

            try
            {
                byte[] response = this.deviceHandler.SendBinaryAndWait(bData);

                // Null means a timeout, or that the handler became not ready. An empty reply array
                // would fail at response[0] instead.
                if (response == null)
                {
                    throw new Exception(StringTable.GetString83());
                }

                return response[0];

            }
            catch(Exception e)
            {
                throw new Exception(e.Message);
            }
        }


        public PBMgtRes QueryVersion()
        {

            PBMgtRes myResponsePBMgtRes = null;
            

            try
            {

                ManagementRequest myRequest = new ManagementRequest(Utils.MGT_REQ_GETVERSION, this.deviceHandler.getDeviceModel(), this.deviceHandler.GetIvSource());


                string message = myRequest.Send();


                if (message == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString84());
                }


                XmlSerializer serializer = new XmlSerializer(typeof(PBMgtRes));

                using (TextReader reader = new StringReader(message))
                {

                    myResponsePBMgtRes = (PBMgtRes)serializer.Deserialize(reader);


                    if (myResponsePBMgtRes == null)
                    {
                        throw new Exception(StringTable.GetString85());
                    }

                    // A nonzero errCode throws errMsg here, but the outer catch logs it and throws
                    // GetString86(). Callers therefore see only the generic message.
                    if (myResponsePBMgtRes.errCode != 0)
                    {
                        throw new Exception(myResponsePBMgtRes.errMsg);
                    }
                    

                    return myResponsePBMgtRes;
                }

            }
            catch (Exception e)
            {
                Log.Write(e.Message);
                throw new Exception(StringTable.GetString86());
            }


        }

        public PBMgtRes BuildFirmwarePackage(string file)
        {

            PBMgtRes myResponsePBMgtRes = null;

            string encodedFirmware = StringTable.GetString0();
            string fmwFile = StringTable.GetString0();
            string fmwdatFile = StringTable.GetString0();



            try
            {


                if (!File.Exists(file))
                {
                    throw new Exception(StringTable.GetString87());
                }

                fmwFile = File.ReadAllText(file);

                if(fmwFile == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString38());
                }




                // The companion file path is made by replacing every occurrence of GetString17()
                // in the path with GetString36(). If the path contains none, the same file is read
                // twice.
                file = file.Replace(StringTable.GetString17(), StringTable.GetString36());



                fmwdatFile = File.ReadAllText(file);

                if (fmwdatFile == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString38());
                }

                // The package is the Base64 of the first file, then GetString88(), then the Base64
                // of the second file. VerifyChecksum hashes this exact string, so any change to
                // the layout changes the checksum.
                encodedFirmware = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fmwFile)) + StringTable.GetString88() + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fmwdatFile));


                myResponsePBMgtRes = new PBMgtRes();

                myResponsePBMgtRes.data = new PBMgtResData();

                myResponsePBMgtRes.data.Firmware = encodedFirmware;

                        
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
                throw new Exception(StringTable.GetString89());
            }

            return myResponsePBMgtRes;



        }



        public PBMgtRes RequestFirmwareUpdate()
        {

            PBMgtRes myResponsePBMgtRes = null;
            string message = StringTable.GetString0(); 

            try
            {

                int timeout = 0;



                // GetDeviceKey returns the firmware file path, the same value that QueryVersion
                // passes through GetIvSource.
                ManagementRequest myRequest = new ManagementRequest(Utils.MGT_REQ_UPDATE_FIRMWARE, this.GetDeviceModel(), this.GetDeviceKey(), timeout);


                message = myRequest.Send();

                if (message != StringTable.GetString0())
                {

                    XmlSerializer serializer = new XmlSerializer(typeof(PBMgtRes));

                    using (TextReader reader = new StringReader(message))
                    {

                        myResponsePBMgtRes = (PBMgtRes)serializer.Deserialize(reader);

                        if (myResponsePBMgtRes == null)
                        {
                            throw new Exception(StringTable.GetString90());
                        }

                        if (myResponsePBMgtRes.errCode != 0)
                        {
                            throw new Exception(myResponsePBMgtRes.errMsg);
                        }


                        return myResponsePBMgtRes;
                    }
                }

                // An empty reply and every caught failure, including a nonzero errCode, end with
                // the same GetString33() message, so errMsg never reaches the caller.
                throw new Exception(StringTable.GetString33());

            }
            catch (Exception)
            {
                throw new Exception(StringTable.GetString33());
            }
            
        }


        public bool IsConnected()
        {
            if (this.deviceHandler.IsReady())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true or throws. VerifyChecksum either returns true or throws, so a false result
        /// is never returned.
        /// </summary>
        public bool IsUpdateRequired(DeviceInfo deviceInfo, PBMgtRes respFromKiosk, PBMgtRes respFromPB)
        {

            bool upgradeFirmwareFlag = false;
            Version versionFromDevice = null;
            Version versionFromPB = null;

            try
            {
                

                if (this.VerifyChecksum(respFromKiosk, respFromPB))
                {
                    upgradeFirmwareFlag = true;
                }



                // With no DeviceInfo, as when ReadFirmwareVersion found no version, the checksum
                // match alone decides.
                if (deviceInfo != null)
                {

                
                    if (deviceInfo.fmversion == StringTable.GetString0())
                    {
                        throw new Exception(StringTable.GetString91());
                    }

                    if (respFromPB.data.FirmwareVersion == StringTable.GetString0())
                    {
                        throw new Exception(StringTable.GetString92());
                    }

                    // System.Version needs two to four numeric parts. A missing part counts as -1,
                    // so "1.2" compares lower than "1.2.0".
                    versionFromDevice = new Version(deviceInfo.fmversion);
                    versionFromPB = new Version(respFromPB.data.FirmwareVersion);

                    // An equal device version and a newer one both throw the same message, so only
                    // an older device version yields true.
                    if (versionFromDevice == versionFromPB)
                    {
                        throw new Exception(StringTable.GetString93());
                    }

                    if (versionFromDevice > versionFromPB)
                    {
                        throw new Exception(StringTable.GetString93());
                    }

                    if (versionFromDevice < versionFromPB)
                    {
                        upgradeFirmwareFlag = true;
                    }
                    else
                    {
                        throw new Exception(StringTable.GetString94());
                    }                    
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

            return upgradeFirmwareFlag;

        }



        public bool VerifyChecksum(PBMgtRes respFromKiosk, PBMgtRes respFromPB)
        {
            bool udpateFirmwareFlag = false;

            try
            {

                // The checksum covers the UTF-8 bytes of the Base64 package built by
                // BuildFirmwarePackage, not the raw files.
                string firmwareFileCheckSum = AesCipher.Checksum(System.Text.Encoding.UTF8.GetBytes(respFromKiosk.data.Firmware));

                if (firmwareFileCheckSum == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString95());
                }



                if (respFromPB.data.FirmwareChecksum == StringTable.GetString0())
                {
                    throw new Exception(StringTable.GetString96());
                }

                // This is an ordinal, case-sensitive comparison. A mismatch throws rather than
                // returning false.
                if (respFromPB.data.FirmwareChecksum.Equals(firmwareFileCheckSum))
                {
                    udpateFirmwareFlag = true;
                }
                else
                {
                    throw new Exception(StringTable.GetString97());
                }


            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }



            return udpateFirmwareFlag;

        }

        public string GetDeviceKey()
        {
            return this.deviceHandler.GetIvSource();
        }

        public string GetDeviceModel()
        {
            return this.deviceHandler.getDeviceModel();
        }

    }




}
