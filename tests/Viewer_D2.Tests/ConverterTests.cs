/*
 * Checks the text-to-value helpers: pulse-duration bytes, digit filters and degree-to-radian
 * conversion.
 */
using System;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void PulseDuration_SetsFixedOrAutoBit()
        {
            // 6000 is 0x1770, sent low byte first; with false the high byte 0x17 also gets bit
            // 0x40, giving 0x57, and trailing text such as " us" is ignored.
            Assert.Equal(new byte[] { 0x70, 0x57 }, DataConverter.SplitDurationValueText2Bytes("6000", false));
            Assert.Equal(new byte[] { 0x70, 0x17 }, DataConverter.SplitDurationValueText2Bytes("6000 us", true));
        }

        [Fact]
        public void Digits_AndRadians()
        {
            // Only digits survive, so the commas and the unit are dropped.
            Assert.Equal("3000000", DataConverter.ExtractNonNumericCharacter("3,000,000 bps"));
            // Signs are kept along with digits, so separate numbers run together.
            Assert.Equal("-12+3", DataConverter.ExtractSignedDigit("x -12 y +3"));
            Assert.Equal(Math.PI / 3, RENVITRA_Converter.ConvertDegreeToRadian(60), 12);
        }
    }
}
