/*
 * Renders the current frame as an OpenGL point cloud with a field-of-view wireframe and coloured
 * axes, and builds the colour map that both views share. GeneratePointCloud3D sets projection and
 * camera from the static fields and opens one point batch. It fills the batch from the depth or
 * amplitude path, closes it, then draws grid and axes. Each point comes from
 * DistortionTable.TransformPixel and is drawn with y and z negated. The depth path also records
 * every transformed pixel and rebuilds the PCD list. InitColorMap must run before rendering, and
 * InitSharpGLSetting resets the camera.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

using SharpGL;
using SharpGL.Enumerations;

using Viewer_D2.ViewModels;

namespace Viewer_D2.Models
{
    public class RENVITRA_SharpGL
    {
        // Set Field of View for OpenGL Object
        static double _perspective_fov = 0;

        // Set the NearZ and FarZ Value for Distance
        static double _perspective_near = 0, _perspective_far = 0;

        // Set the Direction of Camera
        static double _look_at_up_x = 0, _look_at_up_y = 0, _look_at_up_z = 0;

        // Line Width between two points in point cloud
        public static float PixelSize = 1;

        // Set the Position of Camera
        public static double LookAtEye_X = 0, LookAtEye_Y = 0, LookAtEye_Z = 100000;

        // Rotate the Camera when Yaw(X) and Pitch(Y)
        public static double LookAtCenter_X = 0, LookAtCenter_Y = 0, LookAtCenter_Z = 0;

        public static double GLMouse_YawAngle = 0, GLMouse_PitchAngle = 0;    // Rotate Angle

        /// <summary>
        /// Also the divisor for each rectangle's fraction of the full size; kept as float so i /
        /// _gl_line_count is fractional.
        /// </summary>
        static readonly float _gl_line_count = 2;     // For Drawing Lines of FoV 3D
        static readonly float _gl_line_length = 200;   // For Drawing RGB Axis
        static readonly float _gl_line_center = 1000f; // For Drawing Lines

        const int COLOR_STEPS_PER_STOP = 256; // Colours between two gradient stops

        /// <summary>
        /// Places the eye at z = 100000 looking toward z = -1000 with +Y up. gl.Perspective takes
        /// degrees, so the view is a narrow 1-degree cone. The far plane is INVALID_DATA_3D.
        /// </summary>
        public static void InitSharpGLSetting()
        {
            _perspective_fov = 1;
            _perspective_near = 0;
            _perspective_far = D2_Const.INVALID_DATA_3D;

            _look_at_up_x = 0;
            _look_at_up_y = 1;
            _look_at_up_z = 0;

            LookAtEye_X = 0;
            LookAtEye_Y = 0;
            LookAtEye_Z = 100000;

            LookAtCenter_X = 0.0;
            LookAtCenter_Y = 0.0;
            LookAtCenter_Z = -1000.0;

            GLMouse_YawAngle = 0;
            GLMouse_PitchAngle = 0;
        }

        // Fill Canvas3D_Utils.color_map with the colours between each two gradient stops
        public static void InitColorMap(GradientStopCollection gradient_stops, byte color_count)
        {
            List<Color> color_map = new List<Color>();

            // For each adjacent pair among the first color_count stops, adds 256 colours from the
            // start stop up to but excluding the end stop, with ratio 0, 1/256, ..., 255/256.
            // color_count must be at least 1 and at most the number of stops.
            for (byte index = 0; index < color_count - 1; ++index)
            {
                Color start_color = gradient_stops[index].Color;
                Color end_color = gradient_stops[index + 1].Color;

                for (int step = 0; step < COLOR_STEPS_PER_STOP; ++step)
                {
                    double ratio = (double)step / COLOR_STEPS_PER_STOP;

                    // FromRgb makes each interpolated colour opaque, and the byte cast truncates:
                    // step 128 from R = 0 to R = 255 gives 127.5, stored as 127.
                    color_map.Add(Color.FromRgb(
                        (byte)(start_color.R + (end_color.R - start_color.R) * ratio),
                        (byte)(start_color.G + (end_color.G - start_color.G) * ratio),
                        (byte)(start_color.B + (end_color.B - start_color.B) * ratio)));
                }
            }
            // Ends the map with the last stop itself, so it holds (color_count - 1) * 256 + 1
            // colours, e.g. 513 for three stops; this entry keeps the stop's own alpha.
            color_map.Add(gradient_stops[color_count - 1].Color);

            Canvas3D_Utils.color_map = color_map;
        }

        /// <summary>
        /// Draws one frame and returns the same gl instance. Depth wins when both flags are set;
        /// with neither set the point batch is empty, but the grid and axes are still drawn.
        /// </summary>
        public static OpenGL GeneratePointCloud3D(ref OpenGL gl, bool isCheckedDepthData, bool isCheckedAmplitudeData)
        {
            gl.ShadeModel(ShadeModel.Flat);
            gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);

            gl.MatrixMode(MatrixMode.Projection);
            gl.LoadIdentity();

            // The aspect ratio follows the current surface, so resizing does not stretch the
            // cloud. LookAt runs while the projection matrix is current, so the camera lives in
            // the projection, and the modelview matrix is not reset here.
            gl.Perspective(_perspective_fov,
                            ((float)gl.RenderContextProvider.Width / (float)gl.RenderContextProvider.Height),
                            _perspective_near, _perspective_far);

            gl.LookAt(LookAtEye_X, LookAtEye_Y, LookAtEye_Z,
                      LookAtCenter_X, LookAtCenter_Y, LookAtCenter_Z,
                      _look_at_up_x, _look_at_up_y, _look_at_up_z);

            gl.MatrixMode(MatrixMode.Modelview);
            gl.Viewport(0, 0, gl.RenderContextProvider.Width, gl.RenderContextProvider.Height);
            gl.PointSize(PixelSize);

            // Draw an each FoV Boxes
            double width_half = 80;
            double height_half = 30;
            double perimeter_angle_w = D2_Const.HORIZONTAL_ANGLE / 2d;

            // Half-angles that the focal length gives for half-sizes of 80 and 30 pixels,
            // converted with VIEWER_Const.HALF_ANGLE / π.
            double view_width_radian = Math.Atan(width_half / D2_Const.FOCAL_LENGTH_3D);
            double view_height_radian = Math.Atan(height_half / D2_Const.FOCAL_LENGTH_3D);

            double view_width_angle = view_width_radian * (VIEWER_Const.HALF_ANGLE / Math.PI);
            double view_height_angle = view_height_radian * (VIEWER_Const.HALF_ANGLE / Math.PI);

            // Ratios of the configured half field of view to those half-angles; DrawFoVGrid scales
            // the rectangle edges by them.
            double differenceA_H = perimeter_angle_w / view_width_angle;
            double differenceA_V = D2_Const.VERTICAL_ANGLE / 2d / view_height_angle;

            gl.Enable(OpenGL.GL_POINT_SMOOTH);
            // Every point goes into this single GL_POINTS batch, so each return path must call
            // gl.End before other primitives begin; OpenGL does not allow nested Begin.
            gl.Begin(OpenGL.GL_POINTS);

            if (isCheckedDepthData)
            {
                ApplyDepthPointCloudColors(ref gl, ref DistanceProcessor.distance_buffer_3d);
            }
            else if (isCheckedAmplitudeData)
            {
                // Amplitude point cloud only when amplitude data was received
                if (DistanceProcessor.hasDepthAndAmplitudeData3D == false)
                {
                    // Closes the open batch, then draws grid and axes without touching the
                    // amplitude matrices.
                    gl.End();
                    DrawFoVGrid(gl, width_half, height_half, differenceA_H, differenceA_V);
                    DrawAxisOpenGL(gl);
                    return gl;
                }

                ColorEncodedDepthAmplitude.InitAmplitudeMatrix();
                // Equalisation runs every frame here, even when enableCLAHE_Data is off and the
                // raw matrix is drawn.
                ColorEncodedDepthAmplitude.SetParameterForCLAHE();

                if (!ColorEncodedDepthAmplitude.enableCLAHE_Data)
                {
                    ApplyAmplitudePointCloud(ref gl, ref DistanceProcessor.distance_buffer_3d, 
                                             ref ColorEncodedDepthAmplitude.matrix_raw_amplitude);
                }
                else if (ColorEncodedDepthAmplitude.enableCLAHE_Data)
                {
                    ApplyAmplitudePointCloud(ref gl, ref DistanceProcessor.distance_buffer_3d, 
                                             ref ColorEncodedDepthAmplitude.matrix_CLAHE_applied_amplitude);
                }
            }

            gl.End();

            DrawFoVGrid(gl, width_half, height_half, differenceA_H, differenceA_V);
            DrawAxisOpenGL(gl);

            return gl;
        }

        /// <summary>
        /// Stores the transformed coordinates of every pixel into distance_buffer_pointcloud3d at
        /// index 3 * pixel. Only drawn points go into the PCD list. Colour comes from transformed z
        /// rather than raw distance, and overflow and saturation get no special colour.
        /// </summary>
        public static void ApplyDepthPointCloudColors(ref OpenGL gl, ref ushort[] distance_buffer_3d)
        {
            double rate_for_color_mapping = D2_Const.DISTANCE_MAX_VALUE_3D / Canvas3D_Utils.color_map.Count;
            double pixelX = 0, pixelY = 0, pixelZ = 0;

            int indexStride = 0;

            // Emptied first so the list holds only this frame's points.
            ManagePcdprocessor.ResetPcdList();

            for (byte y = 0; y < D2_Const.MAX_Y_ANGLE_DIRECTION; ++y)
            {
                for (byte x = 0; x < D2_Const.MAX_X_ANGLE_DIRECTION; ++x)
                {
                    DistortionTable.Instance.TransformPixel(x, y, distance_buffer_3d[indexStride],
                                                            ref pixelX, ref pixelY, ref pixelZ);

                    DistanceProcessor.distance_buffer_pointcloud3d[indexStride * 3] = pixelX;
                    DistanceProcessor.distance_buffer_pointcloud3d[indexStride * 3 + 1] = pixelY;
                    DistanceProcessor.distance_buffer_pointcloud3d[indexStride * 3 + 2] = pixelZ;

                    // z picks entry floor(z / rate), clamped to the last entry; with rate 20, z =
                    // 410.5 gives entry 20.
                    int indexColor = ((int)(pixelZ / rate_for_color_mapping)) >= Canvas3D_Utils.color_map.Count ? Canvas3D_Utils.color_map.Count - 1 : (int)(pixelZ / rate_for_color_mapping);

                    // The test uses the raw distance, so values at or above the maximum are
                    // neither drawn nor listed, though their coordinates were already stored.
                    if (distance_buffer_3d[indexStride] < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        gl.Color((float)(Canvas3D_Utils.color_map[indexColor].R / 255d), (float)(Canvas3D_Utils.color_map[indexColor].G / 255d), (float)(Canvas3D_Utils.color_map[indexColor].B / 255d));
                        
                        // y and z are flipped for display, and w = 2 makes OpenGL halve the
                        // position; the PCD list gets the unflipped, unhalved values.
                        gl.Vertex4f((float)(pixelX), (float)(pixelY * -1), (float)(pixelZ * -1), 2);
                        ManagePcdprocessor.AddPointcloud(new Pcdprocessor(pixelX, pixelY, pixelZ));
                    }
                    // Advances in row-major order, matching y * MAX_X_ANGLE_DIRECTION + x.
                    indexStride++;
                }
            }
        }

        /// <summary>
        /// Uses the same transform and visibility test as the depth path, coloured from the given
        /// amplitude matrix; it stores no coordinates and leaves the PCD list alone.
        /// </summary>
        private static void ApplyAmplitudePointCloud(ref OpenGL gl, ref ushort[] distance_buffer_3d, ref OpenCvSharp.Mat amplitude_data)
        {
            double rate_for_color_mapping = 255d / Canvas3D_Utils.color_map.Count;
            double pixelX = 0, pixelY = 0, pixelZ = 0;

            int indexStride = 0;

            for (byte y = 0; y < D2_Const.MAX_Y_ANGLE_DIRECTION; ++y)
            {
                for (byte x = 0; x < D2_Const.MAX_X_ANGLE_DIRECTION; ++x)
                {
                    DistortionTable.Instance.TransformPixel(x, y, distance_buffer_3d[indexStride],
                                                            ref pixelX, ref pixelY, ref pixelZ);

                    // Amplitude byte a picks entry floor(a * Count / 255), clamped, so a = 255
                    // lands on the last entry.
                    int indexColor = ((int)(amplitude_data.At<byte>(y, x) / rate_for_color_mapping)) >= Canvas3D_Utils.color_map.Count ? Canvas3D_Utils.color_map.Count - 1 : (int)(amplitude_data.At<byte>(y, x) / rate_for_color_mapping);

                    if (distance_buffer_3d[indexStride] < D2_Const.DISTANCE_MAX_VALUE_3D)
                    {
                        gl.Color((float)(Canvas3D_Utils.color_map[indexColor].R / 255d), (float)(Canvas3D_Utils.color_map[indexColor].G / 255d), (float)(Canvas3D_Utils.color_map[indexColor].B / 255d));

                        gl.Vertex4f((float)(pixelX), (float)(pixelY * -1), (float)(pixelZ * -1), 2);
                    }
                    indexStride++;
                }
            }
        }

        /// <summary>
        /// Draws _gl_line_count nested rectangles centred on the z axis, each joined to the origin
        /// by corner rays, forming a wireframe pyramid. The outer one sits at z = -1000 with
        /// half-width 80 * (1000 / FOCAL_LENGTH_3D) * differenceA_H. With a count of 2, the inner
        /// one is half that size at z = -500.
        /// </summary>
        private static void DrawFoVGrid(OpenGL gl, double width_half, double height_half, double differenceA_H, double differenceA_V)
        {
            double temp_line_length = _gl_line_center / D2_Const.FOCAL_LENGTH_3D;
            double divide_height_length = height_half * temp_line_length * differenceA_V;
            double divide_width_length = width_half * temp_line_length * differenceA_H;
            double focal_length = _gl_line_center * -1;

            gl.Color(0.15, 0.15, 0.15);
            gl.Begin(OpenGL.GL_LINES);
            for (double i = 1; i <= (_gl_line_count); i++)
            {
                double x_pixel_val = divide_width_length * (i / _gl_line_count);
                double y_pixel_val = divide_height_length * (i / _gl_line_count);
                double focal_length_val = focal_length * (i / _gl_line_count);

                // Each vertex pair is one segment; these four run from the origin to the corners.
                gl.Vertex(0, 0, 0);    // Top-Right Line
                gl.Vertex(x_pixel_val, y_pixel_val, focal_length_val);
                gl.Vertex(0, 0, 0);    // Bottom-Right Line
                gl.Vertex(x_pixel_val, y_pixel_val * -1, focal_length_val);
                gl.Vertex(0, 0, 0);    // Bottom-Left Line
                gl.Vertex(x_pixel_val * -1, y_pixel_val * -1, focal_length_val);
                gl.Vertex(0, 0, 0);    // Top-Left Line
                gl.Vertex(x_pixel_val * -1, y_pixel_val, focal_length_val);

                // These four segments join the corners in turn to close the rectangle.
                gl.Vertex(x_pixel_val, y_pixel_val, focal_length_val); // Top Boundary
                gl.Vertex(x_pixel_val, y_pixel_val * -1, focal_length_val);
                gl.Vertex(x_pixel_val, y_pixel_val * -1, focal_length_val); // Bottom Boundary
                gl.Vertex(x_pixel_val * -1, y_pixel_val * -1, focal_length_val);
                gl.Vertex(x_pixel_val * -1, y_pixel_val * -1, focal_length_val); // Left Boundary
                gl.Vertex(x_pixel_val * -1, y_pixel_val, focal_length_val);
                gl.Vertex(x_pixel_val * -1, y_pixel_val, focal_length_val); // Right Boundary
                gl.Vertex(x_pixel_val, y_pixel_val, focal_length_val);
            }
            gl.End();
        }

        /// <summary>
        /// Draws 200-unit lines from the origin along +X, -Y and -Z, the same negated directions
        /// the point vertices use.
        /// </summary>
        private static void DrawAxisOpenGL(OpenGL gl)
        {
            gl.Begin(BeginMode.LineStrip);
            gl.Color(1f, 0f, 0f);    // red X
            gl.Vertex(0, 0, 0);
            gl.Vertex(_gl_line_length, 0, 0);// Right X
            gl.End();
            gl.Flush();

            gl.Begin(BeginMode.LineStrip);
            gl.Color(0.0f, 1f, 0.0f);     // green Y
            gl.Vertex(0, 0, 0);
            gl.Vertex(0, _gl_line_length * -1, 0); // Up Y
            gl.End();
            gl.Flush();

            gl.Begin(BeginMode.LineStrip);
            gl.Color(0f, 0f, 1f);    // blue Z
            gl.Vertex(0, 0, 0);
            gl.Vertex(0, 0, _gl_line_length * -1);// Forward Z
            gl.End();
            gl.Flush();
        }
    }
}
