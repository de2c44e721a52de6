/*
 * Builds a WPF BitmapImage of the 3D sensor grid from RENVITRA_Driver's buffers, coloured through
 * the shared color_map by either depth or amplitude. For amplitude, InitAmplitudeMatrix copies
 * amplitude_buffer_3d into an ARRAY_Y by ARRAY_X single-channel Mat. When enableCLAHE_Data is set,
 * SetParameterForCLAHE runs OpenCV CLAHE into a second Mat, and that Mat is coloured instead. Both
 * colouring methods write BGRA bytes into a flat array, using the depth value to give overflow and
 * saturation pixels fixed colours. The array is copied into a locked Bitmap, encoded as BMP in
 * memory and loaded with OnLoad caching.
 */
using System;
using System.Windows.Media.Imaging;
using System.Drawing;

using System.Text.RegularExpressions;                                                          // Regex
using System.Runtime.InteropServices;                                                          // Marshal
using System.Windows.Controls;                                                                 // Image
using System.IO;                                                                               // Memory Stream

// NuGet Package
using OpenCvSharp;

using static Viewer_D2.ViewModels.Canvas3D_Utils;

namespace Viewer_D2.Models
{
    public class RENVITRA_OpenCV
    {
        /// <summary>
        /// Selects whether the raw or the CLAHE-processed amplitude Mat is coloured.
        /// </summary>
        public static bool enableCLAHE_Data = false;

        public static byte ClipLimit_Value = 40;    // 10 ~ 40
        public static byte TilesGridSize_Value = 8; // 2 ~ 16

        /// <summary>
        /// Both Mats are allocated on the first InitAmplitudeMatrix call and reused for later
        /// frames.
        /// </summary>
        public static Mat matrix_raw_amplitude;
        public static Mat matrix_CLAHE_applied_amplitude;
        
        public static void InitAmplitudeMatrix()
        {
            matrix_raw_amplitude ??= new Mat(VIEWER_Const.ARRAY_Y, VIEWER_Const.ARRAY_X, MatType.CV_8UC1);
            matrix_CLAHE_applied_amplitude ??= new Mat(VIEWER_Const.ARRAY_Y, VIEWER_Const.ARRAY_X, MatType.CV_8UC1);

            for (int idx = 0; idx < VIEWER_Const.ARRAY_X * VIEWER_Const.ARRAY_Y; idx++)
            {
                // Row-major layout: with an ARRAY_X of 4, idx 9 lands at row 2, column 1.
                matrix_raw_amplitude.At<byte>(idx / VIEWER_Const.ARRAY_X, idx % VIEWER_Const.ARRAY_X) = RENVITRA_Driver.amplitude_buffer_3d[idx];
            }
        }

        public static void SetParameterForCLAHE()
        {
            // A new CLAHE object is built on every call and disposed when the method ends, so
            // parameter changes take effect on the next frame.
            using var CLAHE_Data = Cv2.CreateCLAHE();
            CLAHE_Data.ClipLimit = ClipLimit_Value;
            CLAHE_Data.TilesGridSize = new OpenCvSharp.Size(TilesGridSize_Value, TilesGridSize_Value);
            CLAHE_Data.Apply(matrix_raw_amplitude, matrix_CLAHE_applied_amplitude);
        }

        public static BitmapImage GenerateFlatImage3D(bool _isCheckedDepthData, bool _isCheckedAmplitudeData)
        {
            // Flat Image Data를 추출하여 Image 로딩하는 방식
            using var bitmap = new Bitmap(VIEWER_Const.ARRAY_X, VIEWER_Const.ARRAY_Y, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bmData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, VIEWER_Const.ARRAY_X, VIEWER_Const.ARRAY_Y), System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmap.PixelFormat);
            var ptr = bmData.Scan0;
            // For 32bpp the stride is ARRAY_X * 4, which matches the index arithmetic in the Apply
            // methods. The new array starts zeroed, so any pixel they skip stays transparent
            // black.
            var totalBytes = Math.Abs(bmData.Stride) * VIEWER_Const.ARRAY_Y;
            byte[] color_array = new byte[totalBytes];

            // Depth takes priority. If neither mode is checked, or amplitude is checked but no
            // amplitude packets have arrived, the image is left fully transparent.
            if (_isCheckedDepthData)
            {
                ApplyDepthFlatImage(ref color_array);   
            }
            else if (_isCheckedAmplitudeData)
            {
                if (RENVITRA_Driver.hasDepthAndAmplitudeData3D)
                {
                    InitAmplitudeMatrix();
                    if (!enableCLAHE_Data)
                    {
                        ApplyAmplitudeFlatImage(ref color_array, ref matrix_raw_amplitude);
                    }
                    else if (enableCLAHE_Data)
                    {
                        SetParameterForCLAHE();
                        ApplyAmplitudeFlatImage(ref color_array, ref matrix_CLAHE_applied_amplitude);
                    }
                }
            }

            // The bytes must be copied before UnlockBits, while Scan0 still points at the locked
            // pixels.
            Marshal.Copy(color_array, 0, ptr, totalBytes);
            bitmap.UnlockBits(bmData);

            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bmpimage = new BitmapImage();
                bmpimage.BeginInit();
                bmpimage.StreamSource = memory;
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using block disposes the MemoryStream.
                bmpimage.CacheOption = BitmapCacheOption.OnLoad;
                bmpimage.EndInit();

