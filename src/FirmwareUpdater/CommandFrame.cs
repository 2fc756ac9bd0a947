/*
 * Represents one comma-separated device frame, made of message type, CRC, command code, timestamp,
 * error code and a trailing payload. Incoming text goes through the string constructor, which
 * resets every field and then fills the fields by position in Parse. Outgoing frames are built
 * with the numeric constructors or the setters and turned into text by ToFrameString.
 * ToFrameString recomputes the CRC from the payload alone with a bitwise CRC-16 and inserts the
 * current system time. As a result, the crc and timestamp set on a frame before sending are not
 * what goes on the wire.
 */
using App.Strings;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;



namespace FirmwareUpdater {


    class CommandFrame
    {


        private int messageType;
        private int crc;
        private int commandCode;
        /// <summary>
        /// Filled only by Parse or SetTimestamp. ToFrameString ignores this field.
        /// </summary>
        private String timestamp;
        private int errorCode;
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



        /// <summary>
        /// This constructor does not call ResetFields, so timestamp and payload stay null until
        /// set. PerformHandshake sets the payload before it calls ToFrameString.
        /// </summary>
        public CommandFrame()
        {

        }

        public CommandFrame(string stringToParse)
        {
            this.ResetFields();
            this.Parse(stringToParse);
        }



        public CommandFrame(int messageType, int commandCode)
        {
            this.ResetFields();

            this.messageType = messageType;

            this.commandCode = commandCode;

            this.errorCode = 0;
        }




        public CommandFrame(int messageType, int commandCode, string payload)
        {
            this.ResetFields();
            this.messageType = messageType;

            this.commandCode = commandCode;
            this.payload = payload;
            this.errorCode = 0;
        }






        /// <summary>
        /// Gives every field a known value before parsing. A parsed frame with fewer than six
        /// fields keeps zero or the StringTable default for each field it lacks.
        /// </summary>
        public void ResetFields()
        {
            this.messageType = 0;
            this.crc = 0;
            this.commandCode = 0;
            this.timestamp = StringTable.GetString0();
            this.errorCode = 0;
            this.payload = StringTable.GetString0();
        }





        private void Parse(String stringToParse)
        {

            // Fields are positional and are not trimmed. A non-numeric entry at index 0, 1, 2 or 4
            // makes Convert.ToInt32 throw, and the exception reaches whoever constructed the
            // frame.
            string[] messageArray = stringToParse.Split(new char[] {
                ','
            });

            for (int i = 0; i < messageArray.Length; i++)
            {


                switch (i)
                {


                    case 0:

                        this.SetMessageType(Convert.ToInt32(messageArray[i]));

                        break;

                    case 1:

                        this.SetCrc(Convert.ToInt32(messageArray[i]));

                        break;

                    case 2:

                        this.SetCommandCode(Convert.ToInt32(messageArray[i]));

                        break;

                    case 3:

                        this.SetTimestamp(messageArray[i]);

                        break;

                    case 4:

                        this.SetErrorCode(Convert.ToInt32(messageArray[i]));

                        break;
                    case 5:
                        // The payload may itself contain commas, so every piece from index 5 on is
                        // rejoined. For example, "2,0,7,t,0,a,b" gives a payload of a,
                        // Utils.SEPERATOR, b. The outer loop keeps running after this case, but
                        // indexes above 5 match no case.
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


            // The CRC covers only the payload and overwrites whatever SetCrc or Parse stored, so
            // the value sent always matches the current payload.
            this.crc = this.ComputeCrc(this.payload);


            // Each call inserts a fresh Utils.getSystemTimeStamp(), so two calls on the same frame
            // can give different strings.
            return this.messageType.ToString() + Utils.SEPERATOR +
                this.crc.ToString() + Utils.SEPERATOR +
                this.commandCode.ToString() + Utils.SEPERATOR +
                Utils.getSystemTimeStamp() + Utils.SEPERATOR +
                this.errorCode.ToString() + Utils.SEPERATOR +
                this.payload;
        }





        public int GetMessageType()
        {
            return this.messageType;
        }




        public void SetMessageType(int messageType)
        {
            this.messageType = messageType;
        }





        public int GetCrc()
        {
            return this.crc;
        }




        public void SetCrc(int crc)
        {
            this.crc = crc;
        }





        public int GetCommandCode()
        {
            return this.commandCode;
        }




        public void SetCommandCode(int commandCode)
        {
            this.commandCode = commandCode;
        }




        public String GetTimestamp()
        {
            return this.timestamp;
        }

        public void SetTimestamp(String timestamp)
        {
            this.timestamp = timestamp;
        }



        public int GetErrorCode()
        {
            return this.errorCode;
        }



        public void SetErrorCode(int errorCode)
        {
            this.errorCode = errorCode;
        }



        public String GetPayload()
        {
            return this.payload;
        }




        public void SetPayload(String payload)
        {
            this.payload = payload;
        }






        /// <summary>
        /// Reads the text from CalculateCrc16 back as base-16. If the payload is null,
        /// UTF8.GetBytes throws, and that exception or a parse failure is swallowed so that 0 is
        /// used as the CRC.
        /// </summary>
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
                    // Each byte is fed from bit 7 down to bit 0. The polynomial is XORed in when
                    // bit 15 of the register differs from the incoming bit. For an empty payload
                    // no bit is processed, so the register keeps the starting value 0x7B passed by
                    // ComputeCrc.
                    bool currentBit = ((value >> (7 - j)) & 1) == 1;
                    bool highOrderBit = ((initValue >> 15) & 1) == 1;
                    // Shifting lets bits above 15 build up in the int. They never affect the
                    // bit-15 test, and the mask after the loop discards them.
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
            
            // Prepends StringTable.GetString99() until the text is four characters long. A value
            // that already has four characters is left unchanged.
            for (int i2 = 0; i2 < 4 - crcLength; i2++)
            {
                crcCalulated = StringTable.GetString99() + crcCalulated;
            }

            return crcCalulated;
        }
    }
}
