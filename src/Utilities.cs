using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace WDActivation
{
    /// <summary>
    /// Two schemes live here. Valcodes use raw modular exponentiation with the private key and are
    /// read back with the public key. Serials are encrypted to the public key with OAEP and read
    /// back with the private key.
    /// </summary>
    public static class Utilities
    {
        // The input data will be encrypted by the private key.
        // This method should be used server-side.
        public static string GenerateValcode(string data, string xmlPrivateKey)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xmlPrivateKey);

            // Append the timestamp
            double utcTimeInterval = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Decoders split on the first "$$$", so data must not itself contain "$$$". The suffix
            // is seconds since the Unix epoch in invariant culture.
            data += "$$$" + utcTimeInterval.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Convert string to UTF-8 byte array
            byte[] byteArray = Encoding.GetEncoding("utf-8").GetBytes(data);

            // Convert byte array to bigint
            BigInteger plainText = new BigInteger(byteArray);

            // Extract the private exponent and modulus
            RSAParameters rsaParameters = rsa.ExportParameters(true);

            BigInteger privateExponent = new BigInteger(rsaParameters.D);
            BigInteger theModulus = new BigInteger(rsaParameters.Modulus);

            BigInteger cipherValue = plainText.modPow(privateExponent, theModulus);

            // Convert bigint back to byte array.
            byte[] encryptedData = cipherValue.getBytes();

            // Convert the encrypted byte array to Base64 string.
            return (Convert.ToBase64String(encryptedData));
        }

        // The input data will be decrypted by the public key.
        // This method can be used server or client side.
        public static int DecodeValcode(string cipher, string xmlPublicKey, out string data)
        {
            // Returns 0 with data set, -2 for a wrong length, a missing delimiter or a stale
            // timestamp, and -1 for any exception. data stays null on every failure.
            data = null;

            try
            {
                byte[] encryptedData = Convert.FromBase64String(cipher);

                // 256 bytes is the size of a 2048-bit modulus, the key size CreateNewRSAPair
                // produces.
                if (encryptedData.Length != 256)
                {
                    // Invalid or incompatible data.
                    return -2;
                }

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlPublicKey);

                RSAParameters rsaParameters = rsa.ExportParameters(false);

                BigInteger theModulus = new BigInteger(rsaParameters.Modulus);
                BigInteger publicExponent = new BigInteger(rsaParameters.Exponent);

                BigInteger cipherValue = new BigInteger(encryptedData);
                BigInteger plainValue = cipherValue.modPow(publicExponent, theModulus);

                // Convert the decrypted bigint back to byte array.
                byte[] plainData = plainValue.getBytes();

                // Get the string back from the decrypted data.
                string decryptedString = Encoding.UTF8.GetString(plainData);

                // Get the location of the delimiter.
                int pos = decryptedString.IndexOf("$$$");
                if (pos == -1)
                {
                    return -2;
                }

                if ((pos + 3) > decryptedString.Length)
                {
                    return -2;
                }

                // An empty or non-numeric timestamp throws here and the catch turns it into -1,
                // not -2.
                double validatedTimeInterval = double.Parse(decryptedString.Substring(pos + 3), System.Globalization.CultureInfo.InvariantCulture);
                double timeQueried = double.Parse(((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

                // Reject data whose timestamp is more than 12 hours off.
                if (Math.Abs(timeQueried - validatedTimeInterval) > 43200d)
                {
                    return -2;
                }

                // Only the text before the first delimiter is returned. The timestamp is dropped.
                data = decryptedString.Substring(0, pos);
                return 0;

            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static string GenerateEncryptedSerial(string data, string xmlPublicKey)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xmlPublicKey);

            // Append the timestamp
            double utcTimeInterval = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            data += "$$$" + utcTimeInterval.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Convert string to UTF-8 byte array
            byte[] byteArray = Encoding.GetEncoding("utf-8").GetBytes(data);

            // Use OAEP (last param).  For PKCS1, use false.
            byte[] encryptedData = rsa.Encrypt(byteArray, true);

            // Convert the byte array to Base64 string.
            return (Convert.ToBase64String(encryptedData));
        }

        /// <summary>
        /// Same return contract as DecodeValcode: 0 on success, -2 for bad shape or age, -1 for any
        /// exception.
        /// </summary>
        public static int DecodeEncryptedSerial(string cipher, string xmlPrivateKey, out string data)
        {
            data = null;

            try
            {
                byte[] encryptedData = Convert.FromBase64String(cipher);

                if (encryptedData.Length != 256)
                {
                    // Invalid or incompatible data.
                    return -2;
                }

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlPrivateKey);

                // Use OAEP (last param).  For PKCS1, use false.
                byte[] plainData = rsa.Decrypt(encryptedData, true);

                // Get the string back from the decrypted data.
                string decryptedString = Encoding.UTF8.GetString(plainData);

                // Get the location of the delimiter.
                int pos = decryptedString.IndexOf("$$$");
                if (pos == -1)
                {
                    return -2;
                }

                if ((pos + 3) > decryptedString.Length)
                {
                    return -2;
                }

                double validatedTimeInterval = double.Parse(decryptedString.Substring(pos + 3), System.Globalization.CultureInfo.InvariantCulture);
                double timeQueried = double.Parse(((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

                // Reject data whose timestamp is more than 12 hours off.
                if (Math.Abs(timeQueried - validatedTimeInterval) > 43200d)
                {
                    return -2;
                }

                data = decryptedString.Substring(0, pos);
                return 0;

            }
            catch (Exception)
            {
                return -1;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "Existing API signature.")]
        public static string [] CreateNewRSAPair()
        {
            // Index 0 holds the private key XML and index 1 the public one. Only index 1 may be
            // shipped to clients.
            RSA rsa = new RSACryptoServiceProvider(2048);
            return new string[] { rsa.ToXmlString(true), rsa.ToXmlString(false) };
        }
    }
}
