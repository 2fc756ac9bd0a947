using App.Strings;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;



namespace FirmwareUpdater {


    class CommandFrame
    {


        private int messageID;
        private int crc;
        private int deviceID;
        private String timestamp;
        private int substreamID;
        private String payload;


        public enum FrameKind
        {
            First = 0,
            FirstAlt = 1,
            Second = 2,
            SecondAlt = 3,
            Third = 4,
            ThirdAlt = 5,
        }


        public enum FrameStatus
        {
            First = 0,
            FirstAlt = 1,
            Second = 2,
            SecondAlt = 3,
            Third = 4,
        }



        public CommandFrame()
        {

        }

        public CommandFrame(string stringToParse)
        {
            this.ResetFields();
            this.Parse(stringToParse);
        }



        public CommandFrame(int messageID, int deviceID)
        {
            this.ResetFields();

            this.messageID = messageID;

            this.deviceID = deviceID;

            this.substreamID = 0;
        }




        public CommandFrame(int messageID, int deviceID, string payload)
        {
            this.ResetFields();
            this.messageID = messageID;

            this.deviceID = deviceID;
            this.payload = payload;
            this.substreamID = 0;
        }






        public void ResetFields()
        {
            this.messageID = 0;
            this.crc = 0;
            this.deviceID = 0;
            this.timestamp = StringTable.GetString0();
            this.substreamID = 0;
            this.payload = StringTable.GetString0();
        }





        private void Parse(String stringToParse)
        {

            string[] messageArray = stringToParse.Split(new char[] {
                ','
            });

            for (int i = 0; i < messageArray.Length; i++)
            {


                switch (i)
                {


                    case 0:

                        this.SetCommandCode(Convert.ToInt32(messageArray[i]));

                        break;

                    case 1:

                        this.SetCrc(Convert.ToInt32(messageArray[i]));

                        break;

                    case 2:

                        this.SetSequence(Convert.ToInt32(messageArray[i]));

                        break;

                    case 3:

                        this.SetLabel(messageArray[i]);

                        break;

                    case 4:

                        this.SetErrorCode(Convert.ToInt32(messageArray[i]));

                        break;
                    case 5:
                        String payloadString = StringTable.GetString0();

                        for (int j = i; j < messageArray.Length; j++)
                        {
                            if (j > 5)
                            {
                                payloadString += Utils.SEPERATOR;
                            }

                            payloadString += messageArray[j];
                        }

                        this.SetPayload(payloadString);
                        break;

                }


            }
        }



        public String ToFrameString()
        {


            this.crc = this.ComputeCrc(this.payload);


            string myMessage = this.messageID.ToString() + Utils.SEPERATOR +
                this.crc.ToString() + Utils.SEPERATOR +
                this.deviceID.ToString() + Utils.SEPERATOR +
                Utils.getSystemTimeStamp() + Utils.SEPERATOR +
                this.substreamID.ToString() + Utils.SEPERATOR +
                this.payload;

            return myMessage;
        }





        public int GetCommandCode()
        {
            return this.messageID;
        }




        public void SetCommandCode(int messageID)
        {
            this.messageID = messageID;
        }





        public int GetCrc()
        {
            return this.crc;
        }




        public void SetCrc(int crc)
        {
            this.crc = crc;
        }





        public int GetSequence()
        {
            return this.deviceID;
        }




        public void SetSequence(int deviceID)
        {
            this.deviceID = deviceID;
        }




        public String GetLabel()
        {
            return this.timestamp;
        }

        public void SetLabel(String timestamp)
        {
            this.timestamp = timestamp;
        }



        public int GetErrorCode()
        {
            return this.substreamID;
        }



        public void SetErrorCode(int substreamID)
        {
            this.substreamID = substreamID;
        }



        public String GetPayload()
        {
            return this.payload;
        }




        public void SetPayload(String payload)
        {
            this.payload = payload;
        }






        private int ComputeCrc(string message)
        {

            try
            {
                return Convert.ToInt32(this.CalculateCrc16(message, 0x1021, 0x7B, false), 16);
            }
            catch (Exception)
            {

            }

            return 0;
        }





        private String CalculateCrc16(string stringToEncode, Int32 polynomial, int initValue, bool reverse)
        {
            string crcCalulated;
            int[] intArray = new int[System.Text.Encoding.UTF8.GetBytes(stringToEncode).Length];

            int i = 0;

            foreach (Byte b in System.Text.Encoding.UTF8.GetBytes(stringToEncode))
            {
                intArray[i] = b;
                i++;
            }

    
            foreach (int value in intArray) {

                for (int j = 0; j < 8; j++)
                {
                    bool currentBit = ((value >> (7 - j)) & 1) == 1;
                    bool highOrderBit = ((initValue >> 15) & 1) == 1;
                    initValue <<= 1;

                    if (highOrderBit ^ currentBit)
                    {
                        initValue ^= polynomial;
                    }
                }
              }
	   

            initValue &= 65535;


            crcCalulated = initValue.ToString(StringTable.GetString98()).ToUpper();

            int crcLength = crcCalulated.Length;
            
            for (int i2 = 0; i2 < 4 - crcLength; i2++)
            {
                crcCalulated = StringTable.GetString99() + crcCalulated;
            }

            return crcCalulated;
        }
    }
}
