// Stand-in for SharpGL.Enumerations (the SharpGL package is not served here): the values Viewer_D2 uses.
namespace SharpGL.Enumerations
{
    public enum ShadeModel : uint
    {
        Flat = 0x1D00
    }

    public enum MatrixMode : uint
    {
        Modelview = 0x1700,
        Projection = 0x1701
    }

    public enum BeginMode : uint
    {
        LineStrip = 0x0003
    }
}
