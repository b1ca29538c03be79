using System;
using System.Text;

namespace BusinessIntelligenceTransfer.Statistics
{
    sealed class SimpleCheckSum
    {
        // Calculate checksum, return 2bytes hex string
        private string CalculateChecksum(string dataToCalculate)
        {
            var byteToCalculate = Encoding.ASCII.GetBytes(dataToCalculate);
            int sum = 0;

            foreach (var b in byteToCalculate)
            {
                sum += b;
            }

            // Keep only the lowest 8 bits
            sum &= 0xFF;
            return sum.ToString("X2"); // Convert to ASCII hex string
        }
        // Main validation function, returns whether data is valid
        public bool ValidateCheckSumString(string sourceStr,out string outStr)
        {
            if (sourceStr.Length < 2)
            {
                outStr = "Unknown";
                return false;
            }

            // Step 1: Separate content use passed in calculateChecksum
            var content = sourceStr.Substring(2);

            // Step 2: Separate checksumString
            var checksumString = sourceStr.Substring(0, 2);

            // Step 3: Recalculate checksum
            var calculatedChecksum = CalculateChecksum(content);

            // Step 4: Compare checksum
            if (checksumString != calculatedChecksum)
            {
                outStr = "Unknown";
                return false;
            }

            //OK
            outStr = content;

            return true;
        }
    }
}
