/*
 * Drives a WPF 3D view that shows distance data either as a colour-coded flat image or as an
 * OpenGL point cloud. A background thread polls flags that DistanceProcessor raises. Every 50 ms
 * it renders the flat image through the dispatcher, shows or hides UI parts from the serial link
 * state, and refreshes the distance readout under the mouse. In point-cloud mode the OpenGL draw
 * command consumes those same flags instead. Mouse commands rotate, pan and zoom the camera by
 * writing RENVITRA_SharpGL's static look-at values, and setting properties push CLAHE, pixel size
 * and colour scheme into static renderer state.
 */
#define DEBUG

using SharpGL;
using SharpGL.WPF;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Viewer_D2.Models;
using Viewer_D2.ViewModels;
using System.Windows.Controls;

namespace Viewer_D2.ViewModels
{
    /// <summary>
    /// View model bound by the 3D canvas view; most of its behaviour works through static state
    /// shared with renderers and the distance processor rather than through its own fields.
    /// </summary>
    public class Canvas3DViewModel : ViewModelBase
    {
        private ImageSource _canvas_flat_image_3d;
        /// <summary>
        /// Scale labels for the colour spectrum: zero, half and the full
        /// D2_Const.DISTANCE_MAX_VALUE_3D, formatted with thousands separators.
        /// </summary>
        string _distance_start_text = string.Format("{0:#,0}", 0);
        string _distance_middle_text = string.Format("{0:#,0}", D2_Const.DISTANCE_MAX_VALUE_3D / 2.0);
        string _distance_end_text = string.Format("{0:#,0}", D2_Const.DISTANCE_MAX_VALUE_3D);
        bool _is_checked_depth_data = true;
        bool _is_checked_amplitude_data = false;
        bool _enable_CLAHE_data = false;
        string _flat_image_distance_info_text;
        Thickness _distance_3d_box_position;
        string _fov_text = string.Format("{0}˚", Math.Ceiling(D2_Const.HORIZONTAL_ANGLE));
        /// <summary>
        /// Eye texts are captured from the static camera once, when the instance is created, and
        /// afterwards only refreshed by the camera handlers.
        /// </summary>
        string _eye_x_text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_X));
        string _eye_y_text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Y));
        string _eye_z_text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Z));
        /// <summary>
        /// Initial CLAHE values live only here; the field initializers do not run the setters, so
        /// ColorEncodedDepthAmplitude is not given them until the bound control writes the
        /// property.
        /// </summary>
        byte _clip_limit_text = 40;
        byte _clahe_size_text = 8;
        byte _pixel_size_value;
        sbyte _color_scheme_selected_index;
        Visibility _canvas_flat_image_3d_visibility;
        Visibility _canvas_point_cloud_3d_visibility = Visibility.Hidden;
        Visibility _color_spectrum_visibility = Visibility.Hidden;
        /// <summary>
        /// Polling thread running ProcessDrawing3D for the life of the process; being a background
        /// thread it does not keep the application alive on exit.
        /// </summary>
        readonly Thread display_flat_image_thread;

        LinearGradientBrush _color_spectrum_gradient = new LinearGradientBrush();
        /// <summary>
        /// Probe point on the flat image whose distance is shown and sent; it starts at the same
        /// point that FlatImageMouseLeave resets to.
        /// </summary>
        Point MouseLeftDownPointOnFlatImage = new Point(965, 362);

        RelayCommand<UIElement> _flat_image_mouse_move;
        RelayCommand<UIElement> _flat_image_mouse_leave;
        RelayCommand<OpenGLControl> _open_gl_draw;
        RelayCommand<UIElement> _gl_mouse_left_down;
        RelayCommand<UIElement> _gl_mouse_move;
        RelayCommand<UIElement> _flat_image_3d_button_command;
        RelayCommand<UIElement> _point_cloud_3d_button_command;
        RelayCommand<object> _color_scheme_changed_command;
        RelayCommand<UIElement> _flat_image_mouse_down_command;

        /// <summary>
        /// Drag state for the OpenGL control: the last point is replaced after every handled move,
        /// so each move applies only the delta since the previous one.
        /// </summary>
        Point MouseLeftDownPointOnOpenGL;
        Point LastMousePointOnOpenGL;
        Point CurrentMousePointOnOpenGL;
        /// <summary>
        /// Camera angles in radians cached by the rotate branch of GLMouseMove and reused by the
        /// pan branch; both start at zero until the first rotation.
        /// </summary>
        double gl_YawRadian;
        double gl_PitchRadian;

        public Canvas3DViewModel()
        {
            // The thread starts before the combo box list exists, which is harmless because
            // ProcessDrawing3D never reads ColorSchemeLists.
            display_flat_image_thread = new Thread(ProcessDrawing3D);
            display_flat_image_thread.IsBackground = true;
            display_flat_image_thread.Start();

            // Must run before DrawColorSpectrum, which indexes ColorSchemeLists with the selected
            // index set here.
            InitComboBoxFor3D();
            Canvas3D_Utils.DrawColorSpectrum(ColorSpectrum, ColorSchemeLists[_color_scheme_selected_index]);
            DisplayResetButtonCommand = new RelayCommand<object>(DisplayResetButtonClicked);
        }

        public ImageSource Canvas_FlatImage3D_Source
        {
            get { return _canvas_flat_image_3d; }
            set
            {
                _canvas_flat_image_3d = value;
                OnPropertyChanged("Canvas_FlatImage3D_Source");
            }
        }

        public LinearGradientBrush ColorSpectrum
        {
            get { return _color_spectrum_gradient; }
            set
            {
                _color_spectrum_gradient = value;
                OnPropertyChanged("ColorSpectrum");
            }
        }

        public bool IsCheckedDepthData
        {
            get { return _is_checked_depth_data; }
            set
            {
                _is_checked_depth_data = value;
                OnPropertyChanged("IsCheckedDepthData");
            }
        }

        public bool IsCheckedAmplitudeData
        {
            get { return _is_checked_amplitude_data; }
            set
            {
                _is_checked_amplitude_data = value;
                OnPropertyChanged("IsCheckedAmplitudeData");
            }
        }

        /// <summary>
        /// Writing this also sets the static flag that ColorEncodedDepthAmplitude reads when it
        /// next builds a flat image.
        /// </summary>
        public bool EnableCLAHE_Data
        {
            get { return _enable_CLAHE_data; }
            set
            {
                _enable_CLAHE_data = value;
                OnPropertyChanged("EnableCLAHE_Data");
                ColorEncodedDepthAmplitude.enableCLAHE_Data = value;
            }
        }

        public string DistanceStartText
        {
            get
            {
                return _distance_start_text;
            }
            set
            {
                _distance_start_text = value;
                OnPropertyChanged("DistanceStartText");
            }
        }

        public string DistanceMiddleText
        {
            get
            {
                return _distance_middle_text;
            }
            set
            {
                _distance_middle_text = value;
                OnPropertyChanged("DistanceMiddleText");
            }
        }

        public string DistanceEndText
        {
            get
            {
                return _distance_end_text;
            }
            set
            {
                _distance_end_text = value;
                OnPropertyChanged("DistanceEndText");
            }
        }

        public string Distance3DBox_Text
        {
            get
            {
                return _flat_image_distance_info_text;
            }
            set
            {
                _flat_image_distance_info_text = value;
                OnPropertyChanged("Distance3DBox_Text");
            }
        }

        public Thickness Distance3DBox_Position
        {
            get
            {
                return _distance_3d_box_position;
            }
            set
            {
                _distance_3d_box_position = value;
                OnPropertyChanged("Distance3DBox_Position");
            }
        }

        public string FoV_Text
        {
            get
            {
                return _fov_text;
            }
            set
            {
                _fov_text = value;
                OnPropertyChanged("FoV_Text");
            }
        }

        public string Eye_X_Text
        {
            get
            {
                return _eye_x_text;
            }
            set
            {
                _eye_x_text = value;
                OnPropertyChanged("Eye_X_Text");
            }
        }

        public string Eye_Y_Text
        {
            get
            {
                return _eye_y_text;
            }
            set
            {
                _eye_y_text = value;
                OnPropertyChanged("Eye_Y_Text");
            }
        }

        public string Eye_Z_Text
        {
            get
            {
                return _eye_z_text;
            }
            set
            {
                _eye_z_text = value;
                OnPropertyChanged("Eye_Z_Text");
            }
        }

        /// <summary>
        /// Mirrors the value into ColorEncodedDepthAmplitude.ClipLimit_Value so the next flat image
        /// uses it.
        /// </summary>
        public byte ClipLimit_Text
        {
            get { return _clip_limit_text; }
            set
            {
                _clip_limit_text = value;
                OnPropertyChanged("ClipLimit_Text");
                ColorEncodedDepthAmplitude.ClipLimit_Value = value;
            }
        }

        public byte CLAHE_Size_Text
        {
            get { return _clahe_size_text; }
            set
            {
                _clahe_size_text = value;
                OnPropertyChanged("CLAHE_Size_Text");
                ColorEncodedDepthAmplitude.TilesGridSize_Value = value;
            }
        }

        /// <summary>
        /// The setter forwards the value to RENVITRA_SharpGL.PixelSize, which the point cloud
        /// renderer reads.
        /// </summary>
        public byte PixelSize_Value
        {
            get => _pixel_size_value;
            set
            {
                _pixel_size_value = value;
                OnPropertyChanged("PixelSize_Value");
                RENVITRA_SharpGL.PixelSize = value;
            }
        }

        public sbyte ColorSchemeSelectedIndex
        {
            get
            {
                return _color_scheme_selected_index;
            }
            set
            {
                _color_scheme_selected_index = value;
                OnPropertyChanged("ColorSchemeSelectedIndex");
            }
        }

        public Visibility Canvas_FlatImage3D_Visibility
        {
            get => _canvas_flat_image_3d_visibility;
            set
            {
                _canvas_flat_image_3d_visibility = value;
                OnPropertyChanged("Canvas_FlatImage3D_Visibility");
            }
        }

        public Visibility Canvas_PointCloud3D_Visibility
        {
            get => _canvas_point_cloud_3d_visibility; 
            set
            {
                _canvas_point_cloud_3d_visibility = value;
                OnPropertyChanged("Canvas_PointCloud3D_Visibility");
            }
        }

        public Visibility ColorSpectrum_Visibility
        {
            get => _color_spectrum_visibility;
            set
            {
                _color_spectrum_visibility = value;
                OnPropertyChanged("ColorSpectrum_Visibility");
            }
        }

        public ObservableCollection<String> ColorSchemeLists { get; set; }

        public ICommand DisplayResetButtonCommand { get; set; }

        /// <summary>
        /// Each command property creates its RelayCommand on first access and returns the same
        /// instance on every later access.
        /// </summary>
        public RelayCommand<UIElement> FlatImageMouseMoveCommand
        {
            get
            {
                if (_flat_image_mouse_move == null)
                {
                    _flat_image_mouse_move = new RelayCommand<UIElement>(FlatImageMouseMove);
                }

                return _flat_image_mouse_move;
            }
        }

        public RelayCommand<UIElement> FlatImageMouseLeaveCommand
        {
            get
            {
                if (_flat_image_mouse_leave == null)
                {
                    _flat_image_mouse_leave = new RelayCommand<UIElement>(FlatImageMouseLeave);
                }

                return _flat_image_mouse_leave;
            }
        }

        public RelayCommand<OpenGLControl> OpenGLDrawCommand
        {
            get
            {
                if (_open_gl_draw == null)
                {
                    _open_gl_draw = new RelayCommand<OpenGLControl>(OpenGLDraw);
                }

                return _open_gl_draw;
            }
        }

        public RelayCommand<UIElement> GLMouseLeftDownCommand
        {
            get
            {
                if (_gl_mouse_left_down == null)
                {
                    _gl_mouse_left_down = new RelayCommand<UIElement>(GLMouseLeftDown);
                }

                return _gl_mouse_left_down;
            }
        }

        public RelayCommand<UIElement> GLMouseMoveCommand
        {
            get
            {
                if (_gl_mouse_move == null)
                {
                    _gl_mouse_move = new RelayCommand<UIElement>(GLMouseMove);
                }

                return _gl_mouse_move;
            }
        }

        public RelayCommand<UIElement> FlatImage3D_ButtonCommand
        {
            get
            {
                if (_flat_image_3d_button_command == null)
                {
                    _flat_image_3d_button_command = new RelayCommand<UIElement>(FlatImage3D_ButtonClicked);
                }

                return _flat_image_3d_button_command;
            }
        }

        public RelayCommand<UIElement> PointCloud3D_ButtonCommand
        {
            get
            {
                if (_point_cloud_3d_button_command == null)
                {
                    _point_cloud_3d_button_command = new RelayCommand<UIElement>(PointCloud3D_ButtonClicked);
                }

                return _point_cloud_3d_button_command;
            }
        }

        public RelayCommand<object> ColorSchemeChangedCommand
        {
            get
            {
                if (_color_scheme_changed_command == null)
                {
                    _color_scheme_changed_command = new RelayCommand<object>(ColorSchemeChanged);
                }

                return _color_scheme_changed_command;
            }
        }

        public RelayCommand<UIElement> FlatImageMouseDownCommand
        {
            get
            {
                if(_flat_image_mouse_down_command == null)
                {
                    _flat_image_mouse_down_command = new RelayCommand<UIElement>(FlatImageMouseClick);
                }

                return _flat_image_mouse_down_command;
            }
        }

        /// <summary>
        /// Reads the backing field rather than a parameter, so it relies on the bound selected
        /// index having been written before the command runs; it rebuilds the spectrum brush and
        /// the OpenGL colour map together.
        /// </summary>
        private void ColorSchemeChanged(object parameter)
        {
            Canvas3D_Utils.DrawColorSpectrum(ColorSpectrum, ColorSchemeLists[_color_scheme_selected_index]);
        }

        /// <summary>
        /// Resets the camera through InitSharpGLSetting and then republishes the eye position; the
        /// cached yaw and pitch radians used for panning are not reset here.
        /// </summary>
        private void DisplayResetButtonClicked(object parameter)
        {
            RENVITRA_SharpGL.InitSharpGLSetting();

            Eye_X_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_X));
            Eye_Y_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Y));
            Eye_Z_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Z));
        }

        /// <summary>
        /// Moves the probe only while tracking is enabled; a click on the image freezes it at its
        /// current point.
        /// </summary>
        private void FlatImageMouseMove(UIElement Canvas_FlatImage3D)
        {

            if (Canvas3D_Utils.EnableMousePositionMoving)
            {
                MouseLeftDownPointOnFlatImage = Mouse.GetPosition(Canvas_FlatImage3D);
            }
        }

        private void FlatImageMouseLeave(object parameter)
        {
            if (Canvas3D_Utils.EnableMousePositionMoving)
            {
                MouseLeftDownPointOnFlatImage = new Point(965, 362); // Center of Flat Image 3D
            }
        }

        /// <summary>
        /// Each click toggles both probe tracking and the sending of 3D messages, so the two stay
        /// paired as long as both start in matching states.
        /// </summary>
        private void FlatImageMouseClick(UIElement Canvas_FlatImage3D)
        {
            Canvas3D_Utils.EnableMousePositionMoving = !Canvas3D_Utils.EnableMousePositionMoving;
            MsgQueue_Sender.Instance.ToggleEnableSendMessage3D();
        }

        /// <summary>
        /// Records the press point as the drag origin so the first GLMouseMove measures its delta
        /// from here rather than from a stale point.
        /// </summary>
        private void GLMouseLeftDown(UIElement OpenGLControl)
        {
            if (OpenGLControl != null)
            {
                MouseLeftDownPointOnOpenGL = Mouse.GetPosition(OpenGLControl);
                LastMousePointOnOpenGL = MouseLeftDownPointOnOpenGL;
            }
        }

        /// <summary>
        /// Zooms by moving the eye a fixed 6000 units along the viewing direction from yaw and
        /// pitch. For yaw 0 and pitch 0, zoomX and zoomY are 0 and zoomZ is -1 times -1 times 6000,
        /// so 6000; a positive wheel delta lowers LookAtEye_Z by 6000 and a negative one raises it.
        /// LookAtCenter is left unchanged.
        /// </summary>
        public void GLMouseWheel(object sender, MouseWheelEventArgs e)
        {
            int hEyeRadius = 6000;
            double yawRadian = RENVITRA_Converter.ConvertDegreeToRadian(RENVITRA_SharpGL.GLMouse_YawAngle);
            double pitchRadian = RENVITRA_Converter.ConvertDegreeToRadian(RENVITRA_SharpGL.GLMouse_PitchAngle);

            double zoomX = -Math.Sin(yawRadian) * -Math.Cos(pitchRadian) * hEyeRadius;
            double zoomY = Math.Sin(pitchRadian) * hEyeRadius;
            double zoomZ = -Math.Cos(yawRadian) * -Math.Cos(pitchRadian) * hEyeRadius;

            if (e.Delta > 0)
            {
                RENVITRA_SharpGL.LookAtEye_X -= zoomX;
                RENVITRA_SharpGL.LookAtEye_Y -= zoomY;
                RENVITRA_SharpGL.LookAtEye_Z -= zoomZ;
            }
            else
            {
                RENVITRA_SharpGL.LookAtEye_X += zoomX;
                RENVITRA_SharpGL.LookAtEye_Y += zoomY;
                RENVITRA_SharpGL.LookAtEye_Z += zoomZ;
            }

            Eye_X_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_X));
            Eye_Y_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Y));
            Eye_Z_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Z));
        }

        /// <summary>
        /// Only acts while the left button is held. Delta is last minus current, and Y is negated,
        /// so dragging right 30 pixels gives MouseMove_X of -30 and dragging down gives a positive
        /// MouseMove_Y.
        /// </summary>
        private void GLMouseMove(UIElement OpenGLControl)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                CurrentMousePointOnOpenGL = Mouse.GetPosition(OpenGLControl);

                Vector distanceFromLastToCurrent = LastMousePointOnOpenGL - CurrentMousePointOnOpenGL;

                double MouseMove_X = distanceFromLastToCurrent.X;
                double MouseMove_Y = -distanceFromLastToCurrent.Y;

                // Ctrl-drag pans: the same offset is added to eye and centre, so the view
                // direction is kept; each pixel moves 10 units, split by the cached yaw and pitch
                // into screen-right and screen-up components.
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    double translateX = Math.Cos(gl_YawRadian) * (MouseMove_X * 10);
                    double translateZ = -Math.Sin(gl_YawRadian) * (MouseMove_X * 10);

                    double translate2X = Math.Sin(gl_PitchRadian) * -Math.Sin(gl_YawRadian) * (MouseMove_Y * 10);
                    double translateY = Math.Cos(gl_PitchRadian) * (MouseMove_Y * 10);
                    double translate2Z = Math.Sin(gl_PitchRadian) * -Math.Cos(gl_YawRadian) * (MouseMove_Y * 10);

                    RENVITRA_SharpGL.LookAtEye_X += translateX + translate2X;
                    RENVITRA_SharpGL.LookAtEye_Y += translateY;
                    RENVITRA_SharpGL.LookAtEye_Z += translateZ + translate2Z;

                    RENVITRA_SharpGL.LookAtCenter_X += translateX + translate2X;
                    RENVITRA_SharpGL.LookAtCenter_Y += translateY;
                    RENVITRA_SharpGL.LookAtCenter_Z += translateZ + translate2Z;

                }
                else
                {
                    // Three pixels per degree: a 30 pixel drag right lowers yaw by 10 degrees.
                    // Angles beyond plus or minus 360 are wrapped with the remainder operator,
                    // which keeps the sign, so 370 becomes 10 and -370 becomes -10.
                    RENVITRA_SharpGL.GLMouse_YawAngle += MouseMove_X / 3;
                    if (RENVITRA_SharpGL.GLMouse_YawAngle > 360 || RENVITRA_SharpGL.GLMouse_YawAngle < -360)
                        RENVITRA_SharpGL.GLMouse_YawAngle %= 360;

                    RENVITRA_SharpGL.GLMouse_PitchAngle += MouseMove_Y / 3;
                    if (RENVITRA_SharpGL.GLMouse_PitchAngle > 360 || RENVITRA_SharpGL.GLMouse_PitchAngle < -360)
                        RENVITRA_SharpGL.GLMouse_PitchAngle %= 360;

                    gl_YawRadian = RENVITRA_Converter.ConvertDegreeToRadian(RENVITRA_SharpGL.GLMouse_YawAngle);
                    gl_PitchRadian = RENVITRA_Converter.ConvertDegreeToRadian(RENVITRA_SharpGL.GLMouse_PitchAngle);

                    // Distance of the eye from the origin, kept as the orbit radius so rotation
                    // changes only direction: the eye is placed back on a sphere around the
                    // origin, not around LookAtCenter.
                    double hEyeRadius = Math.Sqrt(Math.Pow(RENVITRA_SharpGL.LookAtEye_X, 2) + Math.Pow(RENVITRA_SharpGL.LookAtEye_Y, 2) + Math.Pow(RENVITRA_SharpGL.LookAtEye_Z, 2));

                    RENVITRA_SharpGL.LookAtEye_X = hEyeRadius * Math.Sin(gl_YawRadian) * Math.Cos(gl_PitchRadian);
                    RENVITRA_SharpGL.LookAtEye_Y = hEyeRadius * Math.Sin(gl_PitchRadian);
                    RENVITRA_SharpGL.LookAtEye_Z = hEyeRadius * Math.Cos(gl_YawRadian) * Math.Cos(gl_PitchRadian);
                }

                Eye_X_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_X));
                Eye_Y_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Y));
                Eye_Z_Text = string.Format("{0}", Math.Ceiling(RENVITRA_SharpGL.LookAtEye_Z));
                // Stored only after a handled move, so moves without the button held do not shift
                // the drag origin.
                LastMousePointOnOpenGL = CurrentMousePointOnOpenGL;
            }
        }

        /// <summary>
        /// Switching to the flat image clears IsPointCloudMode, which hands the data flags back to
        /// the polling thread.
        /// </summary>
        private void FlatImage3D_ButtonClicked(object parameter)
        {
            Canvas_PointCloud3D_Visibility = Visibility.Hidden;
            Canvas_FlatImage3D_Visibility = Visibility.Visible;
            Canvas3D_Utils.IsPointCloudMode = false;
        }

        /// <summary>
        /// Resets the camera before showing the point cloud; setting IsPointCloudMode makes the
        /// polling thread leave the data flags for OpenGLDraw to consume.
        /// </summary>
        private void PointCloud3D_ButtonClicked(object parameter)
        {
            RENVITRA_SharpGL.InitSharpGLSetting();

            Canvas_PointCloud3D_Visibility = Visibility.Visible;
            Canvas_FlatImage3D_Visibility = Visibility.Hidden;
            Canvas3D_Utils.IsPointCloudMode = true;
        }

        /// <summary>
        /// The order of these names must match the case labels in Canvas3D_Utils.DrawColorSpectrum,
        /// since the selected index picks the name passed there.
        /// </summary>
        private void InitComboBoxFor3D()
        {
            ColorSchemeLists = new ObservableCollection<string>() { "HUE", "RGB", "GRAY" };
            _color_scheme_selected_index = 0;
        }

        /// <summary>
        /// Endless loop on the background thread. Each flag is cleared only after its image is
        /// drawn, and only outside point-cloud mode. The UI visibility update runs synchronously on
        /// the dispatcher, and when the serial port is closed the flat image is also cleared.
        /// </summary>
        private void ProcessDrawing3D()
        {
            while (true)
            {
                if (DistanceProcessor.hasDepthData3D && !Canvas3D_Utils.IsPointCloudMode)
                {
                    DrawFlatImage3D();
                    DistanceProcessor.hasDepthData3D = false;
                }

                if (DistanceProcessor.hasDepthAndAmplitudeData3D && !Canvas3D_Utils.IsPointCloudMode)
                {
                    DrawFlatImage3D();
                    DistanceProcessor.hasDepthAndAmplitudeData3D = false;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (SerialUart.Instance.IsOpened())
                    {
                        DisplayUIComponent3D(true);
                    }
                    else
                    {
                        DisplayUIComponent3D(false);
                        Canvas_FlatImage3D_Source = null;
                    }
                }));


                // Runs on this worker thread each pass, so the readout and the message queue are
                // refreshed about every 50 ms even without new data.
                DisplayDistanceInfo3D();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Called with the OpenGL control on each draw. In point-cloud mode it generates the cloud
        /// once per raised flag and clears that flag, so frames without new data leave the last
        /// cloud unchanged. Errors are written to the debug output and the error log instead of
        /// propagating.
        /// </summary>
        private void OpenGLDraw(OpenGLControl SharpGLControl)
        {
            try
            {
                if (Canvas3D_Utils.IsPointCloudMode)
                {
                    if (DistanceProcessor.hasDepthData3D)
                    {
                        OpenGL gl1 = SharpGLControl.OpenGL;
                        RENVITRA_SharpGL.GeneratePointCloud3D(ref gl1, IsCheckedDepthData, IsCheckedAmplitudeData);
                        DistanceProcessor.hasDepthData3D = false;
                        Logger.WriteLogDataPointCloud3D();
                    }

                    if (DistanceProcessor.hasDepthAndAmplitudeData3D)
                    {
                        OpenGL gl2 = SharpGLControl.OpenGL;
                        RENVITRA_SharpGL.GeneratePointCloud3D(ref gl2,IsCheckedDepthData, IsCheckedAmplitudeData);
                        DistanceProcessor.hasDepthAndAmplitudeData3D = false;
                        Logger.WriteLogDataPointCloud3D();
                    }
                }
            }
            catch (Exception err)
            {
                // The DEBUG symbol defined at the top of this file keeps Debug.WriteLine calls
                // compiled in here whatever the build configuration.
                Debug.WriteLine("Error (SharpGLControlDraw) ==> " + err.Message + "\n" + err.StackTrace);
                Logger.SaveErrorLog(err);
            }
        }

        /// <summary>
        /// Called from the polling thread; the bitmap is built and converted inside a synchronous
        /// dispatcher call, so the worker waits until the image source has been replaced on the UI
        /// thread.
        /// </summary>
        private void DrawFlatImage3D()
        {
            if (!Canvas3D_Utils.IsPointCloudMode)
            {
                try
                {
#region Draw Flat image
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        using System.Drawing.Bitmap flatImage = ColorEncodedDepthAmplitude.GenerateFlatImage3D(IsCheckedDepthData, IsCheckedAmplitudeData);
                        Canvas_FlatImage3D_Source = ColorEncodedDepthAmplitude.ConvertBitmapToBitmapImage(flatImage);
                    }));
                    Logger.WriteLogData3D(); // For Debug Log
