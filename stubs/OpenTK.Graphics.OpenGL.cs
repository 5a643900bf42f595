/*
 * Plain stand-in for OpenTK 4's OpenGL bindings (OpenTK.Graphics.OpenGL), which the package
 * registry here does not serve. The renderer is not rebuilt: every call is accepted and draws
 * nothing, and the queries leave the caller's arrays as they are. Only the calls and enum members
 * that the program names are here.
 */
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL
{
    /// <summary>
    /// These enums number their members 0, 1, 2 and so on, unlike OpenTK, whose members carry the
    /// OpenGL constants: TriangleStrip is 4 and Quads 5 here, but 5 and 7 there.
    /// </summary>
    public enum PrimitiveType { Points, Lines, LineLoop, LineStrip, TriangleStrip, Quads }
    public enum EnableCap { Blend, DepthTest, LineSmooth, PointSmooth, PolygonSmooth }
    public enum BlendingFactor { SrcAlpha, OneMinusSrcAlpha }
    public enum DepthFunction { Always, Lequal, Less }
    public enum HintTarget { LineSmoothHint, PointSmoothHint }
    public enum HintMode { Fastest, Nicest }
    public enum MatrixMode { Modelview, Projection }
    public enum ShadingModel { Flat, Smooth }
    [System.Flags]
    public enum ClearBufferMask { DepthBufferBit = 0x100, ColorBufferBit = 0x4000 }
    public enum GetPName { ModelviewMatrix, ProjectionMatrix, Viewport }
    public enum PixelFormat { Rgba }
    public enum PixelType { UnsignedByte }

    public static class GL
    {
        public static void Begin(PrimitiveType mode) { }
        public static void End() { }
        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { }
        public static void Clear(ClearBufferMask mask) { }
        public static void ClearColor(float red, float green, float blue, float alpha) { }
        public static void Color3(float red, float green, float blue) { }
        public static void Color4(float red, float green, float blue, float alpha) { }
        public static void Color4(Color4 color) { }
        public static void DepthFunc(DepthFunction func) { }
        public static void Enable(EnableCap cap) { }
        public static void Disable(EnableCap cap) { }
        /// <summary>
        /// OpenTK fills data with the queried state. Here a fresh array stays all zeros, so a
        /// Viewport or matrix query reads back zeros.
        /// </summary>
        public static void GetDouble(GetPName pname, double[] data) { }
        public static void GetInteger(GetPName pname, int[] data) { }
        public static void Hint(HintTarget target, HintMode mode) { }
        public static void LineWidth(float width) { }
        public static void PointSize(float size) { }
        public static void LoadIdentity() { }
        public static void LoadMatrix(double[] m) { }
        public static void LoadMatrix(ref Matrix4 m) { }
        public static void MatrixMode(MatrixMode mode) { }
        public static void Ortho(double left, double right, double bottom, double top, double zNear, double zFar) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
        public static void Rotate(float angle, float x, float y, float z) { }
        public static void Rotate(float angle, Vector3 axis) { }
        public static void ShadeModel(ShadingModel model) { }
        public static void Translate(float x, float y, float z) { }
        public static void Translate(Vector3 trans) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Vertex3(double x, double y, double z) { }
    }
}

// Named by a using only.
namespace OpenTK.Graphics.OpenGL4 { }
