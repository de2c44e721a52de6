using System;
using System.Text.RegularExpressions;

namespace Viewer_D2.Models
{
    class RENVITRA_Converter
    {
        // Convert Degree to Radian
        public static double ConvertDegreeToRadian(double DegreeAngle)
        {
            return DegreeAngle * (Math.PI / VIEWER_Const.HALF_ANGLE);
        }

        // Extract Non Numeric Character
        public static string ExtractNonNumericCharacter(string Data)
        {
            // Removes every non-digit, so a sign is lost: "-12a" becomes "12". Input with no
            // digits gives an empty string.
            string non_numeric_char = "[^0-9]+";
            return Regex.Replace(Data, non_numeric_char, "");
        }

        // Extract Non Numeric & Sign Character(Plus & Minus)
        public static string ExtractSignedDigit(string Data)
        {
            // Keeps '+' and '-' wherever they appear, so "a-1-2" becomes "-1-2".
            string non_sign_numeric_char = @"[^0-9\+\-]+";
            return Regex.Replace(Data, non_sign_numeric_char, "");
        }

        // Convert from Input Duration Value(UInt16) to Bytes
        public static byte[] SplitDurationValueText2Bytes(string Duration_Text, bool hasCheckedPulseAutoMode)
        {
            // Convert.ToInt32 throws FormatException when the filtered text is empty or not a
            // single signed number.
            int duration_value = Convert.ToInt32(ExtractSignedDigit(Duration_Text));
            byte lower_byte = (byte)(duration_value & 0XFF);
            // Only bits 8-15 are kept. Anything above 0xFFFF is dropped.
            byte upper_byte = (byte)((duration_value & 0xFF00) >> 8);      // Since Byte size is upto 0xFF. if you want to get upper bytes, it needs to bit-shift.

            string bit_upper_byte = Convert.ToString(upper_byte, 2).PadLeft(8, '0');
            string new_bit_upper_byte = string.Empty;

            // Rewrites the upper byte MSB first: bit 15 is forced to 0, bit 14 is 1 unless pulse
            // auto mode is checked, and the rest are copied. Example: 8191 with auto mode off
            // gives {0xFF, 0x5F}, and with it on gives {0xFF, 0x1F}.
            for (int idx = 0; idx < bit_upper_byte.Length; idx++)
            {
                if (idx == 0) // Because Duration Max_Value is 8191 and Bl-MS2 only support for upto Bit-13(Index: 5).
                {
                    new_bit_upper_byte += "0";
                }
                else if (idx == 1)
                {
                    if (hasCheckedPulseAutoMode)
                    {
                        new_bit_upper_byte += "0";
                    }
                    else
                    {
                        new_bit_upper_byte += "1";
                    }
                }
                else
                {
                    new_bit_upper_byte += $"{bit_upper_byte[idx]}";
                }
            }

            upper_byte = Convert.ToByte(new_bit_upper_byte, 2);
            // Lower byte first.
            return new byte[2] { lower_byte, upper_byte };
        }
    }
}