#endregion
                }
                catch (Exception err)
                {
                    Debug.WriteLine("Error (Drawing3D_Data) ==> " + err.Message + "\n" + err.StackTrace);
                    Logger.SaveErrorLog(err);
                }
            }
        }

        /// <summary>
        /// When enabled, the flat image is shown only outside point-cloud mode; the point cloud
        /// visibility is never changed here, only by the mode buttons.
        /// </summary>
        public void DisplayUIComponent3D(bool isEnabledUI)
        {
            if (isEnabledUI)
            {
                ColorSpectrum_Visibility = Visibility.Visible;

                Canvas_FlatImage3D_Visibility = Canvas3D_Utils.IsPointCloudMode ? Visibility.Hidden : Visibility.Visible;
            }

            else
            {
                ColorSpectrum_Visibility = Visibility.Hidden;

                Canvas_FlatImage3D_Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Maps the probe point to an index into DistanceProcessor.distance_buffer_3d, shows that
        /// distance in a box beside the cursor and sends it to the message queue; with no checked
        /// buffer the text is cleared.
        /// </summary>
        private void DisplayDistanceInfo3D()
        {
            if (DistanceProcessor.hasCheckedBuffer3D)
            {
                // Scales pixels to buffer columns and rows: X 482.5 gives half of
                // MAX_X_ANGLE_DIRECTION, truncated. X 965 gives the full width, which fails the
                // bound test below and is clamped to the last column.
                int ColorImageWidthTo3DCanvas = (int)(MouseLeftDownPointOnFlatImage.X * (D2_Const.MAX_X_ANGLE_DIRECTION / 965.0));
                int ColorImageHeightTo3DCanvas = (int)(MouseLeftDownPointOnFlatImage.Y * (D2_Const.MAX_Y_ANGLE_DIRECTION / 362.0));

                if (!(ColorImageWidthTo3DCanvas < D2_Const.MAX_X_ANGLE_DIRECTION))
                {
                    ColorImageWidthTo3DCanvas = D2_Const.MAX_X_ANGLE_DIRECTION - 1;
                }

                if (!(ColorImageHeightTo3DCanvas < D2_Const.MAX_Y_ANGLE_DIRECTION))
                {
                    ColorImageHeightTo3DCanvas = D2_Const.MAX_Y_ANGLE_DIRECTION - 1;
                }

                // Row-major index: column plus row times the row width.
                int distance1D_MousePoint = ColorImageWidthTo3DCanvas + ColorImageHeightTo3DCanvas * D2_Const.MAX_X_ANGLE_DIRECTION;

                double newPositionX = MouseLeftDownPointOnFlatImage.X + 10;
                double newPositionY = MouseLeftDownPointOnFlatImage.Y;

                Distance3DBox_Text = String.Format("{0} mm", DistanceProcessor.distance_buffer_3d[distance1D_MousePoint]);
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(DistanceProcessor.distance_buffer_3d[distance1D_MousePoint]);

                // Keeps the box inside the bottom edge: a probe Y of 350 gives 365, above 362, so
                // the box is set to 347, which is 362 minus 15.
                if (MouseLeftDownPointOnFlatImage.Y + 15 > 362)
                {
                    newPositionY = 347;
                }

                Distance3DBox_Position = new Thickness(newPositionX, newPositionY, 0, 0);
            }
            else
            {
                Distance3DBox_Text = "";
            }
        }
    }

    /// <summary>
    /// Static mode flags and colour-map helpers shared by the view model and the renderers.
    /// </summary>
    public class Canvas3D_Utils
    {
        public static bool IsFlatImageMode = true;
        public static bool IsPointCloudMode = false;
        public static bool EnableMousePositionMoving = true;

        // Colours between the gradient stops of the chosen scheme (RENVITRA_SharpGL.InitColorMap)
        public static List<Color> color_map = new List<Color>();

        /// <summary>
        /// Key colours of the last drawn scheme; a name not matched by the switch reuses the
        /// colours from the previous call.
        /// </summary>
        private static Color[] main_colors;

        /// <summary>
        /// Clears the brush stops first so repeated calls do not pile up, then spaces the key
        /// colours evenly over 0 to 1. Six HUE colours give stops at 0, 0.2, 0.4, 0.6, 0.8 and 1,
        /// and GRAY gives 0 and 1. The same stops are then passed to RENVITRA_SharpGL.InitColorMap
        /// so the point cloud uses matching colours.
        /// </summary>
        public static void DrawColorSpectrum(LinearGradientBrush color_spectrum, string color_mode)
        {
            color_spectrum.GradientStops.Clear();

            switch (color_mode)
            {
                case "HUE":
                    main_colors = new Color[] { Colors.Blue, Colors.Yellow, Colors.Red, Colors.Blue, Colors.Yellow, Colors.Red };
                    break;
                case "RGB":
                    main_colors = new Color[] { Colors.Blue, Colors.Yellow, Colors.Red };
                    break;
                case "GRAY":
                    main_colors = new Color[] { Colors.Black, Colors.White };
                    break;
            }

            float padding = 1.0f / (main_colors.Length - 1);

            for (byte index = 0; index < main_colors.Length; index++)
            {
                color_spectrum.GradientStops.Add(new GradientStop(main_colors[index], padding * (index)));
            }

            RENVITRA_SharpGL.InitColorMap(color_spectrum.GradientStops, (byte)main_colors.Length);
        }
    }
}
