using System;

namespace BelroNex
{
    public static class KeyUtilities
    {
        // Converti du LInt32 correspondant à la deuxième partie de la serie.
        private static UInt32 LKeyFromLSerial(UInt32 serial)
        {
            // Inverts every bit and reverses bit order within each 16-bit half. Serial 0 gives
            // 0xFFFFFFFF (4294967295), and serial 1 gives 0xFFFF7FFF (4294934527).
            UInt32 result = 0;
            UInt32 bit = 1;
            for (int i = 0; i < 16; i++)
            {
                UInt32 newbit = (UInt32)(((serial & (bit << i)) == 0) ? 1 : 0);
                result += (bit << (15 - i)) * newbit;
            }
            for (int i = 16; i < 32; i++)
            {
                UInt32 newbit = (UInt32)(((serial & (bit << i)) == 0) ? 1 : 0);
                result += (bit << (31 - i + 16)) * newbit;
            }
            return result;
        }

        /// <summary>
        /// Convert Serial to Akey
        /// </summary>
        public static string SKeyFromSSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return "";
            // A serial shorter than 12 characters, or not numeric, counts as 0 and yields the key
            // "4294-9672-95".
            return BuildString(LKeyFromLSerial((UInt32)BuildNb(serial)));
        }

        /// <summary>
        /// Build the string for the result
        /// </summary>
        private static string BuildString(UInt32 number)
        {
            // A UInt32 has at most 10 digits, so padding to 10 always fills every slot. For
            // example, 32767 becomes "0000-0327-67".
            string str = number.ToString().PadLeft(10, '0');
            return string.Format("{0}{1}{2}{3}-{4}{5}{6}{7}-{8}{9}",
                str[0], str[1], str[2], str[3],
                str[4], str[5], str[6], str[7],
                str[8], str[9]);
        }

        /// <summary>
        /// Give long value associated to string
        /// </summary>
        private static long BuildNb(string str)
        {
            if (string.IsNullOrEmpty(str) || str.Length < 12)
                return 0;

            // Positions 4 and 9 are skipped as dash slots without checking their content, and
            // characters after position 11 are ignored. "1234-5678-90" gives 1234567890.
            char[] characters = new char[10];
            int actualStrRank = 0;
            for (int i = 0; (i < 12) && (actualStrRank < 10); i++)
            {
                switch (i)
                {
                    case 4: // Eliminate -
                        break;
                    case 9: // Eliminate -
                        break;
                    default:
                        characters[actualStrRank++] = str[i];
                        break;
                }
            }

            // Non-numeric content makes the parse fail, and the result is then 0.
            if (long.TryParse(new string(characters), out long result))
                return result;
            return 0;
        }

        /// <summary>
        /// Return double value associated to string
        /// </summary>
        private static double GetDoubleFromString(string str)
        {
            if (string.IsNullOrEmpty(str) || str.Length < 12)
                return 0;

            char[] characters = new char[10];
            int actualStrRank = 0;
            for (int i = 0; (i < 12) && (actualStrRank < 10); i++)
            {
                switch (i)
                {
                    case 4: // Eliminate -
                        break;
                    case 9: // Eliminate -
                        break;
                    default:
                        characters[actualStrRank++] = str[i];
                        break;
                }
            }

            if (double.TryParse(new string(characters), out double result))
                return result;
            return 0;
        }

        /// <summary>
        /// Bilan for validation of key
        /// </summary>
        public static int ValidateKey(string key)
        {
            // The string is empty
            if (string.IsNullOrEmpty(key))
                return 0;

            // The lenght of the string is not valid
            if (key.Length != 12)
                return 0;

            // The string is not in the good format
            if (!char.IsDigit(key[0]) || !char.IsDigit(key[1]) || !char.IsDigit(key[2]) || !char.IsDigit(key[3]) ||
                (key[4] != '-') ||
                !char.IsDigit(key[5]) || !char.IsDigit(key[6]) || !char.IsDigit(key[7]) || !char.IsDigit(key[8]) ||
                (key[9] != '-') ||
                !char.IsDigit(key[10]) || !char.IsDigit(key[11]))
                return 0;

            // The string is not valid
            double value = GetDoubleFromString(key);
            // Returns 1 for a valid key and 0 otherwise. The limit is UInt32.MaxValue, 4294967295,
            // which is the largest number BuildString formats.
            double maxvalue = GetDoubleFromString("4294-9672-95");
            if (value > maxvalue)
                return 0;
            return 1;
        }

        /// <summary>
        /// Bilan for validation of serial and associated Akey
        /// </summary>
        public static int ValidateSerialAndAKey(string serial, string akey)
        {
            // One of the string is not valid
            if (string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(akey))
                return 0;

            // Build Akey
            string key = SKeyFromSSerial(serial);
            // The comparison is ordinal and exact, so dashes and leading zeros in akey must match
            // the generated form.
            if (string.Compare(akey, key, StringComparison.Ordinal) != 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Bilan for validation of key within a batch range
        /// </summary>
        public static int ValidateKeyMinMax(string key, long batchMin, long batchMax)
        {
            // The string is not valid
            if (string.IsNullOrEmpty(key))
                return 0;

            // Calcul de Key
            long bat = BuildNb(key);
            // Both bounds are inclusive. A key shorter than 12 characters, or not numeric, counts
            // as 0.
            if ((bat < batchMin) || (bat > batchMax))
                return 0;
            return 1;
        }
    }
}
