/*
 * Checks that CLAHE contrast enhancement widens a narrow spread of 3D amplitudes. It works through
 * static fields that are filled first and then processed in the order the test calls them.
 */
using System.Linq;
using OpenCvSharp;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class AmplitudeTests
    {
        [Fact]
        public void CLAHE_SpreadsLowContrastAmplitude()
        {
            // Each of the 9600 (160 x 60) amplitudes is 100 plus (i * 7) mod 11, so values run
            // from 100 to 110, a range of exactly 10.
            DistanceProcessor.amplitude_buffer_3d = Enumerable.Range(0, 9600).Select(i => (byte)(100 + (i * 7) % 11)).ToArray();
            ColorEncodedDepthAmplitude.ClipLimit_Value = 40;
            ColorEncodedDepthAmplitude.TilesGridSize_Value = 8;

            // The raw matrix is built from the amplitude buffer first, and CLAHE then runs on that
            // matrix.
            ColorEncodedDepthAmplitude.InitAmplitudeMatrix();
            ColorEncodedDepthAmplitude.SetParameterForCLAHE();

            Cv2.MinMaxLoc(ColorEncodedDepthAmplitude.matrix_raw_amplitude, out double raw_min, out double raw_max);
            Cv2.MinMaxLoc(ColorEncodedDepthAmplitude.matrix_CLAHE_applied_amplitude, out double clahe_min, out double clahe_max);
            Assert.Equal(10, raw_max - raw_min);
            Assert.True(clahe_max - clahe_min > 50, $"CLAHE range {clahe_min} - {clahe_max}");
        }
    }
}
