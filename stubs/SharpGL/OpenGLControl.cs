// Stand-in for SharpGL.WPF's OpenGLControl (the SharpGL.WPF package is not served here).
// A plain black WPF control that holds an OpenGL and raises OpenGLDraw on a timer, so that the
// point-cloud code runs; nothing is rendered.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SharpGL.WPF
{
    public class OpenGLControl : UserControl
    {
        private readonly DispatcherTimer _draw_timer = new DispatcherTimer();

        public OpenGL OpenGL { get; } = new OpenGL();

        public event EventHandler OpenGLDraw;

        public OpenGLControl()
        {
            Background = Brushes.Black;

            _draw_timer.Interval = TimeSpan.FromMilliseconds(50);
            _draw_timer.Tick += (sender, e) => OpenGLDraw?.Invoke(this, EventArgs.Empty);
            _draw_timer.Start();

            SizeChanged += (sender, e) =>
            {
                OpenGL.RenderContextProvider.Width = Math.Max(1, (int)e.NewSize.Width);
                OpenGL.RenderContextProvider.Height = Math.Max(1, (int)e.NewSize.Height);
            };
        }
    }
}
