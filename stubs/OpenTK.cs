// Stand-in for OpenTK 4, which no package registry here serves: only the members the program
// calls. There is no OpenGL here; the context is a plain object and the renderer behind it is
// the CPU stand-in in RendererGL.cs.

namespace OpenTK.Windowing.Common
{
    /// <summary>An OpenGL context; here nothing to bind, so making it current is a no-op.</summary>
    public interface IGraphicsContext
    {
        void MakeCurrent();
        void MakeNoneCurrent();
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Windowing.Common;

    public class NativeWindowSettings
    {
        public bool StartVisible { get; set; } = true;
    }

    /// <summary>The window that owns the context. It never shows: there is no GL surface to show.</summary>
    public class NativeWindow
    {
        public NativeWindow(NativeWindowSettings settings) { }

        public IGraphicsContext Context { get; } = new CpuContext();

        private sealed class CpuContext : IGraphicsContext
        {
            public void MakeCurrent() { }
            public void MakeNoneCurrent() { }
        }
    }
}

namespace OpenTK.Graphics.OpenGL
{
    public enum StringName
    {
        Renderer,
    }

    public static class GL
    {
        public static string GetString(StringName name) => "CPU stand-in renderer";
    }
}
