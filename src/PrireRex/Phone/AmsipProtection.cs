/*
 * Produces machine identifiers. GetHDDGuid asks the native SIP library, but only after AmsipPhone
 * has been initialised. The private helpers build a second ID from the first physical-media serial
 * number that WMI reports. They hash it with MD5, turn each byte into two uppercase hex digits,
 * and group part of the result as four blocks of four characters. Dispose does nothing.
 */
using System.Management;
using System.Security.Cryptography;
using PrireRex.Amsip;
using System.IO;
using System;

namespace PrireRex.Phone
{
    public static class AmsipProtection
    {
        static AmsipProtection()
        {
        }

        public static void Dispose()
        {

        }

        /// <summary>
        /// Returns an empty string when the phone is not initialised or when the native call
        /// throws.
        /// </summary>
        public static string GetHDDGuid()
        {
            try
            {
                if (AmsipPhone.IsInitialized)
                    return SipUA.HddGuidGet();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when no serial is found.
        /// </summary>
        private static string GetIDOverWindows()
        {
            string serialNumber = GetVolumeSerial();
            if (serialNumber.Length == 0)
                return string.Empty;

            string hashText = ComputeHash(serialNumber);
            if (hashText.Length < 24)
            {
                return string.Empty;
            }
            // The hash is 32 characters long. validHashText takes characters 1 to 24, and the four
            // groups read its characters 1 to 16. For example, a hash ABCDEF... gives
            // CDEF-GHIJ-... built from hash characters 2 to 17.
            string validHashText = hashText.Substring(1, 24);
            return validHashText.Substring(1, 4) + "-" + validHashText.Substring(5, 4) + "-" + validHashText.Substring(9, 4) + "-" + validHashText.Substring(13, 4);
        }

        /// <summary>
        /// Takes the first WMI result that has a non-null SerialNumber, trimmed. Returns an empty
        /// string if none has one.
        /// </summary>
        private static string GetVolumeSerial()
        {
            string serialNumber = string.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            if (searcher != null)
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    object serial = mo["SerialNumber"];
                    if (serial != null)
                    {
                        serialNumber = serial.ToString().Trim();
                        break;
                    }
                }
            }
            return serialNumber;
        }

        /// <summary>
        /// StreamWriter writes UTF-8 without a byte order mark, so the hash covers the UTF-8 bytes
        /// of value. The 16 result bytes become 32 uppercase hex characters.
        /// </summary>
        private static string ComputeHash(string value)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            var sw = new StreamWriter(new MemoryStream());
            sw.Write(value);
            sw.Flush();
            sw.BaseStream.Seek(0, SeekOrigin.Begin);
            byte[] result = md5.ComputeHash(sw.BaseStream);
            string strResult = "";
            for (int i = 0, l = result.Length; i < l; i++)
            {
                byte value2 = result[i];
                strResult += Convert(value2, 16);
            }
            return strResult;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so md5Hash must be uppercase hex to match.
        /// </summary>
        private static bool CheckValueAgainstHash(string md5Hash, string inputValue)
        {
            bool retval = false;
            string newHash = ComputeHash(inputValue);
            if (newHash.Equals(md5Hash)) retval = true;
            return retval;
        }

        /// <summary>
        /// The first loop finds the highest place index, which is never below 1, so the output has
        /// at least two digits. In base 16, 255 gives 15 and 15, so "FF"; 5 gives "05"; and 256
        /// needs index 2, giving "100". Values from 10 upward become letters starting at 'A'.
        /// </summary>
        private static string Convert(long dblCount, int intBaseformat)
        {
            string s = "";
            int dblDigits = 1;
            // Should caluclate the number of positions that are required in the new format
            while (dblCount / (long)Math.Pow(intBaseformat, dblDigits) >= intBaseformat)
            {
                dblDigits += 1;
            }
            // Loop through each required position and calculate the value
            while (dblDigits >= 0)
            {
                long dblCurrValue;
                // Last position, so just take the remainder
                if (dblDigits == 0)
                {
                    dblCurrValue = dblCount;
                    dblCount = 0;
                }
                else
                {
                    // Calculate the value of the current position
                    long dblPosValue = (long)Math.Pow(intBaseformat, dblDigits);
                    dblCurrValue = dblCount / dblPosValue;
                    // Calculate the remainder for the next position
                    dblCount = dblCount - (dblCurrValue * dblPosValue);
                }
                if (dblCurrValue < 10)
                {
                    //  For values up to 9 convert just add on current value
                    s += dblCurrValue.ToString();
                }
                else
                {
                    //  For values of 10 and greater use letters
                    // convert to equivalent letter value
                    s += ((char)(65 + (dblCurrValue - 10))).ToString();
                }
                dblDigits -= 1;
            } //While
            if (s == "") s = "0";
            //Return the new representation
            return (s);
        }
    }
}
