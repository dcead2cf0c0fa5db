/*
 * Holds a non-negative integer read from and written to big-endian byte arrays, for modular
 * exponentiation on System.Numerics.BigInteger. The byte[] constructor reverses the input into a
 * little-endian buffer with one spare byte, so the value is never read as negative. getBytes
 * reverses back and drops the sign byte and any other leading zeros, and modPow wraps its result
 * through the private constructor.
 */
using System;

namespace WDActivation
{
    /// <summary>
    /// Unsigned big-endian integer for the RSA arithmetic of Utilities, on System.Numerics.BigInteger.
    /// </summary>
    public class BigInteger
    {
        private readonly System.Numerics.BigInteger _value;

        private BigInteger(System.Numerics.BigInteger value)
        {
            _value = value;
        }

        // Big-endian, unsigned
        public BigInteger(byte[] data)
        {
            // The spare last byte stays 0x00, so the most significant byte is never taken as a
            // sign: {0xFF} becomes {0xFF, 0x00}, which is 255 and not -1. Empty input becomes
            // {0x00}, which is zero.
            byte[] littleEndian = new byte[data.Length + 1];
            for (int i = 0; i < data.Length; i++)
            {
                littleEndian[i] = data[data.Length - 1 - i];
            }

            _value = new System.Numerics.BigInteger(littleEndian);
        }

        public BigInteger modPow(BigInteger exponent, BigInteger modulus)
        {
            return new BigInteger(System.Numerics.BigInteger.ModPow(_value, exponent._value, modulus._value));
        }

        // Big-endian, no leading zero bytes
        public byte[] getBytes()
        {
            byte[] data = _value.ToByteArray();
            int length = data.Length;
            // ToByteArray can end with a 0x00 sign byte, as in {0xFF, 0x00} for 255. Trimming
            // stops at one byte, so zero still gives {0x00}.
            while (length > 1 && 0 == data[length - 1])
            {
                length--;
            }

            byte[] bigEndian = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bigEndian[i] = data[length - 1 - i];
            }

            return bigEndian;
        }
    }
}
