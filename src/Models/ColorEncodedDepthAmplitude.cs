/*
 * Turns the latest depth or amplitude frame into a flat colour image for display.
 * GenerateFlatImage3D creates a 32-bit ARGB bitmap and fills a byte copy of its pixels through
 * either the depth path or the amplitude path. It then copies those bytes back into the locked
 * bitmap. The amplitude path first copies DistanceProcessor's amplitude buffer into a shared
 * OpenCV matrix. When enableCLAHE_Data is set, it also equalises that matrix into a second one.
 * Both paths take colours from Canvas3D_Utils.color_map, which must already be filled, and
 * ConvertBitmapToBitmapImage turns the result into a frozen WPF image.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

using OpenCvSharp;

using Viewer_D2.ViewModels;

namespace Viewer_D2.Models
{
    public class ColorEncodedDepthAmplitude
    {
        /// <summary>
        /// Read by SetParameterForCLAHE on every call, so a change takes effect on the next frame;
        /// the tile size is used for both grid dimensions.
        /// </summary>
        public static byte ClipLimit_Value = 40, TilesGridSize_Value = 8;

        public static bool enableCLAHE_Data = false;

        /// <summary>
        /// Shared with the point-cloud renderer; both matrices are created once, reused, and
        /// overwritten each frame.
        /// </summary>
        public static Mat matrix_raw_amplitude, matrix_CLAHE_applied_amplitude;

        /// <summary>
        /// Creates both matrices on first use (height by width, one byte per cell) and copies the
        /// amplitude buffer in row by row: element i lands at row i / MAX_X_ANGLE_DIRECTION, column
        /// i % MAX_X_ANGLE_DIRECTION. Must run before SetParameterForCLAHE, which needs both
        /// matrices.
        /// </summary>
        public static void InitAmplitudeMatrix()
        {
            // 160 * 60 = 9600
            matrix_raw_amplitude ??= new Mat(D2_Const.MAX_Y_ANGLE_DIRECTION, D2_Const.MAX_X_ANGLE_DIRECTION, MatType.CV_8UC1);
            matrix_CLAHE_applied_amplitude ??= new Mat(D2_Const.MAX_Y_ANGLE_DIRECTION, D2_Const.MAX_X_ANGLE_DIRECTION, MatType.CV_8UC1);

            for (int i = 0; i < 9600; ++i)
            {
                matrix_raw_amplitude.At<byte>(i / D2_Const.MAX_X_ANGLE_DIRECTION, i % D2_Const.MAX_X_ANGLE_DIRECTION) = DistanceProcessor.amplitude_buffer_3d[i];
            }
        }

        /// <summary>
        /// Replaces the operator's initial clip limit of 40 with ClipLimit_Value and its tile grid
        /// with a TilesGridSize_Value square. It then equalises the raw matrix into the CLAHE
        /// matrix. The operator is disposed on return.
        /// </summary>
        public static void SetParameterForCLAHE()
        {
            using CLAHE target_CLAHE_setting = Cv2.CreateCLAHE(40);
            target_CLAHE_setting.ClipLimit = ClipLimit_Value;
            target_CLAHE_setting.TilesGridSize = new OpenCvSharp.Size(TilesGridSize_Value, TilesGridSize_Value);

            target_CLAHE_setting.Apply(matrix_raw_amplitude, matrix_CLAHE_applied_amplitude);
        }

        /// <summary>
        /// Depth wins when both flags are set; if neither path runs, the array stays zero and the
        /// image is fully transparent black.
        /// </summary>
        public static Bitmap GenerateFlatImage3D(bool isCheckedDepthData, bool isCheckedAmplitudeData)
        {
            Bitmap flatImage_output = new Bitmap(D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData flatImageData = flatImage_output.LockBits(new Rectangle(0, 0, D2_Const.MAX_X_ANGLE_DIRECTION, D2_Const.MAX_Y_ANGLE_DIRECTION), System.Drawing.Imaging.ImageLockMode.ReadWrite, flatImage_output.PixelFormat);
            IntPtr flatImagePointer = flatImageData.Scan0;
            // At 32 bits per pixel each row is exactly width * 4 bytes, matching the x * 4 + y *
            // width * 4 indexing of the fill methods.
            int totalBytes = Math.Abs(flatImageData.Stride) * D2_Const.MAX_Y_ANGLE_DIRECTION;
            byte[] flatImageArray = new byte[totalBytes];

            if (isCheckedDepthData)
            {
                ApplyDepthFlatImage(ref flatImageArray);
            }
            // Amplitude image only when amplitude data was received
            else if (isCheckedAmplitudeData && DistanceProcessor.hasDepthAndAmplitudeData3D)
            {
                InitAmplitudeMatrix();

                if (enableCLAHE_Data == false)
                {
                    ApplyAmplitudeFlatImage(ref flatImageArray, ref matrix_raw_amplitude);
                }
                else if (enableCLAHE_Data == true)
                {
                    SetParameterForCLAHE();
                    ApplyAmplitudeFlatImage(ref flatImageArray, ref matrix_CLAHE_applied_amplitude);
                }
            }

            // The fill methods write only the managed array; this copy is what reaches the bitmap,
            // and it must precede UnlockBits.
            Marshal.Copy(flatImageArray, 0, flatImagePointer, totalBytes);
            flatImage_output.UnlockBits(flatImageData);

            return flatImage_output;
        }

        /// <summary>
        /// Position is reset because Save leaves the stream at its end. OnLoad decodes during
        /// EndInit, so the stream can be disposed afterwards, and Freeze lets the image be used
        /// from other threads.
        /// </summary>
        public static BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        /// <summary>
        /// Writes bytes in B, G, R, A order, the in-memory order of Format32bppArgb. ADC overflow
        /// and saturation get fixed colours, and other distances below DISTANCE_MAX_VALUE_3D get a
        /// map entry. Anything else stays transparent.
        /// </summary>
        private static void ApplyDepthFlatImage(ref byte[] color_array)
        {
            double rate_for_color_mapping = D2_Const.DISTANCE_MAX_VALUE_3D / Canvas3D_Utils.color_map.Count;

            for (byte y = 0; y < D2_Const.MAX_Y_ANGLE_DIRECTION; ++y)
            {
                for (byte x = 0; x < D2_Const.MAX_X_ANGLE_DIRECTION; ++x)
                {
                    int flatImageIndex = x * 4 + y * D2_Const.MAX_X_ANGLE_DIRECTION * 4;
                    int indexDistance = x + y * D2_Const.MAX_X_ANGLE_DIRECTION;

                    int distance_value = DistanceProcessor.distance_buffer_3d[indexDistance];
                    // Distance d picks entry floor(d / rate), clamped to the last entry; with a
                    // 1,025-entry map and a maximum of 20,500 the rate is 20, so d = 410 picks
                    // entry 20.
                    int indexColor = ((int)(distance_value / rate_for_color_mapping)) >= Canvas3D_Utils.color_map.Count ? Canvas3D_Utils.color_map.Count - 1 : (int)(distance_value / rate_for_color_mapping);

                    if (distance_value == D2_Const.ADC_OVERFLOW_3D)
                    {
                        color_array[flatImageIndex] = VIEWER_Const.ADC_OVERFLOW_COLOR.B;
                        color_array[flatImageIndex + 1] = VIEWER_Const.ADC_OVERFLOW_COLOR.G;
                        color_array[flatImageIndex + 2] = VIEWER_Const.ADC_OVERFLOW_COLOR.R;
                        color_array[flatImageIndex + 3] = VIEWER_Const.ADC_OVERFLOW_COLOR.A;
                    }
                    else if (distance_value == D2_Const.SATURATION_VALUE_3D)
                    {
                        color_array[flatImageIndex] = VIEWER_Const.SATURATION_COLOR.B;
                        color_array[flatImageIndex + 1] = VIEWER_Const.SATURATION_COLOR.G;
                        color_array[flatImageIndex + 2] = VIEWER_Const.SATURATION_COLOR.R;
                        color_array[flatImageIndex + 3] = VIEWER_Const.SATURATION_COLOR.A;
                    }
                    else if (distance_value < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        color_array[flatImageIndex] = Canvas3D_Utils.color_map[indexColor].B;
                        color_array[flatImageIndex + 1] = Canvas3D_Utils.color_map[indexColor].G;
                        color_array[flatImageIndex + 2] = Canvas3D_Utils.color_map[indexColor].R;
                        color_array[flatImageIndex + 3] = Canvas3D_Utils.color_map[indexColor].A;
                    }
                }
            }
        }

        /// <summary>
        /// Colour comes from the amplitude matrix, but the distance buffer still decides whether a
        /// pixel gets a special colour, a map colour or stays transparent.
        /// </summary>
        private static void ApplyAmplitudeFlatImage(ref byte[] color_array, ref Mat amplitude_data)
        {
            double rate_for_color_mapping = 255d / Canvas3D_Utils.color_map.Count;

            for (byte y = 0; y < D2_Const.MAX_Y_ANGLE_DIRECTION; ++y)
            {
                for (byte x = 0; x < D2_Const.MAX_X_ANGLE_DIRECTION; ++x)
                {
                    int flatImageIndex = x * 4 + y * D2_Const.MAX_X_ANGLE_DIRECTION * 4;
                    int indexDistance = x + y * D2_Const.MAX_X_ANGLE_DIRECTION;

                    int distance_value = DistanceProcessor.distance_buffer_3d[indexDistance];
                    // With a 1,025-entry map, a = 100 gives 401.96, so entry 401; a = 255 gives
                    // 1,025, clamped to entry 1,024.
                    int indexColor = ((int)(amplitude_data.At<byte>(y, x) / rate_for_color_mapping)) >= Canvas3D_Utils.color_map.Count ? Canvas3D_Utils.color_map.Count - 1 : (int)(amplitude_data.At<byte>(y, x) / rate_for_color_mapping);

                    if (distance_value == D2_Const.ADC_OVERFLOW_3D)
                    {
                        color_array[flatImageIndex] = VIEWER_Const.ADC_OVERFLOW_COLOR.B;
                        color_array[flatImageIndex + 1] = VIEWER_Const.ADC_OVERFLOW_COLOR.G;
                        color_array[flatImageIndex + 2] = VIEWER_Const.ADC_OVERFLOW_COLOR.R;
                        color_array[flatImageIndex + 3] = VIEWER_Const.ADC_OVERFLOW_COLOR.A;
                    }
                    else if (distance_value == D2_Const.SATURATION_VALUE_3D)
                    {
                        color_array[flatImageIndex] = VIEWER_Const.SATURATION_COLOR.B;
                        color_array[flatImageIndex + 1] = VIEWER_Const.SATURATION_COLOR.G;
                        color_array[flatImageIndex + 2] = VIEWER_Const.SATURATION_COLOR.R;
                        color_array[flatImageIndex + 3] = VIEWER_Const.SATURATION_COLOR.A;
                    }
                    else if (distance_value < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        color_array[flatImageIndex] = Canvas3D_Utils.color_map[indexColor].B;
                        color_array[flatImageIndex + 1] = Canvas3D_Utils.color_map[indexColor].G;
                        color_array[flatImageIndex + 2] = Canvas3D_Utils.color_map[indexColor].R;
                        color_array[flatImageIndex + 3] = Canvas3D_Utils.color_map[indexColor].A;
                    }
                }
            }
        }
    }
}
