/*
 * Draws a 2D sensor scan as yellow dots over a fan-shaped range grid and shows the distance and
 * angle under the pointer. A background thread loops about every 50 ms. When new 2D depth data is
 * flagged, it renders the dots on the UI dispatcher. It also shows or hides both canvases
 * depending on whether the serial port is open, redraws the grid, and then updates the readout.
 * Mouse handlers move or freeze the point the readout measures from. The wheel handler rewrites
 * the distance labels and rescales the pixels-per-mm ratio that the dot plot uses. Range, ratio,
 * tracking flag and label list are static fields in Canvas2D_Utils, shared by every instance.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Viewer_D2.Models;

namespace Viewer_D2.ViewModels
{
    public class Canvas2DViewModel : ViewModelBase
    {
        /// <summary>
        /// Origin of the fan, used by the dots, grid, labels and readout. X 482 is near the middle
        /// of the 965-pixel-wide bitmaps, and Y sits EMPTY_SPACE above their 516-pixel bottom edge.
        /// </summary>
        private Point GraphCenterPoint = new Point(
            482,
            (516 - VIEWER_Const.EMPTY_SPACE)
        );

        private ImageSource _canvas_pointcloud_2d;
        private ImageSource _canvas_2d_graph;

        /// <summary>
        /// Index 0 is the center "0" label and index 1 the outer-arc maximum, with inner-arc labels
        /// after it. The wheel handler reads and rewrites this text as the range state.
        /// </summary>
        private ObservableCollection<TextBlock> _distance_2d_tag;

        private Point _mouse_from_line_start_point;
        private Point _mouse_from_line_point;
        
        /// <summary>
        /// The point the readout measures from. Mouse handlers write it and the drawing thread
        /// reads it each pass. It stays (-1,-1) until the pointer first moves over the canvas.
        /// </summary>
        private Point MouseLeftDownPointOnCanvas2D = new Point(
            -1,
            -1
        );

        private string _angle_value2d_text;
        private string _distance_value2d_text;

        private Visibility _canvas_point_cloud_2d_visibility = Visibility.Hidden;
        private Visibility _path_grid_visibility = Visibility.Hidden;

        /// <summary>
        /// Runs ProcessDrawing2D for the life of the view model; as a background thread it does not
        /// keep the process alive.
        /// </summary>
        private readonly Thread display_pointcloud_2d_thread;

        private RelayCommand<UIElement> _path_grid_mouse_move;
        private RelayCommand<UIElement> _path_grid_mouse_leave;
        private RelayCommand<UIElement> _path_grid_mouse_down;

        public Canvas2DViewModel()
        {
            display_pointcloud_2d_thread = new Thread(ProcessDrawing2D);
            display_pointcloud_2d_thread.IsBackground = true;
            display_pointcloud_2d_thread.Start();

            // Clears the shared label list and sets the range and ratio, which
            // DrawDistanceTagOnCanvas2D then reads for its outer label, so this call has to come
            // first.
            Canvas2D_Utils.SetInitialUIValue();
            DrawDistanceTagOnCanvas2D();
        }

        /// <summary>
        /// Each bound property below stores its value and raises change notification under its own
        /// name; the drawing thread sets several of them.
        /// </summary>
        public ImageSource Canvas_PointCloud2D
        {
            get
            {
                return _canvas_pointcloud_2d;
            }
            set
            {
                _canvas_pointcloud_2d = value;
                OnPropertyChanged("Canvas_PointCloud2D");
            }
        }

        public ImageSource Canvas2D_Graph
        {
            get
            {
                return _canvas_2d_graph;
            }
            set
            {
                _canvas_2d_graph = value;
                OnPropertyChanged("Canvas2D_Graph");
            }
        }

        public ObservableCollection<TextBlock> Distance2DTag
        {
            get
            {
                return _distance_2d_tag;
            }
            set
            {
                _distance_2d_tag = value;
                OnPropertyChanged("Distance2DTag");
            }
        }

        /// <summary>
        /// One end of the readout line; ResetDistanceInfo2D puts both ends on the center to give a
        /// zero-length line.
        /// </summary>
        public Point MouseFromLineStartPoint
        {
            get
            {
                return _mouse_from_line_start_point;
            }
            set
            {
                _mouse_from_line_start_point = value;
                OnPropertyChanged("MouseFromLineStartPoint");
            }
        }
        public Point MouseFromLinePoint
        {
            get
            {
                return _mouse_from_line_point;
            }
            set
            {
                _mouse_from_line_point = value;
                OnPropertyChanged("MouseFromLinePoint");
            }
        }

        public string AngleValue2D_Text
        {
            get
            {
                return _angle_value2d_text;
            }
            set
            {
                _angle_value2d_text = value;
                OnPropertyChanged("AngleValue2D_Text");
            }
        }

        public string DistanceValue2D_Text
        {
            get
            {
                return _distance_value2d_text;
            }
            set
            {
                _distance_value2d_text = value;
                OnPropertyChanged("DistanceValue2D_Text");
            }
        }

        public Visibility Canvas_PointCloud2D_Visibility
        {
            get
            {
                return _canvas_point_cloud_2d_visibility;
            }
            set
            {
                _canvas_point_cloud_2d_visibility = value;
                OnPropertyChanged("Canvas_PointCloud2D_Visibility");
            }
        }

        public Visibility Canvas2D_Graph_Visibility
        {
            get
            {
                return _path_grid_visibility;
            }
            set
            {
                _path_grid_visibility = value;
                OnPropertyChanged("Canvas2D_Graph_Visibility");
            }
        }

        /// <summary>
        /// Each command is created on first access and cached, so the view always gets the same
        /// instance.
        /// </summary>
        public RelayCommand<UIElement> PathGridMouseMoveCommand
        {
            get
            {
                if (_path_grid_mouse_move == null)
                {
                    _path_grid_mouse_move = new RelayCommand<UIElement>(PathGridMouseMove);
                }
                return _path_grid_mouse_move;
            }
        }
        public RelayCommand<UIElement> PathGridMouseLeaveCommand
        {
            get
            {
                if (_path_grid_mouse_leave == null)
                {
                    _path_grid_mouse_leave = new RelayCommand<UIElement>(PathGridMouseLeave);
                }
                return _path_grid_mouse_leave;
            }
        }
        public RelayCommand<UIElement> PathGridMouseDownCommand
        {
            get
            {
                if (_path_grid_mouse_down == null)
                {
                    _path_grid_mouse_down = new RelayCommand<UIElement>(PathGridMouseClick);
                }
                return _path_grid_mouse_down;
            }
        }

        private void PathGridMouseMove(UIElement Canvas_PointCloud2D)
        {
            // While tracking is on, the readout follows the pointer; once a click turns it off,
            // the stored point stays put and the readout keeps refreshing at that spot as new data
            // arrives.
            if (Canvas2D_Utils.EnableMousePositionMoving)
            {
                MouseLeftDownPointOnCanvas2D = Mouse.GetPosition(Canvas_PointCloud2D);
            }
        }

        private void PathGridMouseLeave(UIElement Canvas_PointCloud2D)
        {
            if (Canvas2D_Utils.EnableMousePositionMoving)
            {
                // Parks the point at the bitmaps' bottom-right corner (965, 516).
                MouseLeftDownPointOnCanvas2D = new Point(
                    965,
                    516
                );
            }

            // Runs even when tracking is off, so a frozen readout is cleared here, though the next
            // drawing pass can fill it again from the frozen point.
            ResetDistanceInfo2D();
        }

        private void PathGridMouseClick(UIElement Canvas_PointCloud2D)
        {
            // Flips tracking and the sender's 2D sending state in the same step on every click.
            Canvas2D_Utils.EnableMousePositionMoving = !Canvas2D_Utils.EnableMousePositionMoving;
            MsgQueue_Sender.Instance.ToggleEnableSendMessage2D();
        }

        /// <summary>
        /// Zooms the distance scale by rewriting the label text rather than separate numbers, then
        /// derives the pixels-per-mm ratio from the outer label.
        /// </summary>
        public void Canvas_PointCloud2D_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Distance2DTag.Count > 0)
            {
                try
                {
                    if (e.Delta > 0)
                    {
                        // Wheel forward narrows the range. The step is taken only if the innermost
                        // label minus one step stays positive, so no ring label drops to zero or
                        // below.
                        int last_distance = (int)(double.Parse(Distance2DTag[Distance2DTag.Count - 1].Text) - VIEWER_Const.DISTANCE_DIFFERENCE_2D);
                        if (Canvas2D_Utils.MinDistanceValueOnCanvas2D >= 0 && Canvas2D_Utils.MaxDistanceValueOnCanvas2D > 0 && last_distance > 0)
                        {
                            Canvas2D_Utils.MaxDistanceValueOnCanvas2D -= VIEWER_Const.DISTANCE_DIFFERENCE_2D;
                            Canvas2D_Utils.MinDistanceValueOnCanvas2D += 1;

                            // Tag i moves by DIFFERENCE times (Count - i), so the outer label
                            // moves most: with five tags and step d, tags 1 to 4 drop by 4d, 3d,
                            // 2d and d, and the center "0" at index 0 is skipped.
                            for (int distance_i = 1; distance_i < Distance2DTag.Count; distance_i++)
                            {
                                Distance2DTag[distance_i].Text = string.Format("{0:#,0}", (double.Parse(Distance2DTag[distance_i].Text) - VIEWER_Const.DISTANCE_DIFFERENCE_2D * (Distance2DTag.Count - distance_i)));
                            }
                        }
                    }
                    else if (e.Delta < 0)
                    {
                        // Wheel back widens the range, but only while the outer label is still
                        // below PIXEL_MAX_DISTANCE; each tag then rises by the same amounts the
                        // forward step removes.
                        if ((int)double.Parse(Distance2DTag[1].Text) < VIEWER_Const.PIXEL_MAX_DISTANCE)
                        {
                            Canvas2D_Utils.MaxDistanceValueOnCanvas2D += VIEWER_Const.DISTANCE_DIFFERENCE_2D;
                            Canvas2D_Utils.MinDistanceValueOnCanvas2D -= 1;

                            for (int distance_i = 1; distance_i < Distance2DTag.Count; distance_i++)
                            {
                                Distance2DTag[distance_i].Text = string.Format("{0:#,0}", (double.Parse(Distance2DTag[distance_i].Text) + VIEWER_Const.DISTANCE_DIFFERENCE_2D * (Distance2DTag.Count - distance_i)));
                            }
                        }
                    }
                }
                finally
                {
                    // The outer label is the distance drawn at the graph radius, so pixels per mm
                    // is the radius over it. Because this sits in finally, it runs even if a parse
                    // throws, though the exception still propagates.
                    Canvas2D_Utils.LengthRatioOnCanvas2D = Canvas2D_Utils.GraphRadiusFromCenter / double.Parse(Distance2DTag[1].Text);
                }
            }
        }

        private void ProcessDrawing2D()
        {
            while (true)
            {
                // The data side raises this flag; clearing it after drawing gives one dot redraw
                // per new data set.
                if (DistanceProcessor.hasDepthData2D)
                {
                    DrawPointCloud2D();
                    DistanceProcessor.hasDepthData2D = false;
                }

                // Invoke blocks this thread until the UI work is done, so visibility and grid are
                // settled before the readout is computed.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (SerialUart.Instance.IsOpened())
                    {
                        DisplayUIComponent2D(true);

                        Canvas2D_Graph = GenerateGraphOnCanvas2D();
                    }
                    else
                    {
                        // Empties the shared list only; Distance2DTag keeps its own references to
                        // the same TextBlocks.
                        Canvas2D_Utils.DistanceInfoArray.Clear();
                        DisplayUIComponent2D(false);
                    }
                }));
                // Runs on this background thread, outside Invoke, and reads the shared buffer and
                // the mouse point directly.
                DisplayDistanceInfo2D();

                Thread.Sleep(50);
            }
        }

        private void DrawPointCloud2D()
        {
            try
            {
                // The visual and bitmap are created inside the dispatcher call, so they belong to
                // the UI thread that binds them.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Canvas_PointCloud2D = GeneratePointCloud2D();
                }));

                Logger.WriteLogData2D();
            }
            catch (Exception error)
            {
                // Errors are logged and swallowed so the polling loop keeps running.
                System.Diagnostics.Debug.WriteLine(string.Format("Error (Drawing2D_Data) ==> {0}\n{1}", error.Message, error.StackTrace));
                Logger.SaveErrorLog(error);
            }
        }

        private RenderTargetBitmap GeneratePointCloud2D()
        {
            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            double Distance_Degree;
            double Distance_Radian;
            double Distance;

            double x_Point;
            double y_Point;

            Distance_Degree = 0;

            // The byte counter needs DATA_LENGTH_2D to be at most 255 so it can reach the limit
            // without wrapping.
            for (byte data_index = 0; data_index < DistanceProcessor.DATA_LENGTH_2D; ++data_index)
            {
                Distance = DistanceProcessor.distance_buffer_2d[data_index] * Canvas2D_Utils.LengthRatioOnCanvas2D;
                // Sample 0 sits at -HORIZONTAL_ANGLE/2 and each sample adds ANGLE_INCREMENT_2D
                // degrees; multiplying by PI over HALF_ANGLE converts degrees to radians.
                Distance_Radian = ((D2_Const.HORIZONTAL_ANGLE / 2 * -1) + Distance_Degree) * Math.PI / VIEWER_Const.HALF_ANGLE;

                // Angle 0 points straight up: x = center X and y = center Y minus the scaled
                // distance. At -90 degrees the dot lands at center X minus the distance, on the
                // left.
                x_Point = GraphCenterPoint.X + (Math.Sin(Distance_Radian) * Distance);
                y_Point = GraphCenterPoint.Y - (Math.Cos(Distance_Radian) * Distance);

                Distance_Degree += D2_Const.ANGLE_INCREMENT_2D;

                // The test uses the raw buffer value, not the scaled one, so out-of-range readings
                // are skipped whatever the zoom.
                if (DistanceProcessor.distance_buffer_2d[data_index] < D2_Const.DISTANCE_MAX_VALUE_2D)
                {
                    dc.DrawEllipse(Brushes.Yellow, new Pen(Brushes.Yellow, 1), new Point(x_Point, y_Point), 1, 1);
                }
            }
            dc.Close();

            // Same size as the bitmaps used elsewhere, so the dots line up with the grid.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                965,
                516,
                96,
                96,
                PixelFormats.Pbgra32);

            bitmap.Render(dv);

            return bitmap;
        }

        private RenderTargetBitmap GenerateGraphOnCanvas2D()
        {
            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            // Offsets from the center to the ends of the outer arc; both edge lines and the outer
            // arc use them.
            double FalseRadian_StartX = Math.Cos(Canvas2D_Utils.GraphRadianFromCenter) * Canvas2D_Utils.GraphRadiusFromCenter;
            double FalseRadian_StartY = Math.Sin(Canvas2D_Utils.GraphRadianFromCenter) * Canvas2D_Utils.GraphRadiusFromCenter;

            // Upper line
            dc.DrawLine(
                new Pen(Brushes.White, 1),
                new Point(GraphCenterPoint.X, GraphCenterPoint.Y),
                new Point(GraphCenterPoint.X - FalseRadian_StartX, GraphCenterPoint.Y - FalseRadian_StartY)
            );

            // Lower line
            dc.DrawLine(
                new Pen(Brushes.White, 1),
                new Point(GraphCenterPoint.X, GraphCenterPoint.Y),
                new Point(GraphCenterPoint.X + FalseRadian_StartX, GraphCenterPoint.Y - FalseRadian_StartY)
            );

            // Draw Arc Segment

            double TargetDistance_Gap_D2_MAX = VIEWER_Const.PIXEL_MAX_DISTANCE
                                             / (Math.Ceiling(VIEWER_Const.PIXEL_MAX_DISTANCE / D2_Const.DISTANCE_MAX_VALUE_2D) * D2_Const.DISTANCE_DIVISOR_2D);
            // Tick step. If the gap comes out 2.5, the step is (3 - 2.5 + 1) times
            // DISTANCE_DIVISOR_2D, that is 1.5 divisors; a whole-number gap gives exactly one
            // divisor.
            double TargetDistance_Value_D2_MAX = (Math.Ceiling(TargetDistance_Gap_D2_MAX) - TargetDistance_Gap_D2_MAX + 1) * D2_Const.DISTANCE_DIVISOR_2D;
            // Ring count; it may be fractional, and the loop below truncates it.
            double TargetDistance_Count_D2_MAX = VIEWER_Const.PIXEL_MAX_DISTANCE / TargetDistance_Value_D2_MAX;

            dc.DrawGeometry(
                Brushes.Transparent,
                new Pen(Brushes.Blue, 1),
                Canvas2D_Utils.GenerateArcSegment(
                    Canvas2D_Utils.GraphRadiusFromCenter,
                    GraphCenterPoint.X - FalseRadian_StartX,
                    GraphCenterPoint.Y - FalseRadian_StartY,
                    GraphCenterPoint.X + FalseRadian_StartX,
                    GraphCenterPoint.Y - FalseRadian_StartY
                )
            );

            // Inner rings sit at count_i over the count times the radius: with a count of 4, rings
            // fall at 3/4, 2/4 and 1/4 of the radius inside the outer arc.
            for (int count_i = ((int)TargetDistance_Count_D2_MAX - 1); count_i > 0; count_i--)
            {
                double targetDistance = Canvas2D_Utils.GraphRadiusFromCenter * ((double)count_i / TargetDistance_Count_D2_MAX);

                // Start
                double tmp_x1 = GraphCenterPoint.X - Math.Cos(Canvas2D_Utils.GraphRadianFromCenter * -1) * targetDistance;
                // cos(-a) equals cos(a) and sin(-a) equals -sin(a), so this start point is the
                // left fan edge scaled to the ring radius.
                double tmp_y1 = GraphCenterPoint.Y + Math.Sin(Canvas2D_Utils.GraphRadianFromCenter * -1) * targetDistance;

                // End
                double tmp_x2 = GraphCenterPoint.X + Math.Cos(Canvas2D_Utils.GraphRadianFromCenter) * targetDistance;
                // The fan is symmetric about the vertical, so both ring ends share a height.
                double tmp_y2 = tmp_y1;

                dc.DrawGeometry(
                    Brushes.Transparent,
                    new Pen(Brushes.Blue, 1),
                    Canvas2D_Utils.GenerateArcSegment(
                        targetDistance,
                        tmp_x1,
                        tmp_y1,
                        tmp_x2,
                        tmp_y2
                    )
                );
            }

            dc.Close();

            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                965,
                516,
                96,
                96,
                PixelFormats.Pbgra32);

            bitmap.Render(dv);

            return bitmap;
        }
        public void DisplayUIComponent2D(bool isEnabledUI)
        {
            if (isEnabledUI)
            {
                Canvas_PointCloud2D_Visibility = Visibility.Visible;
                Canvas2D_Graph_Visibility = Visibility.Visible;
            }
            else
            {
                Canvas_PointCloud2D_Visibility = Visibility.Hidden;
                Canvas2D_Graph_Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Empties both texts and collapses the readout line to the center.
        /// </summary>
        private void ResetDistanceInfo2D()
        {
            DistanceValue2D_Text = "";
            AngleValue2D_Text = "";

            MouseFromLineStartPoint = GraphCenterPoint;
            MouseFromLinePoint = GraphCenterPoint;
        }

        private void DisplayDistanceInfo2D()
        {
            if (DistanceProcessor.hasCheckedBuffer2D)
            {
                // Straight-line pixel distance from the center to the stored point.
                double DistanceLength = Math.Sqrt(Math.Pow((GraphCenterPoint.X - MouseLeftDownPointOnCanvas2D.X), 2) + Math.Pow((GraphCenterPoint.Y - MouseLeftDownPointOnCanvas2D.Y), 2));
                // The angle is 0 when the point is directly left of the center, half of HALF_ANGLE
                // straight above, and HALF_ANGLE directly right. acos ignores the sign of the
                // vertical offset, so a point below the center reads like its mirror above.
                double acos = Math.Acos(((GraphCenterPoint.X - MouseLeftDownPointOnCanvas2D.X)) / DistanceLength);
                double m_Angle_Value = Math.Acos(((GraphCenterPoint.X - MouseLeftDownPointOnCanvas2D.X)) / DistanceLength) * (VIEWER_Const.HALF_ANGLE / Math.PI);

                // Angle of the fan's left edge on that same scale.
                double StartAngleValue = (VIEWER_Const.HALF_ANGLE - D2_Const.HORIZONTAL_ANGLE) / 2;
                // Maps angles linearly onto buffer slots: the left edge gives index 0 and the
                // right edge gives DATA_LENGTH_2D - 1.
                int index = (int)Math.Floor((m_Angle_Value - StartAngleValue) * ((DistanceProcessor.DATA_LENGTH_2D - 1) / (D2_Const.HORIZONTAL_ANGLE)));

                // Only the upper bound is checked here; a negative index from an angle left of the
                // fan is excluded by the range test below.
                if (DistanceProcessor.distance_buffer_2d.Length > index)
                {
                    // Outside the fan but within the buffer bound, the readout keeps its values
                    // from the previous pass.
                    if (m_Angle_Value > StartAngleValue && m_Angle_Value < (D2_Const.HORIZONTAL_ANGLE + StartAngleValue))
                    {
                        // Gives the center plus -(dx/length)·R and -sin(acos)·R. sin of acos is
                        // never negative, so the endpoint always lies on the outer arc above the
                        // center.
                        double MouseLeftDown_X = (Math.Cos(acos) * (Canvas2D_Utils.GraphRadiusFromCenter * -1));
                        double MouseLeftDown_Y = (Math.Sin(acos) * (Canvas2D_Utils.GraphRadiusFromCenter * -1));

                        MouseLeftDown_X += GraphCenterPoint.X;
                        MouseLeftDown_Y += GraphCenterPoint.Y;

                        MouseFromLineStartPoint = GraphCenterPoint;
                        MouseFromLinePoint = new Point(MouseLeftDown_X, MouseLeftDown_Y);


                        // Readings below INVALID_DATA_2D are shown in mm and forwarded to the
                        // message queue. Higher values are codes mapped to names, and an unlisted
                        // code falls back to its raw number.
                        if (DistanceProcessor.distance_buffer_2d[index] < D2_Const.INVALID_DATA_2D)
                        {
                            DistanceValue2D_Text = string.Format("{0} mm", DistanceProcessor.distance_buffer_2d[index]);
                            MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(DistanceProcessor.distance_buffer_2d[index]);
                        }
                        else
                        {
                            string errorMessage = string.Format("{0} mm", DistanceProcessor.distance_buffer_2d[index]);

                            if (DistanceProcessor.distance_buffer_2d[index] == D2_Const.LOW_AMPLITUDE_2D) { errorMessage = "LOW AMPLITUDE 2D"; }
                            else if (DistanceProcessor.distance_buffer_2d[index] == D2_Const.ADC_OVERFLOW_2D) { errorMessage = "ADC OVERFLOW 2D"; }
                            else if (DistanceProcessor.distance_buffer_2d[index] == D2_Const.SATURATION_VALUE_2D) { errorMessage = "SATURATION VALUE 2D"; }
                            else if (DistanceProcessor.distance_buffer_2d[index] == D2_Const.BAD_PIXEL_2D) { errorMessage = "BAD PIXEL 2D"; }

                            DistanceValue2D_Text = errorMessage;
                        }

                        // Angle measured from the fan's left edge, 0 there and HORIZONTAL_ANGLE at
                        // the right edge.
                        AngleValue2D_Text = string.Format(
                            "Target Angle\n{0:0.##}°/{1}°",
                            (m_Angle_Value - (VIEWER_Const.HALF_ANGLE - D2_Const.HORIZONTAL_ANGLE) / 2),
                            D2_Const.HORIZONTAL_ANGLE
                        );
                    }
                }
                else
                {
                    ResetDistanceInfo2D();
                }
            }
        }

        /// <summary>
        /// Builds the ring labels from the same geometry as GenerateGraphOnCanvas2D so each label
        /// sits at the right end of its arc.
        /// </summary>
        private void DrawDistanceTagOnCanvas2D()
        {

            double tmp_x1 = Math.Cos(Canvas2D_Utils.GraphRadianFromCenter) * Canvas2D_Utils.GraphRadiusFromCenter;
            double tmp_y1 = Math.Sin(Canvas2D_Utils.GraphRadianFromCenter) * Canvas2D_Utils.GraphRadiusFromCenter;

            _distance_2d_tag = new ObservableCollection<TextBlock>();

            // Index 0 is the center label, fixed at 0.
            Canvas2D_Utils.DistanceInfoArray.Add(
                Canvas2D_Utils.GenerateDistanceTextBlock(GraphCenterPoint.X, GraphCenterPoint.Y, 0)
            );
            // Index 1 sits at the right end of the outer arc and carries the current maximum.
            Canvas2D_Utils.DistanceInfoArray.Add(
                Canvas2D_Utils.GenerateDistanceTextBlock(GraphCenterPoint.X + tmp_x1, GraphCenterPoint.Y - tmp_y1, Canvas2D_Utils.MaxDistanceValueOnCanvas2D)
            );

            // Draw Arc Segment

            double TargetDistance_Gap_D2_MAX = VIEWER_Const.PIXEL_MAX_DISTANCE
                                             / (Math.Ceiling(VIEWER_Const.PIXEL_MAX_DISTANCE / D2_Const.DISTANCE_MAX_VALUE_2D) * D2_Const.DISTANCE_DIVISOR_2D);
            // Same step and count as the grid, so each label matches one inner ring.
            double TargetDistance_Value_D2_MAX = (Math.Ceiling(TargetDistance_Gap_D2_MAX) - TargetDistance_Gap_D2_MAX + 1) * D2_Const.DISTANCE_DIVISOR_2D;
            double TargetDistance_Count_D2_MAX = VIEWER_Const.PIXEL_MAX_DISTANCE / TargetDistance_Value_D2_MAX;

            // Reads the maximum back from the formatted label, the text the wheel handler later
            // rewrites.
            double DistanceValue_D2 = double.Parse(Canvas2D_Utils.DistanceInfoArray[1].Text);

            for (int count_i = ((int)TargetDistance_Count_D2_MAX - 1); count_i > 0; count_i--)
            {
                double targetDistance = Canvas2D_Utils.GraphRadiusFromCenter * ((double)count_i / TargetDistance_Count_D2_MAX);

                double tmp_x2 = GraphCenterPoint.X + Math.Cos(Canvas2D_Utils.GraphRadianFromCenter) * targetDistance;
                double tmp_y2 = GraphCenterPoint.Y + Math.Sin(Canvas2D_Utils.GraphRadianFromCenter * -1) * targetDistance;

                // Each inner label is one step below the previous one, starting from the maximum.
                DistanceValue_D2 = DistanceValue_D2 - TargetDistance_Value_D2_MAX;

                Canvas2D_Utils.DistanceInfoArray.Add(
                    Canvas2D_Utils.GenerateDistanceTextBlock(tmp_x2, tmp_y2, DistanceValue_D2)
                );
            }

            // The field is set directly, so no change notification is raised; the collection is
            // filled during construction.
            for (int i = 0; i < Canvas2D_Utils.DistanceInfoArray.Count; ++i)
            {
                _distance_2d_tag.Add(Canvas2D_Utils.DistanceInfoArray[i]);
            }
        }
    }

    /// <summary>
    /// Static state and drawing helpers shared by every Canvas2DViewModel.
    /// </summary>
    public class Canvas2D_Utils
    {
        /// <summary>
        /// When false, mouse moves and leave no longer change the readout point.
        /// </summary>
        public static bool EnableMousePositionMoving = true;

        /// <summary>
        /// Labels in the order the view model adds them; it can be emptied without touching the
        /// bound collection.
        /// </summary>
        public static List<TextBlock> DistanceInfoArray = new List<TextBlock>();

        // Range shown on the graph (mm) and the pixels of one mm
        public static int MinDistanceValueOnCanvas2D;
        public static int MaxDistanceValueOnCanvas2D;
        public static double LengthRatioOnCanvas2D;

        // Radius of the fan (pixels) and its edge above the horizontal (radian)
        public static readonly double GraphRadiusFromCenter = 516 - VIEWER_Const.EMPTY_SPACE - 30;
        public static readonly double GraphRadianFromCenter = DataConverter.ConvertDegreeToRadian((VIEWER_Const.HALF_ANGLE - D2_Const.HORIZONTAL_ANGLE) / 2);

        public static void SetInitialUIValue()
        {
            EnableMousePositionMoving = true;
            DistanceInfoArray.Clear();

            MinDistanceValueOnCanvas2D = 0;
            MaxDistanceValueOnCanvas2D = VIEWER_Const.PIXEL_MAX_DISTANCE;
            // Pixels per mm at full range: the graph radius over PIXEL_MAX_DISTANCE.
            LengthRatioOnCanvas2D = GraphRadiusFromCenter / MaxDistanceValueOnCanvas2D;
        }

        // Arc of the given radius over the fan, from the left point to the right point
        public static PathGeometry GenerateArcSegment(double radius, double start_x, double start_y, double end_x, double end_y)
        {
            PathFigure arc_figure = new PathFigure { StartPoint = new Point(start_x, start_y) };
            // The small arc with Clockwise sweep, in screen coordinates with y pointing down, runs
            // from the left point over the top to the right point.
            arc_figure.Segments.Add(new ArcSegment(new Point(end_x, end_y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));

            PathGeometry arc_geometry = new PathGeometry();
            arc_geometry.Figures.Add(arc_figure);

            return arc_geometry;
        }

        public static TextBlock GenerateDistanceTextBlock(double position_x, double position_y, double distance_value)
        {
            // "#,0" rounds to a whole number with group separators; the wheel handler and the
            // label builder parse this text back.
            TextBlock distance_text = new TextBlock
            {
                Text = string.Format("{0:#,0}", distance_value),
                Foreground = Brushes.White,
                FontSize = 11
            };

            // The point sets the block's top-left corner, so the text hangs right of and below it.
            Canvas.SetLeft(distance_text, position_x);
            Canvas.SetTop(distance_text, position_y);

            return distance_text;
        }
    }
}
