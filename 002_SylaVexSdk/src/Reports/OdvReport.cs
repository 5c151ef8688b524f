using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace SylaVex.Sdk.Reports
{
    /// <summary>
    /// Reads an ODV report from a flat key map that is set through RawReport. Each getter throws
    /// KeyNotFoundException if its key is missing.
    /// </summary>
    public class OdvReport
    {

        private Dictionary<string, string> _rawReport;

        public bool Failed
        {
            // Only the exact text "false" counts as not failed. Any other value counts as failed.
            get { return (_rawReport["failure"].Equals("false") ? false : true); }
        }


        public string Data  {
            get
            {
                // ascii or base64
                if (_rawReport["data@type"].Equals("ascii"))
                {
                    return _rawReport["ascii"];
                }
                else if (_rawReport["data@type"].Equals("base64Data"))
                {
                    return base64Decode(_rawReport["base64Data"]);
                }
                else
                {
                    return "Error: Unknown Data";
                }
            }
        }

        public string OverallGrade
        {
            get { return _rawReport["gradeOverall"]; }
        }

        public string OverallGradeLetter
        {
            get
            {
                // returns something like 'A (3.5)'
                string[] gradeSplit = _rawReport["gradeOverall"].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                return gradeSplit[0];
            }
        }

        public float OverallGradeAsFloat
        {
            get
            {
                // returns something like 'A (3.5)'
                string[] gradeSplit = _rawReport["gradeOverall"].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string gradeNum = gradeSplit[1].Trim();

                // remove open paren
                gradeNum = gradeNum.Trim('(');
                // remove closed paren
                gradeNum = gradeNum.Trim(')');

                return float.Parse(gradeNum, CultureInfo.InvariantCulture);
            }
        }

        public string Symbology
        {
            get { return _rawReport["symbology"]; }
        }

        //Copies all raw key-value pairs to the object
        public Dictionary<string, string> RawReport {
            get => _rawReport; set => _rawReport = value;
        }
        //////////////////////////////
        private static string base64Decode(string base64)
        {
            var bytes = base64DecodeToBytes(base64);

            // header info: 4 bytes        length of data
            // Consume the data stream in its entirity, excluding the initial 4 bytes used to indicate the amount of data expected to be received.
            // The results may contain additional details following the data that should be interegated.
            ArraySegment<byte> decodedConverted = new ArraySegment<byte>(bytes, 4, bytes.Length - 4);
            string value = Encoding.ASCII.GetString(decodedConverted);
            return value;

        }

        private static byte[] base64DecodeToBytes(string base64)
        {

            // each base64 char represents 6 bits; the bits are packed into bytes, most significant bit first.
            byte[] bytes = Encoding.ASCII.GetBytes(base64);

            byte[] base64Chars = new Byte[bytes.Length];
            byte sextet;
            int sextetValue = 0;

            int base64CharsCounter = 0;
            int bitCounter = 0;
            // The masks take the 6 bits of each sextet from the highest to the lowest.
            int[] bitMasks = { 32, 16, 8, 4, 2, 1 };

            // base64 encoded string length is always dividable by 4
            for (int i = 0; i < bytes.Length; i++)
            {
                sextet = bytes[i]; // get one char

                if (sextet >= 'A' && sextet <= 'Z')
                {
                    sextetValue = sextet - 'A';
                } // ASCII value of 'A' is 65. (sextet - 65) will result in 0..25
                else if (sextet >= 'a' && sextet <= 'z')
                {
                    sextetValue = sextet - 'a' + 26; // ASCII value of 'a' is 97, the sextet value starts at 26.
                }
                else if (sextet >= '0' && sextet <= '9')
                {
                    sextetValue = sextet - '0' + 52; // ASCII value of the decimal '0' is 48, the sextet value starts at 52.
                }
                else
                {
                    switch (sextet)
                    {
                        case (byte)'+':
                            sextetValue = 62; break;
                        case (byte)'/':
                            sextetValue = 63; break;
                        default:
                            // '=', whitespace and any other character add no bits.
                            continue;
                    } // in case of '=' (padding) no bits are added
                }

                // shifting 6 bit at one time
                for (int offset = 0; offset < 6; offset++)
                {
                    base64Chars[base64CharsCounter] <<= 1; // make one space for new bit

                    if ((bitMasks[offset] & sextetValue) != 0)
                    {
                        base64Chars[base64CharsCounter] |= 1;
                    }

                    ++bitCounter;

                    // If its a full byte, push the counter to the next byte
                    if (bitCounter >= 8)
                    {
                        bitCounter = 0;
                        ++base64CharsCounter;
                    }

                }

            }

            // Bits left over at the end that do not fill a byte are dropped. For example, "QQ=="
            // gives 12 bits, so it decodes to one byte.
            Array.Resize(ref base64Chars, base64CharsCounter);

            return base64Chars;

        }

        //////////////////////////////
        private static uint base64ByteCount(byte[] fourByteHeader)
        {
            uint value, a, b, c, d;
            a = (uint)fourByteHeader[0] << 24;
            b = (uint)fourByteHeader[1] << 16;
            c = (uint)fourByteHeader[2] << 8;
            d = fourByteHeader[3];
            // Reads the header as big-endian. For example, the bytes 00 00 01 02 give 258.
            value = a | b | c | d;
            return value;
        }

    }
}
