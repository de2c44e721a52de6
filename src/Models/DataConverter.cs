/*
 * Static helpers for angle conversion, for stripping text down to digits, and for packing a typed
 * number into two bytes whose high byte also carries two mode bits.
 */
using System.Text.RegularExpressions;

// The class performs functions that allow data to be easily converted.
//	1. Degree to Radian Value Converter
//	2. Non-Digit Character Extractor
//	3. Positive/Negative Digit Extractor
//	4. Distance/Pulse Duration txt to byte Array
namespace Viewer_D2.Models
{
    internal class DataConverter
    {
        public static double ConvertDegreeToRadian(double DegreeAngle)
        {
            return DegreeAngle * (System.Math.PI / VIEWER_Const.HALF_ANGLE);
        }
        public static string ExtractNonNumericCharacter(string Data)
        {
            // Removes every non-digit and keeps only 0-9, so "-12.5mm" becomes "125".
            string pattern = "[^0-9]+";
            return Regex.Replace(Data, pattern, "");
        }

        public static string ExtractSignedDigit(string Data)
        {
            string pattern = @"[^0-9\+\-]+";
            return Regex.Replace(Data, pattern, "");
        }

        public static byte[] SplitDurationValueText2Bytes(string Duration_Text, bool hasCheckedPulseAutoMode)
        {
            int duration_value = 0;
            byte Low;
            byte High;

            // Convert.ToInt32 throws on an empty result, on stray signs such as "1-2", or on
            // values outside int range, so the text must hold one signed integer.
            duration_value = System.Convert.ToInt32(ExtractSignedDigit(Duration_Text));
            Low = (byte)(duration_value & 0x00ff);
            High = (byte)((duration_value & 0xff00) >> 8);

            string HighBinaryString = System.Convert.ToString(High, 2).PadLeft(8, '0');
            string NewHighBinaryString = string.Empty;
            // Rebuilds the high byte bit by bit. The top bit is forced to 0, the next bit is 0 in
            // pulse auto mode and 1 otherwise, and the low six bits keep the value, so only values
            // up to 0x3FFF survive intact. Example: "300" is 0x012C, giving Low 0x2C and High
            // 0x01, which becomes 0x41 with auto mode off.
            for (int i = 0; i < HighBinaryString.Length; i++)
            {
                if (i == 0)
                {
                    NewHighBinaryString += "0";
                }
                else if (i == 1)
                {
                    if (hasCheckedPulseAutoMode == true)
                    {
                        NewHighBinaryString += "0";
                    }
                    else
                    {
                        NewHighBinaryString += "1";
                    }
                }
                else
                {
                    NewHighBinaryString += string.Format("{0}", HighBinaryString[i]);
                }
            }

            High = System.Convert.ToByte(NewHighBinaryString, 2);
            // Low byte first, high byte second.
            return new byte[2] { Low, High };
        }
    }
}
