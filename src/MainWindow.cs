/*
 * Draws the toolpath preview with immediate-mode OpenGL calls, all on static state shared across
 * one window class. The pieces are a gradient background, the path colour arrays with the selected
 * program line recoloured, work-offset markers, axis arrows, the soft-limit box and Z0 plane, the
 * tool sensor, and the tool point with its trail. FindSelectedLineInArr turns the selected line
 * into a vertex range over line_indexes, and UpdateSelectedColors turns that range into a second
 * colour list that DrawSelected uses. Most draw methods set their own blend and depth state
 * because earlier ones leave it changed. FitToScreen moves the modelview matrix in repeated
 * measure-and-adjust passes and then clears need_fts.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using OpenTK.Mathematics;
using SharpPcap;
using Colors = System.Windows.Media.Colors;
using SharpPcap.LibPcap;
using System.Runtime.Versioning;
using System.Data;

namespace PathMaster
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables

        /// <summary>
        /// Stroke tables for DrawSimbol, indexed as its switch chooses: 0–9 for digits, 10–15 for
        /// the other listed characters. Each byte is a grid position (tens digit for the column,
        /// units digit for the row), and consecutive bytes are paired into line segments.
        /// </summary>
        static readonly List<byte[]> simbols = [
            [0, 2, 7, 9],
            [10, 12, 17, 19],
            [20, 22, 27, 29, 47, 57],
            [30, 32, 37, 39, 46, 56],
            [0, 7, 21, 22, 25, 27, 39],
            [3, 5, 10, 13, 15, 17, 21, 24, 27, 29, 35],
            [1, 3, 6, 7, 9, 10, 12, 13, 19, 20, 22, 27, 29],
            [1, 3, 9],
            [2, 7, 9, 17, 39],
            [0, 2, 7, 9, 16, 19, 39],
            [11, 13],
            [11, 19, 29, 37],
            [37, 39],
            [17, 37, 39],
            [28, 29],
            [16, 18, 37, 39],
            [17, 27, 39],
            [16, 26, 37, 39],
            [17, 16, 26, 27, 38, 39],
            [8, 29],
            [0, 8, 17, 18, 28, 29, 39],
            [18, 29, 38],
            [7, 28, 29, 38, 39],
            [1, 3, 16, 18, 35, 37]
        ];

        /// <summary>
        /// Arrow shaft along +Z from the origin to 0.32, walked as a line strip by DrawLineStrip.
        /// </summary>
        static readonly float[] blue_arrow_lines = [
            0.0f, 0.0f, 0.0f,
            0.0f, 0.0f, 0.04f,
            0.0f, 0.0f, 0.04f,
            0.0f, 0.0f, 0.08f,
            0.0f, 0.0f, 0.08f,
            0.0f, 0.0f, 0.12f,
            0.0f, 0.0f, 0.12f,
            0.0f, 0.0f, 0.16f,
            0.0f, 0.0f, 0.16f,
            0.0f, 0.0f, 0.2f,
            0.0f, 0.0f, 0.2f,
            0.0f, 0.0f, 0.24f,
            0.0f, 0.0f, 0.24f,
            0.0f, 0.0f, 0.28f,
            0.0f, 0.0f, 0.28f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.24f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.28f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.24f,
            0.0f, 0.0f, 0.16f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.16f,
            0.0f, 0.0f, 0.24f,
            0.0f, 0.0f, 0.08f,
            0.0f, 0.0f, 0.32f,
            0.0f, 0.0f, 0.08f
        ];

        /// <summary>
        /// Arrowhead drawn as a triangle strip: four points 0.01 off the axis at 0.7, then the tip
        /// at 0.916.
        /// </summary>
        static readonly float[] blue_triangles = [
            -0.01f, 0.0f, 0.7f,
            0.0f, -0.01f, 0.7f,
            0.01f, 0.0f, 0.7f,
            0.0f, 0.01f, 0.7f,
            -0.01f, 0.0f, 0.7f,
            0.0f, 0.0f, 0.916f
        ];

        /// <summary>
        /// Axis letter strokes placed at 1.0 along the axis, beyond the arrow tip.
        /// </summary>
        static readonly float[] blue_z = [
            -0.02f, 0.02f, 1f,
            0.0f, 0.0f, 1f,
            -0.02f, 0.0f, 1f,
            0.0f, 0.0f, 1f,
            0.0f, -0.02f, 1f,
            0.0f, 0.0f, 1f
        ];

        /// <summary>
        /// Same shaft layout as blue_arrow_lines, along +Y.
        /// </summary>
        static readonly float[] green_arrow_lines = [
            0.0f, 0.0f, 0.0f,
            0.0f, 0.04f, 0.0f,
            0.0f, 0.04f, 0.0f,
            0.0f, 0.08f, 0.0f,
            0.0f, 0.08f, 0.0f,
            0.0f, 0.12f, 0.0f,
            0.0f, 0.12f, 0.0f,
            0.0f, 0.16f, 0.0f,
            0.0f, 0.16f, 0.0f,
            0.0f, 0.2f, 0.0f,
            0.0f, 0.2f, 0.0f,
            0.0f, 0.24f, 0.0f,
            0.0f, 0.24f, 0.0f,
            0.0f, 0.28f, 0.0f,
            0.0f, 0.28f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.24f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.28f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.24f, 0.0f,
            0.0f, 0.16f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.16f, 0.0f,
            0.0f, 0.24f, 0.0f,
            0.0f, 0.08f, 0.0f,
            0.0f, 0.32f, 0.0f,
            0.0f, 0.08f, 0.0f
        ];

        static readonly float[] green_triangles = [
            -0.01f, 0.7f, 0.0f,
            0.0f, 0.7f, -0.01f,
            0.01f, 0.7f, 0.0f,
            0.0f, 0.7f, 0.01f,
            -0.01f, 0.7f, 0.0f,
            0.0f, 0.916f, 0.0f
        ];

        static readonly float[] green_y = [
            -0.02f, 1f, 0.02f,
            0.0f, 1f, 0.0f,
            -0.02f, 1f, 0.0f,
            0.0f, 1f, 0.0f,
            0.0f, 1f, -0.02f,
            0.0f, 1f, 0.0f
        ];

        /// <summary>
        /// Same shaft layout as blue_arrow_lines, along +X.
        /// </summary>
        static readonly float[] red_arrow_lines = [
            0.0f, 0.0f, 0.0f,
            0.04f, 0.0f, 0.0f,
            0.04f, 0.0f, 0.0f,
            0.08f, 0.0f, 0.0f,
            0.08f, 0.0f, 0.0f,
            0.12f, 0.0f, 0.0f,
            0.12f, 0.0f, 0.0f,
            0.16f, 0.0f, 0.0f,
            0.16f, 0.0f, 0.0f,
            0.2f, 0.0f, 0.0f,
            0.2f, 0.0f, 0.0f,
            0.24f, 0.0f, 0.0f,
            0.24f, 0.0f, 0.0f,
            0.28f, 0.0f, 0.0f,
            0.28f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.24f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.28f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.24f, 0.0f, 0.0f,
            0.16f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.16f, 0.0f, 0.0f,
            0.24f, 0.0f, 0.0f,
            0.08f, 0.0f, 0.0f,
            0.32f, 0.0f, 0.0f,
            0.08f, 0.0f, 0.0f
        ];

        static readonly float[] red_triangles = [
            0.7f, 0.0f, -0.01f,
            0.7f, 0.0f, 0.01f,
            0.7f, 0.01f, 0.0f,
            0.7f, -0.01f, 0.0f,
            0.7f, 0.0f, -0.01f,
            0.916f, 0.0f, 0.0f
        ];

        static readonly float[] red_x = [
            1f, 0.02f, 0.02f,
            1f, 0.0f, 0.0f,
            1f, 0.02f, 0.0f,
            1f, 0.0f, 0.0f,
            1f, 0.0f, 0.02f,
            1f, 0.0f, 0.0f
        ];

        /// <summary>
        /// Recent tool positions. DrawMillPoint works on a ToArray snapshot, which ConcurrentQueue
        /// keeps consistent while other threads enqueue. It treats the last entry as the current
        /// point.
        /// </summary>
        internal static readonly ConcurrentQueue<Point6F> cq = [];

        /// <summary>
        /// -1 means no selection, which makes DrawSelected draw the plain colours.
        /// </summary>
        static int selected_line = -1;
        /// <summary>
        /// Starts at a value unlike -1 or any line number, so the first UpdateSelectedColors call
        /// rebuilds the list.
        /// </summary>
        static int previous_selected_line = int.MinValue;
        /// <summary>
        /// Half-open vertex range [start, end) of the selected line, indexed like line_indexes and
        /// path3d_colors.
        /// </summary>
        static int selected_line_start = 0;
        static int selected_line_end = 0;

        /// <summary>
        /// Camera state read by CalculateSceneCenter3D and FitToScreen, both of which call
        /// UpdateCameraVectors first.
        /// </summary>
        static Vector3 camera_position = new(-50, -40, 300.0f);
        static Vector3 camera_direction = new(0f, 0f, -1f);
        static Vector3 horizontal_direction = new(1f, 0f, 0f);
        static Vector3 vertical_direction = new(0f, 1f, 0f);

        /// <summary>
        /// While true, DrawSelected draws nothing and FindSelectedLineInArr clears the selection.
        /// </summary>
        static bool file_loading = false;
        /// <summary>
        /// When true, FitToScreen hands off to FitToScreen2D.
        /// </summary>
        static bool is_ortho_mode = true;
        static bool need_fts = true;

        /// <summary>
        /// Its Size and Middle set the starting distance and target of the 3D fit.
        /// </summary>
        static Borders6f bounding_box = new();

        /// <summary>
        /// UnProject reads these arrays as they stand, so they must hold the current matrices and
        /// viewport before it is called. FitToScreen also reads viewport.
        /// </summary>
        static readonly double[] modelview = new double[16];
        static readonly double[] projection = new double[16];
        static readonly int[] viewport = new int[4];

        static readonly List<float> path3d = [];

        /// <summary>
        /// Offset numbers already drawn in the current DrawOffsets pass; cleared at its start.
        /// </summary>
        static readonly List<int> drawed_ofsets = [];

        /// <summary>
        /// Entries whose offsets DrawOffsets draws, each distinct number once per pass.
        /// </summary>
        static readonly List<OffsetChange> offset_changes = [];

        /// <summary>
        /// Points searched by CalculateSceneCenter3D; when the list is empty it returns the zero
        /// vector.
        /// </summary>
        static readonly List<Point6F> red_points = [];

        /// <summary>
        /// One program-line value per path vertex. FindSelectedLineInArr searches for line + 1, so
        /// the stored values run one above the selection numbering.
        /// </summary>
        static readonly List<uint> line_indexes = [];

        /// <summary>
        /// Packed per-vertex colours. selected_colors is rebuilt from this list with the selection
        /// recoloured.
        /// </summary>
        static readonly List<uint> path3d_colors = [];

        static readonly List<uint> selected_colors = [];

        public static MachineState machine = new() { real_machine = true };

        /// <summary>
        /// The window, set first thing in the constructor; static code reaches the UI through it.
        /// </summary>
        public static MainWindow mw_singleton;
        /// <summary>
        /// Exists from the start, so the constructor can hand it to the firmware manager before any
        /// controller is found.
        /// </summary>
        public static RemoteController active_controller = new();
        public static List<RemoteDevice> controllers_list = [];
        public static ConnectionStatus conn_status = ConnectionStatus.NotConnected;
        /// <summary>
        /// Calls ConnectTimerTick every 200 ms from the window's start until it closes.
        /// </summary>
        static System.Threading.Timer? connect_timer;
        static readonly object connect_lock = new();
        private FirmwareManager firmware_manager;
        /// <summary>
        /// Set by every settings page and by a new connection; the connect tick sends the settings
        /// and clears it.
        /// </summary>
        public static bool need_to_send_settings;

        /// <summary>
        /// Machine state as the controller reports it. The machine is taken as powered off and at
        /// rest until the controller says otherwise.
        /// </summary>
        public static Point6F abs;
        public static float actual_speed;
        public static bool st_power_off = true;
        public static bool st_zero_speed = true;
        public static bool st_command_complete = true;
        public static bool st_running;
        public static bool st_paused;
        public static bool st_pause_requested;
        public static bool st_waiting_data;
        public static bool st_estop;
        public static bool st_move_to_point;
        public static bool st_sensors_search;
        public static bool st_probe_search;
        public static bool st_home_search_completed;
        public static bool st_spindle_ok;
        /// <summary>
        /// Where a pause stopped the program, in work coordinates, and the segment to resume from;
        /// -1 when nothing is paused.
        /// </summary>
        public static Point6F pause_point;
        public static int pause_segment_num = -1;
        public static SpindleMode pause_spindle_mode = SpindleMode.Stopped;
        public static CoolantMode pause_coolant_mode = CoolantMode.Off;
        /// <summary>
        /// Machine position of the last probe hit; NaN until one is reported.
        /// </summary>
        public static Point6F probe_pos = new(float.NaN);
        static bool sensors_search_breake;
        static Axis_Control axis_control = new();

        /// <summary>
        /// Planned segments sent to the controller; the controller reports the index it runs.
        /// </summary>
        public static List<Motion> motion_data = [];
        static MachineState? start_state;
        internal static readonly System.Diagnostics.Stopwatch run_time = new();
        TimeSpan prev_run_time;
        /// <summary>
        /// Corners sharper than this angle (radians) stop the motion.
        /// </summary>
        static readonly float stop_angle = MathF.PI / 4;
        static int reqested_tool = -1;
        static bool disable_start_btn;

        /// <summary>
        /// The open file, its line count and the byte position of every BLOCK_SIZE-th line, read
        /// through two sliding buffers of lines: one for the controller pass, one for the view.
        /// </summary>
        public static string file_name = string.Empty;
        public static int file_lines_count;
        const int BLOCK_SIZE = 1000;
        static readonly List<long> lines_pos_list = [0];
        static readonly List<string> controller_buffer = [];
        static int controller_buffer_first_line;
        static readonly List<string> display_buffer = [];
        static int display_buffer_first_line;
        static double scan_percent;
        /// <summary>
        /// Asks a running ParseFile to stop before its next line.
        /// </summary>
        static volatile bool need_stop_loading_3d;
        string start_string = string.Empty;

        /// <summary>
        /// G-code view: the program line highlighted as current, the first line rendered, and the
        /// visible line count and height.
        /// </summary>
        static int current_line;
        static int gcode_first_line;
        static double lines_of_text = 1;
        static double text_line_height = 1;
        static int prev_segm_num = -1;
        static Point6F to_go_point;
        bool updating_at_run;
        bool updating_coords;
        float prev_actual_speed;
        float prev_feedrate_val;
        float displayed_feedrate = float.NaN;
        bool is_scrolling;
        Point? _touch_start_position;
        static bool abs_coords;
        /// <summary>
        /// Window scale against a 1920×1040 layout, shared with the child windows.
        /// </summary>
        public static double scale = 1;
        public static readonly IFormatProvider ic = System.Globalization.CultureInfo.InvariantCulture;

        System.IO.FileSystemWatcher? _watcher;
        System.Timers.Timer? _reload_timer;
        bool _is_reloading;

        AboutWindow? about_window;
        internal SettingsWindow? settings_window;
        public static UpdateWindow? update_window;
        public static OffsetsPage? offsets_page;
        public static ToolsPage? tools_page;

        /// <summary>
        /// 3D view: redraw and view requests served by GLW_Render, pointer state and the camera
        /// coefficients derived from it.
        /// </summary>
        static bool need_redraw = true;
        static bool need_select;
        static bool need_sfv;
        static bool need_spv;
        static bool need_stv = true;
        static long last_render_time;
        static float aspect = 1;
        static float movement_coef;
        static float rotation_coef;
        static float zoom_factor;
        static Vector3 cursor_position_3d;
        static Vector3 scene_center_3d;
        static readonly MouseState mouse = new();

        #endregion Variables

        #region Draw stuff

        /// <summary>
        /// Draws the character's stroke table as GL_LINES vertex pairs on a grid of 0.125 × size
        /// cells, anchored at (x, y) in plane z. Characters outside the switch are indexed by their
        /// code minus '0'. That throws ArgumentOutOfRangeException unless the result lands inside
        /// the 24 tables.
        /// </summary>
        public static void DrawSimbol(char simbol, float x, float y, float z, float size)
        {
            int simbol_index = simbol switch
            {
                ' ' => 15,
                '+' => 10,
                '-' => 11,
                'G' => 12,
                'P' => 13,
                'Z' => 14,
                _ => simbol - '0',
            }; //  «simbol - '0'» gives index for number 0..9
            GL.Begin(PrimitiveType.Lines);
            byte[] data = simbols[simbol_index];
            for (int i = 0; i < data.Length; i++)
            {
                // Integer division comes first: a byte of 43 gives column 4 and row 3, so with
                // size 2 the vertex lands at (x + 1.0, y + 0.75).
                float sx = data[i] / 10 * 0.125f * size + x;
                float sy = data[i] % 10 * 0.125f * size + y;
                GL.Vertex3(sx, sy, z);
            }
            GL.End();
        }

        /// <summary>
        /// gluLookAt multiplies the view transform onto the current matrix rather than replacing
        /// it.
        /// </summary>
        public static void LookAt(Vector3 eye, Vector3 center, Vector3 up)
        {
            gluLookAt(eye.X, eye.Y, eye.Z, center.X, center.Y, center.Z, up.X, up.Y, up.Z);
        }

        /// <summary>
        /// Each GL.Rotate multiplies on the right, so vertices are turned about Z first, then Y,
        /// then X.
        /// </summary>
        public static void Rotate3(float anglex, float angley, float anglez)
        {
            GL.Rotate(anglex, 1.0f, 0.0f, 0.0f);
            GL.Rotate(angley, 0.0f, 1.0f, 0.0f);
            GL.Rotate(anglez, 0.0f, 0.0f, 1.0f);
        }

        public static Vector3 UnProject(double winx, double winy, double winz)
        {
            double posX = 0, posY = 0, posZ = 0;
            // The success flag is discarded, so the output variables keep their zero start values
            // when the call writes nothing.
            _ = gluUnProject(winx, winy, winz, modelview, projection, viewport, ref posX, ref posY, ref posZ);
            return new Vector3((float)posX, (float)posY, (float)posZ);
        }

        /// <summary>
        /// For each red point, places a probe on the viewing ray at the point's own distance and
        /// keeps the probe nearest to its point. That picks the point closest in direction to the
        /// view axis and returns where the ray sits at that depth. The depth equals the distance
        /// only if camera_direction is unit length. Example: camera (0,0,100), direction (0,0,-1),
        /// point (3,4,0): |s|≈100.12, squared miss ≈25.01, center ≈(0,0,-0.12).
        /// </summary>
        static Vector3 CalculateSceneCenter3D()
        {
            UpdateCameraVectors();
            float min_dist = float.PositiveInfinity;
            Vector3 center = new();
            for (int i = 0; i < red_points.Count; i++)
            {
                Vector3 s_v3 = new Vector3(red_points[i].X, red_points[i].Y, red_points[i].Z) - camera_position;
                Vector3 new_center = camera_direction * s_v3.Length;
                float new_dist = (new_center - s_v3).LengthSquared;
                if (new_dist < min_dist)
                {
                    min_dist = new_dist;
                    center = camera_position + new_center;
                }
            }
            return center;
        }

        static void ClearBackground()
        {
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.LineSmooth);
            GL.Disable(EnableCap.PolygonSmooth);

            // Only depth is cleared; the quad below covers the whole colour buffer.
            GL.Clear(ClearBufferMask.DepthBufferBit);

            // With the depth test off, the quad neither tests against nor writes depth, so it
            // cannot hide later geometry.
            GL.Disable(EnableCap.DepthTest);

            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();

            GL.MatrixMode(MatrixMode.Modelview);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();

            GL.ShadeModel(ShadingModel.Smooth);
            // Identity matrices make the ±1 corners fill the viewport. Smooth shading blends
            // grey-blue along the top edge into black along the bottom.
            GL.Begin(PrimitiveType.Quads);
            GL.Color3(0.22f, 0.27f, 0.31f);
            GL.Vertex3(-1.0f, 1.0f, 1.0f);
            GL.Color3(0.0f, 0.0f, 0.0f);
            GL.Vertex3(-1.0f, -1.0f, 1.0f);
            GL.Color3(0.0f, 0.0f, 0.0f);
            GL.Vertex3(1.0f, -1.0f, 1.0f);
            GL.Color3(0.22f, 0.27f, 0.31f);
            GL.Vertex3(1.0f, 1.0f, 1.0f);
            GL.End();
            GL.ShadeModel(ShadingModel.Flat);

            // Popping both matrices restores the caller's camera for the geometry drawn next.
            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();

            GL.MatrixMode(MatrixMode.Modelview);
            GL.PopMatrix();

            // Re-enabled with Less because the later scene passes expect depth testing.
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Less);
        }

        static Span<uint> GetColorSpan(List<uint> list)
        {
            // Returns a span over the list's backing array without copying. It becomes stale if
            // the list is resized while the span is in use.
            return CollectionsMarshal.AsSpan(list);
        }

        static Span<float> GetPath3DSpan()
        {
            return CollectionsMarshal.AsSpan(path3d);
        }

        /// <summary>
        /// With a selection, swaps in the recoloured list and draws with blending. Without one, it
        /// zeroes the range and draws the plain arrays. Nothing is drawn while a file loads.
        /// </summary>
        static void DrawSelected()
        {
            if (file_loading)
                return;

            if (selected_line >= 0)
            {
                UpdateSelectedColors();
                // Every fragment passes the depth test, so the highlight is not hidden behind
                // other path segments. The function stays Always after this call.
                GL.DepthFunc(DepthFunction.Always);
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                DrawArrays(false, true);
            }
            else
            {
                selected_line_start = 0;
                selected_line_end = 0;
                DrawArrays(false, false);
            }
        }

        /// <summary>
        /// Rebuilds only when the line changed or the lengths differ. Colours before the range are
        /// masked, the range is filled with one constant, and the rest are copied as is.
        /// </summary>
        static void UpdateSelectedColors()
        {
            if (selected_line == previous_selected_line && selected_colors.Count == path3d_colors.Count)
                return;

            selected_colors.Clear();
            selected_colors.AddRange(
                path3d_colors
                    .Take(selected_line_start)
                    .Select(c => c & ((1u << 29) - 1)));
            selected_colors.AddRange(
                Enumerable.Repeat(0xff7fff1fu, selected_line_end - selected_line_start));
            selected_colors.AddRange(path3d_colors.Skip(selected_line_end));
            previous_selected_line = selected_line;
        }

        /// <summary>
        /// Outlines the soft travel limits in translucent blue with depth testing on.
        /// </summary>
        public static void DrawBox()
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Enable(EnableCap.LineSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Less);
            GL.Color4(0.25f, 0.5f, 1.0f, 0.25f);
            // The first ten points are drawn as one connected strip and the rest as separate
            // segment pairs.
            var points = SoftLimitBoxPoints(MachineSettings.ms_soft_min.ToFloat, MachineSettings.ms_soft_max.ToFloat);
            GL.Begin(PrimitiveType.LineStrip);
            for (int i = 0; i < 10; i++)
            {
                GL.Vertex3(points[i].Item1, points[i].Item2, points[i].Item3);
            }
            GL.End();
            GL.Begin(PrimitiveType.Lines);
            for (int i = 10; i < points.Length; i++)
            {
                GL.Vertex3(points[i].Item1, points[i].Item2, points[i].Item3);
            }
            GL.End();
        }
        /// <summary>
        /// Arrays hold x, y, z triples. Lines joins consecutive vertices in pairs, so each two
        /// triples form one segment.
        /// </summary>
        static void DrawLines(float r, float g, float b, float a, float[] lines)
        {
            GL.Color4(r, g, b, a);
            GL.Begin(PrimitiveType.Lines);
            for (int i = 0; i < lines.Length; i += 3)
            {
                GL.Vertex3(lines[i], lines[i + 1], lines[i + 2]);
            }
            GL.End();
        }
        /// <summary>
        /// Same triple layout, but every vertex connects to the previous one.
        /// </summary>
        static void DrawLineStrip(float r, float g, float b, float a, float[] lineStrip)
        {
            GL.Color4(r, g, b, a);
            GL.Begin(PrimitiveType.LineStrip);
            for (int i = 0; i < lineStrip.Length; i += 3)
            {
                GL.Vertex3(lineStrip[i], lineStrip[i + 1], lineStrip[i + 2]);
            }
            GL.End();
        }
        /// <summary>
        /// Draws the trail, then the current tool point as an outlined dot that stays visible
        /// through geometry, then a small cross and "Z0" label at the active offset's Z height
        /// under the tool.
        /// </summary>
        static void DrawMillPoint()
        {
            var cq_a = cq.ToArray();
            if (cq_a.Length == 0)
                return;
            // The newest enqueued position is treated as the current tool point.
            var p = cq_a[^1];

            GL.Disable(EnableCap.DepthTest);
            GL.PointSize(5f);
            GL.Begin(PrimitiveType.Points);
            for (int p_i = 0; p_i < cq_a.Length; p_i++)
            {
                // Alpha grows with index, so older points fade. Index 0 is invisible and, with 50
                // points, the last trail dot gets 0.49.
                GL.Color4(1f, 1f, 1f, p_i * 0.01f);
                GL.Vertex3(cq_a[p_i].X, cq_a[p_i].Y, cq_a[p_i].Z);
            }
            GL.End();

            // A faint dark halo and a half-white core drawn without depth testing keep the point
            // visible through the part.
            GL.PointSize(10f);
            GL.Begin(PrimitiveType.Points);
            GL.Color4(0f, 0f, 0f, 0.15f);
            GL.Vertex3(p.X, p.Y, p.Z);
            GL.End();

            GL.Begin(PrimitiveType.Points);
            GL.Color4(1f, 1f, 1f, 0.5f);
            GL.Vertex3(p.X, p.Y, p.Z);
            GL.End();

            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);

            GL.PointSize(10f);

            // With depth testing back on, a 10-pixel black dot under an 8-pixel white dot leaves a
            // one-pixel outline where the point is unoccluded.
            GL.Begin(PrimitiveType.Points);
            GL.Color3(0f, 0f, 0f);
            GL.Vertex3(p.X, p.Y, p.Z);
            GL.End();
            GL.PointSize(8f);

            GL.DepthFunc(DepthFunction.Lequal);

            GL.Begin(PrimitiveType.Points);
            GL.Color3(1f, 1f, 1f);
            GL.Vertex3(p.X, p.Y, p.Z);
            GL.End();

            GL.DepthFunc(DepthFunction.Lequal);

            GL.Color4(0.625f, 0.75f, 1f, 0.15f);
            GL.Begin(PrimitiveType.Lines);
            // The cross and label use the active offset's Z rather than the tool's Z.
            float Z0 = machine.ActOffs.Z;
            GL.Vertex3(p.X - 5d, p.Y, Z0);
            GL.Vertex3(p.X + 5d, p.Y, Z0);
            GL.Vertex3(p.X, p.Y - 5d, Z0);
            GL.Vertex3(p.X, p.Y + 5d, Z0);
            GL.End();
            GL.Color4(0.625f, 0.75f, 1f, 0.15f);

            DrawText("Z0", p.X + 1, p.Y + 1, Z0, 2.5f);
        }
        /// <summary>
        /// Draws one offset marker in local coordinates after translating to the offset. The
        /// push/pop keeps the caller's modelview intact. Line width is reset to 1 on exit.
        /// </summary>
        static void DrawOffset(int offset_num, Point6F offset)
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Enable(EnableCap.LineSmooth);
            GL.Enable(EnableCap.PointSmooth);
            GL.Disable(EnableCap.PolygonSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);
            GL.DepthFunc(DepthFunction.Less);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.Translate(offset.X, offset.Y, offset.Z);

            // Offset 53 gets only its label, with no point or arrows.
            if (offset_num != Offsets.ZERO_OFFSET)
            {
                GL.PointSize(6f);
                GL.Color4(0.625f, 0.75f, 1f, 0.75f);
                GL.Begin(PrimitiveType.Points);
                GL.Vertex3(0f, 0f, 0f);
                GL.End();

                GL.LineWidth(1.5f);
                DrawLineStrip(0.625f, 0.75f, 1f, 0.75f, red_arrow_lines);
                DrawTriangleStrip(0.625f, 0.75f, 1f, 0.2f, red_triangles);
                DrawLineStrip(0.625f, 0.75f, 1f, 0.75f, green_arrow_lines);
                DrawTriangleStrip(0.625f, 0.75f, 1f, 0.2f, green_triangles);
                DrawLineStrip(0.625f, 0.75f, 1f, 0.75f, blue_arrow_lines);
                DrawTriangleStrip(0.625f, 0.75f, 1f, 0.2f, blue_triangles);
            }
            // Numbers up to 59 print as G plus the number, for example 54 becomes "G54". Larger
            // numbers print as extended offsets, for example 61 becomes "G54 P1".
            string label = offset_num <= 59 ? "G" + offset_num.ToString() : "G54 P" + (offset_num - 60).ToString();
            GL.Color4(0.625f, 0.75f, 1f, 0.25f);
            DrawText(label, 1, 1, 0, 2.5f);
            GL.PopMatrix();
            GL.LineWidth(1f);
        }
        /// <summary>
        /// Draws the active offset first, then each change's offset, skipping numbers already
        /// drawn.
        /// </summary>
        static void DrawOffsets()
        {
            drawed_ofsets.Clear();
            drawed_ofsets.Add(machine.OffsetNum);
            // The active offset is placed at machine.ActOffs, while the others use Offsets.Get.
            DrawOffset(machine.OffsetNum, machine.ActOffs);
            for (int i = 0; i < offset_changes.Count; i++)
            {
                int offset_num;
                Point6F offs;
                // These entries resolve to the active number, which is already in drawed_ofsets,
                // so they are skipped.
                if (offset_changes[i].use_act_offs)
                {
                    offset_num = machine.OffsetNum;
                    offs = Offsets.Get(offset_num);
                }
                else
                {
                    offset_num = offset_changes[i].offset_num;
                    offs = Offsets.Get(offset_num);
                }
                if (drawed_ofsets.Contains(offset_num))
                    continue;
                DrawOffset(offset_num, offs);
                drawed_ofsets.Add(offset_num);
            }
        }
        /// <summary>
        /// Draws the three coloured axis arrows with letters at the current origin, then a white
        /// origin dot over everything.
        /// </summary>
        static void DrawRGBArrows()
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Enable(EnableCap.LineSmooth);
            GL.Enable(EnableCap.PointSmooth);
            GL.Disable(EnableCap.PolygonSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);
            GL.DepthFunc(DepthFunction.Lequal);

            GL.LineWidth(2.0f);
            DrawLineStrip(1f, 0.15f, 0.3f, 1f, red_arrow_lines);
            DrawTriangleStrip(1f, 0.15f, 0.3f, 0.25f, red_triangles);
            DrawLines(1f, 0.15f, 0.3f, 1f, red_x);

            DrawLineStrip(0.15f, 1f, 0.3f, 1f, green_arrow_lines);
            DrawTriangleStrip(0.15f, 1f, 0.3f, 0.25f, green_triangles);
            DrawLines(0.15f, 1f, 0.3f, 1f, green_y);

            DrawLineStrip(0.25f, 0.5f, 1f, 1f, blue_arrow_lines);
            DrawTriangleStrip(0.25f, 0.5f, 1f, 0.25f, blue_triangles);
            DrawLineStrip(0.25f, 0.5f, 1f, 1f, blue_z);

            // The depth function is left at Always. Later passes must set their own, as DrawBox
            // and DrawZ0Rect do.
            GL.DepthFunc(DepthFunction.Always);
            GL.PointSize(6);
            GL.Color3(1.0f, 1.0f, 1.0f);
            GL.Begin(PrimitiveType.Points);
            GL.Vertex3(0f, 0f, 0f);
            GL.End();
            GL.LineWidth(1.0f);
        }
        /// <summary>
        /// Advances 0.6875 × size per glyph and 0.375 × size per space. With size 2.5, "G54 P1"
        /// places glyphs at offsets 0, 1.72, 3.44, 6.09 and 7.81.
        /// </summary>
        static void DrawText(string text, float x, float y, float z, float size = 2f)
        {
            float shift = 0;
            float a = size * 0.125f * 5.5f;
            float b = size * 0.125f * 3f;
            foreach (char c in text)
            {
                if (c == ' ')
                {
                    shift += b;
                    continue;
                }
                DrawSimbol(c, x + shift, y, z, size);
                shift += a;
            }
        }
        /// <summary>
        /// For six vertices the strip yields four triangles, each from three consecutive vertices.
        /// </summary>
        static void DrawTriangleStrip(float r, float g, float b, float a, float[] triangles)
        {
            GL.Color4(r, g, b, a);
            GL.Begin(PrimitiveType.TriangleStrip);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                GL.Vertex3(triangles[i], triangles[i + 1], triangles[i + 2]);
            }
            GL.End();
        }
        /// <summary>
        /// Shades the XY soft-limit rectangle at the active offset's Z as a translucent outline
        /// plus a very faint fill.
        /// </summary>
        static void DrawZ0Rect()
        {
            void RenderRectangle(float z, PrimitiveType primitiveType, Color4 color)
            {
                GL.Color4(color);
                GL.Begin(primitiveType);
                GL.Vertex3(MachineSettings.ms_soft_min.X, MachineSettings.ms_soft_min.Y, z);
                GL.Vertex3(MachineSettings.ms_soft_max.X, MachineSettings.ms_soft_min.Y, z);
                GL.Vertex3(MachineSettings.ms_soft_max.X, MachineSettings.ms_soft_max.Y, z);
                GL.Vertex3(MachineSettings.ms_soft_min.X, MachineSettings.ms_soft_max.Y, z);
                GL.End();
            };
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Enable(EnableCap.LineSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Fastest);
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Less);
            GL.ShadeModel(ShadingModel.Flat);
            float Z0 = machine.ActOffs.Z;
            RenderRectangle(Z0, PrimitiveType.LineLoop, new Color4(0.25f, 0.5f, 1.0f, 0.25f));
            // Alpha 1/32 keeps the fill light enough not to hide the path beneath it.
            RenderRectangle(Z0, PrimitiveType.Quads, new Color4(0.25f, 0.5f, 1.0f, 0.03125f));
        }
        /// <summary>
        /// When enabled in settings, draws a 12.5-radius circle and a ±5 cross at the sensor
        /// position.
        /// </summary>
        static void DrawToolSensor()
        {
            if (!MachineSettings.tool_sensor_show_in_3d)
                return;

            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.Enable(EnableCap.LineSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable(EnableCap.DepthTest);
            GL.LineWidth(1f);
            GL.PushMatrix();
            GL.Translate(MachineSettings.tool_sensor_position.X, MachineSettings.tool_sensor_position.Y, MachineSettings.tool_sensor_position.Z);
            GL.Color4(0.625f, 0.75f, 1f, 0.25f);
            GL.Begin(PrimitiveType.LineLoop);
            // 48 steps make 7.5° segments; LineLoop closes the last one back to the first.
            for (int i = 0; i < 48; i++)
            {
                var angle = Math.PI * 2 * i / 48;
                GL.Vertex3(12.5 * Math.Cos(angle), 12.5 * Math.Sin(angle), 0);
            }
            GL.End();
            GL.Color4(0.625f, 0.75f, 1f, 0.15f);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(-5, 0, 0);
            GL.Vertex3(5, 0, 0);
            GL.Vertex3(0, -5, 0);
            GL.Vertex3(0, 5, 0);
            GL.End();
            GL.PopMatrix();
        }


        static void FindSelectedLineInArr(int line_to_find)
        {
            if (file_loading)
            {
                selected_line = -1;
                selected_line_start = 0;
                selected_line_end = 0;
                return;
            }
            // The bound is the vertex count, and -1 is accepted, which searches for value 0.
            if (line_to_find < -1 || line_to_find >= line_indexes.Count)
            {
                selected_line_start = 0;
                selected_line_end = 0;
                return;
            }
            selected_line_start = line_indexes.FindIndex(
                x => x == (line_to_find + 1));
            selected_line_end = line_indexes.FindIndex(
                x => x == (line_to_find + 2));
            if (selected_line_end < 0)
            {
                selected_line_end = line_indexes.FindLastIndex(
                    x => x == (line_to_find + 1)) + 1;
            }
            // If the line has no vertex, the start search fails and the range is reset to empty.
            if (selected_line_start >= 0 && selected_line_end >= 0)
                return;
            selected_line_start = 0;
            selected_line_end = 0;
        }

        /// <summary>
        /// Works on the current modelview matrix. It first moves the box middle dxyz ahead of the
        /// camera, then repeats scale-and-center passes driven by CalcSizeIn2D until the measure
        /// falls near 0.9.
        /// </summary>
        static void FitToScreen()
        {
            if (is_ortho_mode)
            {
                FitToScreen2D();
                return;
            }

            GL.MatrixMode(MatrixMode.Modelview);
            // Summing the three box sizes gives a starting distance that grows with the part.
            float dxyz = bounding_box.Size.X + bounding_box.Size.Y + bounding_box.Size.Z;

            Vector3 bb_middle = new(bounding_box.Middle.X,
                                    bounding_box.Middle.Y,
                                    bounding_box.Middle.Z);
            UpdateCameraVectors();

            GL.Translate(camera_position + camera_direction * dxyz - bb_middle);

            float scene_size = 0f, new_dist = 0, posX = 0, posY = 0;

            float factor = 1f;

            // Saved so every trial distance starts from the same matrix.
            double[] m = new double[16];
            GL.GetDouble(GetPName.ModelviewMatrix, m);
            CalcSizeIn2D(ref scene_size, ref posX, ref posY);

            float dy;
            // Each pass reloads m and steps along the view direction by (dy - dxyz) × factor.
            // factor drops by 0.05 per pass, so the loop ends after about twenty passes even if
            // the measure stays above 0.9.
            do
            {

                GL.LoadMatrix(m);
                dy = dxyz * scene_size;

                GL.Translate(camera_direction * ((dy - dxyz) * factor));

                CalcSizeIn2D(ref new_dist, ref posX, ref posY);

                factor -= 0.05f;

            } while (new_dist > 0.9 && factor > 0);

            float new_dxyz = dy; //нужные размеры детали при данном положении камеры

            UpdateCameraVectors();

            CalcSizeIn2D(ref new_dist, ref posX, ref posY);

            // World units per pixel, with 15% margin. Example: viewport 0,0,800,600 with posX 300
            // and posY 350 shifts 100 pixels along horizontal_direction and -50 along
            // vertical_direction.
            float uds = 1.15f * new_dxyz / (viewport[3] - viewport[1]);

            GL.Translate(uds * horizontal_direction * ((viewport[2] - viewport[0]) / 2f - posX)
                    + uds * vertical_direction * ((viewport[3] - viewport[1]) / 2f - posY));

            GL.GetDouble(GetPName.ModelviewMatrix, m);

            new_dist = 1f;

            CalcSizeIn2D(ref scene_size, ref posX, ref posY);

            // Here new_dist doubles as the step factor. After the subtraction the loop continues
            // while the measured value was above 1.0, so a measurement of 1.3 makes the next step
            // factor 1.2.
            do
            {
                GL.LoadMatrix(m);
                dy = new_dxyz * scene_size;

                GL.Translate(camera_direction * ((dy - new_dxyz) * new_dist));
                CalcSizeIn2D(ref new_dist, ref posX, ref posY);

                new_dist -= 0.1f;
            } while (new_dist > 0.9 && new_dist > 0);

            new_dxyz = dy;

            // Three centering passes let the offset converge, since each translation changes the
            // measured position.
            for (int i = 0; i < 3; i++)
            {
                CalcSizeIn2D(ref new_dist, ref posX, ref posY);

                uds = 1.15f * new_dxyz / (viewport[3] - viewport[1]);

                GL.Translate(uds * horizontal_direction * ((viewport[2] - viewport[0]) / 2f - posX)
                        + uds * vertical_direction * ((viewport[3] - viewport[1]) / 2f - posY));
            }

            // Marks the fit done so it is not repeated until something sets the flag again.
            need_fts = false;
        }

        /// <summary>
        /// Asks for the 3D view to be drawn again; HandleRendering does it on the next frame.
        /// </summary>
        public static void Update3D()
        {
            need_redraw = true;
        }

        /// <summary>
        /// Runs on every WPF frame and redraws the GL control when a redraw was asked for, at most
        /// about once per frame of the monitor.
        /// </summary>
        private void HandleRendering(object? sender, EventArgs e)
        {
            if (frame_ms == 0)
                frame_ms = 1000.0 / GetMonitorFreq();
            if (!need_redraw || frame_sw.Elapsed.TotalMilliseconds < frame_ms / 2)
                return;
            frame_sw.Restart();
            need_redraw = false;
            GLW.InvalidateVisual();
        }

        private readonly System.Diagnostics.Stopwatch frame_sw = System.Diagnostics.Stopwatch.StartNew();
        private double frame_ms;

        /// <summary>
        /// Draws one frame. The requested view, fit and selection come first, since the selection
        /// pass draws into the same buffer that the frame then covers.
        /// </summary>
        private void GLW_Render(TimeSpan delta)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            UpdateMatrices();

            // The fit points and bounding box are taken first: the views are set from them.
            if (red_points.Count == 0)
                SetRedPointsFromPath();
            if (need_sfv)
                SetFrontView();
            if (need_spv)
                SetPerspectiveView();
            if (need_stv)
                SetTopView();
            if (need_fts)
                FitToScreen();
            if (need_select)
                SelectSegment();

            ClearBackground();
            DrawSelected();
            DrawOffsets();
            DrawRGBArrows();
            DrawBox();
            DrawZ0Rect();
            DrawToolSensor();
            DrawMillPoint();

            last_render_time = sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Takes the fit points from the path: up to about 2000 vertices spread along it, with the
        /// bounding box around every vertex. Without a path the 25 mm reference points stand in.
        /// </summary>
        static void SetRedPointsFromPath()
        {
            Span<float> path = GetPath3DSpan();
            int count = path.Length / 3;
            if (count == 0)
            {
                Set25mmRedPoints();
                return;
            }
            bounding_box = new Borders6f();
            int step = Math.Max(1, count / 2000);
            for (int i = 0; i < count; i++)
            {
                Point6F p = new(path[i * 3], path[i * 3 + 1], path[i * 3 + 2], 0, 0, 0);
                bounding_box.AddRedPoint(p);
                if (i % step == 0 || i == count - 1)
                    red_points.Add(p);
            }
        }

        /// <summary>
        /// Draws the path as one line strip, each segment in the colour of the vertex it ends at:
        /// path3d_colors, or selected_colors for the selection highlight. For the selection pass
        /// each vertex gets its line_indexes value as its RGB colour, so PixelsUnderCursor reads the
        /// line back. Packed colours hold red in the low byte and alpha in the high one.
        /// </summary>
        static void DrawArrays(bool select_pass, bool use_selected_colors = false)
        {
            Span<float> path = GetPath3DSpan();
            Span<uint> colors = select_pass ? CollectionsMarshal.AsSpan(line_indexes)
                : GetColorSpan(use_selected_colors ? selected_colors : path3d_colors);
            int count = Math.Min(path.Length / 3, colors.Length);

            GL.Begin(PrimitiveType.LineStrip);
            for (int i = 0; i < count; i++)
            {
                uint c = colors[i];
                float alpha = select_pass ? 1f : (c >> 24) / 255f;
                GL.Color4((c & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, ((c >> 16) & 0xFF) / 255f, alpha);
                GL.Vertex3(path[i * 3], path[i * 3 + 1], path[i * 3 + 2]);
            }
            GL.End();
        }

        /// <summary>
        /// The soft-limit box as DrawBox draws it: the bottom and top rectangles as one closed strip
        /// of ten points, then the three vertical edges the strip misses as point pairs.
        /// </summary>
        static (float, float, float)[] SoftLimitBoxPoints(Point6F min, Point6F max)
        {
            return [
                (min.X, min.Y, min.Z), (max.X, min.Y, min.Z), (max.X, max.Y, min.Z), (min.X, max.Y, min.Z), (min.X, min.Y, min.Z),
                (min.X, min.Y, max.Z), (max.X, min.Y, max.Z), (max.X, max.Y, max.Z), (min.X, max.Y, max.Z), (min.X, min.Y, max.Z),
                (max.X, min.Y, min.Z), (max.X, min.Y, max.Z),
                (max.X, max.Y, min.Z), (max.X, max.Y, max.Z),
                (min.X, max.Y, min.Z), (min.X, max.Y, max.Z),
            ];
        }
        #endregion Draw stuff
    }
}
