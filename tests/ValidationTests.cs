/*
 * Tests the licence-token decoder and the RSA helpers of Utilities, using two key pairs made once
 * for the whole class. Index 0 of a pair is passed as the key that makes a valcode or decodes a
 * serial, and index 1 as the key that decodes a valcode or makes a serial. The tests check that
 * valcodes decode only with their own pair, that serials round-trip, and that AuthenticateServer
 * refuses responses without a valid valcode.
 */
using System;
using WDActivation;
using Xunit;

namespace WDActivation.Tests
{
    public class ValidationTests
    {
        // Mono takes seconds to make a 2048-bit pair
        private static readonly string[] Pair = Utilities.CreateNewRSAPair();
        private static readonly string[] OtherPair = Utilities.CreateNewRSAPair();

        [Fact]
        public void LicenseTokenIsRefused()
        {
            Assert.Equal(-1, Validation.DecodeLicenseToken("ABCDE-FGHIJ"));
            Assert.Equal(-1, Validation.DecodeLicenseToken("AAAAA-AA1AA-AAAAA"));
            Assert.Equal(-1, Validation.DecodeLicenseToken("AAAAA-AAAAA-AAAAB"));
        }

        [Fact]
        public void ValcodeDecodesWithItsPairOnly()
        {
            string cipher = Valcode("ABCDE", Pair[0]);
            string data;

            Assert.Equal(0, Utilities.DecodeValcode(cipher, Pair[1], out data));
            Assert.Equal("ABCDE", data);

            byte[] changed = Convert.FromBase64String(cipher);
            // Flipping bits of one byte inside the 256-byte cipher must make decoding fail with a
            // non-zero result.
            changed[100] ^= 0x55;
            Assert.NotEqual(0, Utilities.DecodeValcode(Convert.ToBase64String(changed), Pair[1], out data));
            // A cipher of 128 bytes, not 256, gives -2.
            Assert.Equal(-2, Utilities.DecodeValcode(Convert.ToBase64String(new byte[128]), Pair[1], out data));
            // A valcode made with Pair cannot be decoded with the other pair's key.
            Assert.NotEqual(0, Utilities.DecodeValcode(cipher, OtherPair[1], out data));
        }

        [Fact]
        public void SerialDecodesBack()
        {
            string data;

            Assert.Equal(0, Utilities.DecodeEncryptedSerial(Utilities.GenerateEncryptedSerial("SN-12345", Pair[1]), Pair[0], out data));
            Assert.Equal("SN-12345", data);
        }

        [Fact]
        public void ServerWithoutValidValcodeIsRefused()
        {
            Validation.ValCodeResponse noValcode = new Validation.ValCodeResponse() { ResultCode = "100" };
            // A success code with no valcode, or with a valcode from the wrong pair, must both be
            // refused.
            Validation.ValCodeResponse otherKey = new Validation.ValCodeResponse() { ResultCode = "100", ValCode = Valcode("ABCDE", OtherPair[0]) };

            Assert.False(Validation.AuthenticateServer(ActivationResultCode.ActivateSuccess, noValcode));
            Assert.False(Validation.AuthenticateServer(ActivationResultCode.ActivateSuccess, otherKey));
        }

        // GenerateValcode drops leading zero bytes, and DecodeValcode takes only 256-byte ciphers.
        private static string Valcode(string data, string privateKey)
        {
            string cipher;
            do
            {
                // When the RSA result's top byte is zero, getBytes drops it and the cipher comes
                // out as 255 bytes or fewer. The loop retries until the cipher is exactly 256
                // bytes.
                cipher = Utilities.GenerateValcode(data, privateKey);
            }
            while (256 != Convert.FromBase64String(cipher).Length);

            return cipher;
        }
    }
}
