/*
 * Formats byte counts for display in binary units, where each step up is a factor of 1024.
 */
using System;

namespace ElneRel.Helpers
{
    public class SizeHelper
    {
        /// <summary>
        /// The ordinal of each member is its power of 1024, so the order matters: KB is 1, giving
        /// 1024^1.
        /// </summary>
        public enum ConvTo
        {
            bytes,
            KB,
            MB,
            GB,
            TB,
            PB,
            EB,
            ZI,
            YI
        }
        public static double ConvertBytes(long bytes, ConvTo convertTo)
        {
            // -1 marks an enum value that is not defined, and GetStringSize turns it into an empty
            // string.
            double result = -1;

            if (Enum.IsDefined(typeof(ConvTo), convertTo))
            {
                // Example: 1536 bytes to KB is 1536 / 1024^1 = 1.5.
                result = bytes / Math.Pow(1024, (int) convertTo);
            }

            return result;
        }

        /// <summary>
        /// Example: 1572864 falls in the MB range and gives "1.50 MB". Negative sizes take the
        /// bytes branch and come back empty. Sizes from 1024 TB up return an empty string.
        /// </summary>
        public static string ConvertSize(long fileSize)
        {
            if (fileSize < 1024)
            {
                return GetStringSize(fileSize,ConvTo.bytes,0);
            }
            if (fileSize >= 1024 && fileSize < 1048576)
            {
                return GetStringSize(fileSize, ConvTo.KB, 0);
            }
            if (fileSize >= 1048576 && fileSize < 1073741824)
            {
                return GetStringSize(fileSize, ConvTo.MB, 2);
            }
            if (fileSize >= 1073741824 && fileSize < 1099511627776)
            {
                return GetStringSize(fileSize, ConvTo.GB, 2);
            }
            if (fileSize >= 1099511627776 && fileSize < 1125899906842624)
            {
                return GetStringSize(fileSize, ConvTo.TB, 2);
            }

            return string.Empty;
        }

        private static string GetStringSize(long fileSize, ConvTo convTo, int roundDigits)
        {
            var result = ConvertBytes(fileSize, convTo);
            if (result < 0)
            {
                return string.Empty;
            }
            // Always shows two decimals, so 500 gives "500.00 bytes"; the unit text is the enum
            // member's name.
            return $"{Math.Round(result,2):0.00} {Enum.GetName(typeof(ConvTo), convTo)}";
        }
    }
}
