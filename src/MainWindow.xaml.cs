/*
 * Routes events from the window's 2D canvas, flat image and OpenGL control to two view models that
 * are read from the DataContext of the Canvas2D and Canvas3D elements. Most handlers run a
 * view-model command with the sending control as the parameter. The wheel handlers call view-model
 * methods and pass the event args. Closing the window shuts the serial port and exits the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Viewer_D2.Models;
using Viewer_D2.ViewModels;

namespace Viewer_D2
{
    // Forwards the screens' mouse events to their view models' commands and handlers
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // InitializeComponent builds the elements named in XAML, so Canvas2D and Canvas3D can
            // be used only after it has run.
            InitializeComponent();
        }

        private Canvas2DViewModel Canvas2D_ViewModel
        {
            // The cast throws InvalidCastException if the DataContext holds another type, and a
            // null DataContext makes the handler's call throw NullReferenceException.
            get { return (Canvas2DViewModel)Canvas2D.DataContext; }
        }

        private Canvas3DViewModel Canvas3D_ViewModel
        {
            get { return (Canvas3DViewModel)Canvas3D.DataContext; }
        }

        private void Canvas2D_MouseMove(object sender, MouseEventArgs e)
        {
            // The canvas itself is the command parameter, and the mouse event args are not passed
            // on.
            Canvas2D_ViewModel.PathGridMouseMoveCommand.Execute(sender);
        }

        private void Canvas2D_MouseLeave(object sender, MouseEventArgs e)
        {
            Canvas2D_ViewModel.PathGridMouseLeaveCommand.Execute(sender);
        }

        private void Canvas2D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Canvas2D_ViewModel.PathGridMouseDownCommand.Execute(sender);
        }

        private void Canvas2D_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel handler calls a plain method instead of a command so that it can hand over
            // the event args, which carry the wheel delta.
            Canvas2D_ViewModel.Canvas_PointCloud2D_MouseWheel(sender, e);
        }

        private void FlatImage_MouseMove(object sender, MouseEventArgs e)
        {
            Canvas3D_ViewModel.FlatImageMouseMoveCommand.Execute(sender);
        }

        private void FlatImage_MouseLeave(object sender, MouseEventArgs e)
        {
            Canvas3D_ViewModel.FlatImageMouseLeaveCommand.Execute(sender);
        }

        private void FlatImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Canvas3D_ViewModel.FlatImageMouseDownCommand.Execute(sender);
        }

        private void OpenGLControl_OpenGLDraw(object sender, EventArgs e)
        {
            // This runs each time the control raises OpenGLDraw, so it is called again for every
            // frame rather than once.
            Canvas3D_ViewModel.OpenGLDrawCommand.Execute(sender);
        }

        private void OpenGLControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas3D_ViewModel.GLMouseLeftDownCommand.Execute(sender);
        }

        private void OpenGLControl_MouseMove(object sender, MouseEventArgs e)
        {
            Canvas3D_ViewModel.GLMouseMoveCommand.Execute(sender);
        }

        private void OpenGLControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Canvas3D_ViewModel.GLMouseWheel(sender, e);
        }

        private void ColorScheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The command gets null, so this handler does not pass on the new selection.
            Canvas3D_ViewModel.ColorSchemeChangedCommand.Execute(null);
        }

        // Closing the window stops the sensor, closes the port and ends the drawing threads
        private void Window_Closed(object sender, EventArgs e)
        {
            // The port is closed before Environment.Exit(0), which ends the whole process,
            // including any threads still running.
            SerialUart.Instance.CloseSerialPort();
            Environment.Exit(0);
        }
    }
}
