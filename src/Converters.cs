/*
 * Static helpers for converting between bytes, hex text and ASCII, reversing bit order, parsing
 * enums and splitting byte arrays on a separator byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelsaRo
{
    public class Converters
    {
        /// <summary>
        /// Each byte becomes two uppercase digits and a space, so {0x1B, 0x40} gives "1B 40 " with
        /// a trailing space.
        /// </summary>
        public static string ByteArrayToHexString(Byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:X2} ", b);
            return hex.ToString();
        }

        /// <summary>
        /// Reads pairs of hex digits into single characters. Any parse error, including an odd
        /// digit count, is written to the console and gives an empty string.
        /// </summary>
        public static string HexStringToASCII(string hexString)
        {
            try
            {
                string ascii = string.Empty;
                hexString = hexString.Replace(" ", "");
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = hexString.Substring(i, 2);
                    uint decval = System.Convert.ToUInt32(hs, 16);
                    char character = System.Convert.ToChar(decval);
                    ascii += character;
                }
                return ascii;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return string.Empty;
        }

        public static string ASCIIToHexString(string asciiText)
        {
            string hexValues = "";
            //Convert Ascii String To Byte[]
            byte[] asciiBytes = Encoding.ASCII.GetBytes(asciiText);

            //Convert Byte[] To HexString
            hexValues = ByteArrayToHexString(asciiBytes);

            return hexValues;
        }

        /// <summary>
        /// Spaces are removed first, so "1B 40" and "1B40" give the same two bytes. An odd digit
        /// count throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            hex = hex.Replace(" ", "");

            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            // Uppercasing is needed because GetHexVal only maps '0'-'9' and 'A'-'F'.
            hex = hex.ToUpper();
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // Two digits form one byte: "4A" gives (4 << 4) + 10 = 74.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Lowercase digits joined by dashes, so {0x1B, 0x40} gives "1b-40". The final Substring
        /// removes the trailing dash, which makes an empty array throw.
        /// </summary>
        public static string ByteArrayToHexStringReadable(Byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}-", b);
            return hex.ToString().Substring(0, hex.ToString().Length - 1);
        }

        /// <summary>
        /// Digits '0'-'9' (codes 48-57) minus 48 give 0-9, and 'A'-'F' (codes 65-70) minus 55 give
        /// 10-15.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            int val = hex;
            return val - (val < 58 ? 48 : 55);
        }

        /// <summary>
        /// Reverses in place by swapping ends toward the middle. With an odd length the middle bit
        /// stays where it is.
        /// </summary>
        public static void BitArrayReverse(System.Collections.BitArray array)
        {
            int length = array.Length;
            int mid = (length / 2);

            for (int i = 0; i < mid; i++)
            {
                bool bit = array[i];
                array[i] = array[length - i - 1];
                array[length - i - 1] = bit;
            }
        }

        /// <summary>
        /// Matching is case-insensitive, and an unknown name throws.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// The loop runs to input.Length inclusive so the segment after the last separator is
        /// emitted. For {1,0,0,2} split on 0 the result is {1},{},{2}, or {1},{2} when empty
        /// entries are ignored.
        /// </summary>
        public static byte[][] Split(byte[] input, byte separator, bool ignoreEmptyEntries = false)
        {
            List<byte[]> result = new List<byte[]>();
            int start = 0;
            for (int i = 0; i <= input.Length; i++)
            {
                if (input.Length == i || input[i] == separator)
                {
                    if (i - start > 0 || !ignoreEmptyEntries)
                    {
                        byte[] entry = new byte[i - start];
                        Array.Copy(input, start, entry, 0, i - start);
                        result.Add(entry);
                    }
                    start = i + 1;
                }
            }
            return result.ToArray();
        }
    }
}
