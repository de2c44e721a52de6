// Stand-in for SharpGL's OpenGL class (the SharpGL package is not served here).
// It holds only the members that Viewer_D2 calls; the drawing calls do nothing.
using SharpGL.Enumerations;

namespace SharpGL
{
    public class OpenGL
    {
        public const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
        public const uint GL_COLOR_BUFFER_BIT = 0x00004000;
        public const uint GL_POINTS = 0x0000;
        public const uint GL_LINES = 0x0001;
        public const uint GL_POINT_SMOOTH = 0x0B10;

        public RenderContextProvider RenderContextProvider { get; } = new RenderContextProvider();

        public void ShadeModel(ShadeModel shade_model) { }
        public void Clear(uint mask) { }
        public void MatrixMode(MatrixMode matrix_mode) { }
        public void LoadIdentity() { }
        public void Perspective(double fovy, double aspect, double z_near, double z_far) { }
        public void LookAt(double eye_x, double eye_y, double eye_z, double center_x, double center_y, double center_z, double up_x, double up_y, double up_z) { }
        public void Viewport(int x, int y, int width, int height) { }
        public void PointSize(float size) { }
        public void Begin(uint mode) { }
        public void Begin(BeginMode mode) { }
        public void Enable(uint capability) { }
        public void End() { }
        public void Color(double red, double green, double blue) { }
        public void Vertex(double x, double y, double z) { }
        public void Vertex4f(float x, float y, float z, float w) { }
        public void Flush() { }
    }

    // Stand-in for SharpGL's render context provider: the size of the drawing surface.
    public class RenderContextProvider
    {
        public int Width { get; set; } = 1;
        public int Height { get; set; } = 1;
    }
}