                return bmpimage;
            }
        }

        private static void ApplyDepthFlatImage(ref byte[] _color_array)
        {
            // The distance range is split into one band per colour; for example, a maximum of 4000
            // with 200 colours gives bands of 20, so a depth of 1234 picks entry 61.
            double distanceStepBand = D2_Const.DISTANCE_MAX_VALUE_3D / color_map.Count;

            for (byte Y = 0; Y < VIEWER_Const.ARRAY_Y; Y++)
            {
                for (byte X = 0; X < VIEWER_Const.ARRAY_X; X++)
                {
                    // Four BGRA bytes per pixel in row-major order; pixel is the same position's
                    // index into distance_buffer_3d.
                    int flatImageIndex = X * 4 + Y * VIEWER_Const.ARRAY_X * 4;
                    int pixel = X + Y * VIEWER_Const.ARRAY_X;
                    int distanceThreeD = RENVITRA_Driver.distance_buffer_3d[pixel];
                    // Clamps to the last colour so values near the maximum cannot index past
                    // color_map.
                    int idx = ((int)(distanceThreeD / distanceStepBand) >= color_map.Count) ? color_map.Count - 1 : (int)(distanceThreeD / distanceStepBand);

                    // Sentinel values are checked before the range test. A value at or above
                    // DISTANCE_MAX_VALUE_3D that is neither sentinel is left zero.
                    if (distanceThreeD == D2_Const.ADC_OVERFLOW_3D)
                    {
                        _color_array[flatImageIndex + 0] = VIEWER_Const.ADC_OVERFLOW_COLOR.B;
                        _color_array[flatImageIndex + 1] = VIEWER_Const.ADC_OVERFLOW_COLOR.G;
                        _color_array[flatImageIndex + 2] = VIEWER_Const.ADC_OVERFLOW_COLOR.R;
                        _color_array[flatImageIndex + 3] = VIEWER_Const.ADC_OVERFLOW_COLOR.A;
                    }   
                    else if (distanceThreeD == D2_Const.SATURATION_VALUE_3D)
                    {
                        _color_array[flatImageIndex + 0] = VIEWER_Const.SATURATION_COLOR.B;
                        _color_array[flatImageIndex + 1] = VIEWER_Const.SATURATION_COLOR.G;
                        _color_array[flatImageIndex + 2] = VIEWER_Const.SATURATION_COLOR.R;
                        _color_array[flatImageIndex + 3] = VIEWER_Const.SATURATION_COLOR.A;
                    }
                    else if (distanceThreeD < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        _color_array[flatImageIndex + 0] = color_map[idx].B;
                        _color_array[flatImageIndex + 1] = color_map[idx].G;
                        _color_array[flatImageIndex + 2] = color_map[idx].R;
                        _color_array[flatImageIndex + 3] = color_map[idx].A;
                    }
                }
            }
        }

        private static void ApplyAmplitudeFlatImage(ref byte[] _color_array, ref Mat _amplitude_data)
        {
            // Maps amplitudes 0–255 onto the colour entries. With 64 colours the band is about
            // 3.98, and 255 gives 64, which the clamp below turns into 63.
            double amplitudeStepBand = 255.0 / color_map.Count;

            for (byte Y = 0; Y < VIEWER_Const.ARRAY_Y; Y++)
            {
                for (byte X = 0; X < VIEWER_Const.ARRAY_X; X++)
                {
                    int flatImageIndex = X * 4 + Y * VIEWER_Const.ARRAY_X * 4;
                    int pixel = X + Y * VIEWER_Const.ARRAY_X;
                    // Distance still decides the overflow, saturation and out-of-range cases;
                    // amplitude only chooses the colour of in-range pixels.
                    int distanceThreeD = RENVITRA_Driver.distance_buffer_3d[pixel];
                    // Reads the Mat at row Y, column X, the same pixel that InitAmplitudeMatrix
                    // filled from amplitude_buffer_3d at index X + Y * ARRAY_X.
                    int amplitudeIdx = ((int)(_amplitude_data.At<byte>(Y, X) / amplitudeStepBand) >= color_map.Count) ? color_map.Count - 1 : (int)(_amplitude_data.At<byte>(Y, X) / amplitudeStepBand);

                    if (distanceThreeD == D2_Const.ADC_OVERFLOW_3D)
                    {
                        _color_array[flatImageIndex + 0] = VIEWER_Const.ADC_OVERFLOW_COLOR.B;
                        _color_array[flatImageIndex + 1] = VIEWER_Const.ADC_OVERFLOW_COLOR.G;
                        _color_array[flatImageIndex + 2] = VIEWER_Const.ADC_OVERFLOW_COLOR.R;
                        _color_array[flatImageIndex + 3] = VIEWER_Const.ADC_OVERFLOW_COLOR.A;
                    }
                    else if (distanceThreeD == D2_Const.SATURATION_VALUE_3D)
                    {
                        _color_array[flatImageIndex + 0] = VIEWER_Const.SATURATION_COLOR.B;
                        _color_array[flatImageIndex + 1] = VIEWER_Const.SATURATION_COLOR.G;
                        _color_array[flatImageIndex + 2] = VIEWER_Const.SATURATION_COLOR.R;
                        _color_array[flatImageIndex + 3] = VIEWER_Const.SATURATION_COLOR.A;
                    }
                    else if (distanceThreeD < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        _color_array[flatImageIndex + 0] = color_map[amplitudeIdx].B;
                        _color_array[flatImageIndex + 1] = color_map[amplitudeIdx].G;
                        _color_array[flatImageIndex + 2] = color_map[amplitudeIdx].R;
                        _color_array[flatImageIndex + 3] = color_map[amplitudeIdx].A;
                    }
                }
            }
        }
    }
}
