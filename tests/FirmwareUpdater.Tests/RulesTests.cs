/*
 * Checks two building blocks without the serial line fixture: that CommandFrame reads back what it
 * writes, CRC included, and that AesCipher opens only what it sealed.
 */
using FirmwareUpdater;
using L1_Firmware_Update_Tool.App_Code.Configuration;
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CommandFrameParsesBackWhatItWrites()
        {
            // The payload holds commas, the field separator, yet must come back whole; a frame
            // built without an error code parses to 0.
            CommandFrame parsed = new CommandFrame(new CommandFrame(2, Utils.GET_FIRMWARE_VERSION, "1.0.0,beta,2").ToFrameString());

            Assert.Equal(2, parsed.GetMessageType());
            Assert.Equal(Utils.GET_FIRMWARE_VERSION, parsed.GetCommandCode());
            Assert.Equal(0, parsed.GetErrorCode());
            Assert.Equal("1.0.0,beta,2", parsed.GetPayload());

            // Pins the CRC of a fixed frame and checks that changing one payload digit changes it.
            Assert.Equal(0x5760, new CommandFrame(new CommandFrame(2, 1, "123456789").ToFrameString()).GetCrc());
            Assert.NotEqual(0x5760, new CommandFrame(new CommandFrame(2, 1, "123456780").ToFrameString()).GetCrc());
        }


        [Fact]
        public void AesCipherOpensOnlyWhatItSealedUnderTheSameKey()
        {
            byte[] key = Utils.getAESKey();
            byte[] iv = RandomNumberGenerator.GetBytes(12);
            byte[] tag = RandomNumberGenerator.GetBytes(16);
            byte[] sealedData = Convert.FromBase64String(AesCipher.Encrypt(Encoding.UTF8.GetBytes("2,0,2,x,0,1.0.0"), key, iv, tag));

            Assert.Equal("2,0,2,x,0,1.0.0", AesCipher.Decrypt(sealedData, key, iv, tag));
            // ThrowsAny also accepts subclasses of CryptographicException, such as the tag
            // mismatch error AesGcm raises.
            Assert.ThrowsAny<CryptographicException>(() => AesCipher.Decrypt(sealedData, Utils.getAESKey(), iv, tag));

            sealedData[0] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => AesCipher.Decrypt(sealedData, key, iv, tag));
        }
    }
}
