/*
 * Plain stand-in for OpenTK 4's GL control (OpenTK.Wpf), which the package registry here does not
 * serve. It makes no OpenGL context: it is an empty element that raises Render, with the time
 * since the previous frame, each time WPF renders it (InvalidateVisual asks for that), so that
 * the program's render path runs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace OpenTK.Wpf
{
    public class GLWpfControlSettings
    {
        public int MajorVersion;
        public int MinorVersion;
        public bool RenderContinuously;
        public bool UseDeviceDpi;
    }

    public class GLWpfControl : FrameworkElement
    {
        private readonly Stopwatch _frame_time = new();

        public event Action<TimeSpan> Render;

        public void Start(GLWpfControlSettings settings)
        {
            _frame_time.Restart();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            TimeSpan delta = _frame_time.Elapsed;
            _frame_time.Restart();
            Render?.Invoke(delta);
        }
    }
}
