/*
 * Main window that holds the link to the motion controller, loads and plans G-code, and runs typed
 * commands, probing, safe-height moves, tool-change pauses and jog buttons. A timer callback keeps
 * the connection going: it marks a silent link as lost, searches the network and connects to the
 * first free controller it finds. Files are parsed on a background task. MotionPlanning then
 * limits each segment's end speed in `motion_data` with two forward passes and one backward pass,
 * and typed lines follow the same steps before a run is sent. Most async methods send one
 * controller command and then poll shared static `st_*` flags in 10 ms steps until the controller
 * clears them. Program lines are read on demand through two sliding buffers.
 */
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using OpenTK.Wpf;
using SharpPcap;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using System.Windows.Documents;
using Jace;

namespace PathMaster
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts at -10, which is neither a real line index nor the -1 that `selected_line` uses
        /// for no selection, so it cannot match any line. File_Close resets it to this value.
        /// </summary>
        private int _previous_current_line = -10;
        private int _previous_selected_line = -10;
        /// <summary>
        /// DispatcherTimer instances are created stopped. The constructor only attaches their Tick
        /// handlers, so neither timer ticks until something calls Start.
        /// </summary>
        private readonly DispatcherTimer drag_compl_timer = new() { Interval = TimeSpan.FromMilliseconds(1) };
        private readonly DispatcherTimer scroll_timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly CalculationEngine engine = new();
        private readonly object _reload_lock = new();
        /// <summary>
        /// Restarted by File_OpenAsync every time a file is opened or reloaded, so it measures time
        /// since the latest load began.
        /// </summary>
        private readonly Stopwatch _file_opened_time = new();
        private string mdi_command = string.Empty;
        private readonly Stopwatch _tap_timer = Stopwatch.StartNew();

        /// <summary>
        /// Clamps the override to 0..10 and shows it as a percent, so 1.25 shows as "125%". A bar
        /// in row r is lit when 19.5 - r &lt; override*10. At 1.0 the threshold is 10, so rows 10
        /// to 19 light (ten bars). Row 19 lights once the override passes 0.05.
        /// </summary>
        internal void Update_SPOFields(float val)
        {
            machine.SpindleOverride = Math.Min(Math.Max(val, 0f), 10f);
            // The text is rewritten only while the box is unfocused, so a value the user is typing
            // is not overwritten under the cursor.
            if (!SP_Override_TBox.IsFocused)
                SP_Override_TBox.Text = (machine.SpindleOverride * 100f).ToString("0.##", ic) + "%";
            // The foreach casts every child of SpindleBarGrid to Border, so any other child type
            // in that grid throws here.
            foreach (Border c in SpindleBarGrid.Children)
            {
                if (19.5 - (int)c.GetValue(Grid.RowProperty) < machine.SpindleOverride * 10d)
                    c.Opacity = 1;
                else
                    c.Opacity = 0.2;
            }
            UI.UpdateActGCodes();
        }

        /// <summary>
        /// The text is written only when the value changes. It is multiplied by 60 for display,
        /// which is the inverse of the /60 applied to configured speeds in MotionPlanning.
        /// </summary>
        internal void Update_ActSpeed()
        {
            if (actual_speed != prev_actual_speed)
            {
                FR_ActualVal_TB.Text = (actual_speed * 60f).ToString("f1", ic);
                prev_actual_speed = actual_speed;
            }
        }

        #region ==== Базовые функции окна ====

        /// <summary>
        /// The singleton is set before InitializeComponent so that static code reaching
        /// `mw_singleton` during start-up finds the window.
        /// </summary>
        public MainWindow()
        {
            mw_singleton = this;
            InitializeComponent();
            // Element 0 of GetCommandLineArgs is the program path, so args[1] is the first user
            // argument, kept in `start_string`.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) start_string = args[1];
            // Requests an OpenGL 2.1 context that redraws only on demand, not continuously.
            GLWpfControlSettings Settings = new()
            {
                MajorVersion = 2,
                MinorVersion = 1,
                RenderContinuously = false,
                UseDeviceDpi = true
            };
            GLW.Start(Settings);
            drag_compl_timer.Tick += DragComplTimerTick;
            scroll_timer.Tick += ScrollTimer_Tick;

            // The manager is created before WaitForUpdate begins polling, because that loop uses
            // it once the controller connects.
            firmware_manager = new FirmwareManager(active_controller);
            WaitForUpdate();

            // A tick that is still searching or connecting makes the next one skip.
            connect_timer = new System.Threading.Timer(state =>
            {
                if (!Monitor.TryEnter(connect_lock)) return;
                try { ConnectTimerTick(state); }
                finally { Monitor.Exit(connect_lock); }
            }, null, 0, 200);
        }

        /// <summary>
        /// Fire-and-forget loop started from the constructor. Every 500 ms it checks for a
        /// connected controller that is not running. On the first such check it awaits one firmware
        /// check and exits. If no connection ever comes, the loop keeps running for the window's
        /// lifetime.
        /// </summary>
        private async void WaitForUpdate()
        {
            while (true)
            {
                if (active_controller.Connected() && firmware_manager != null && !st_running)
                {
                    await firmware_manager.CheckAndUpdateFirmwareAsync();
                    break;
                }

                await Task.Delay(500);
            }
        }


        /// <summary>
        /// Picks the clearance height by source. 1 is a fixed machine height. 2 is active work
        /// offset Z plus tool compensation Z plus safe_z_wc. 3 is the given point's Z plus
        /// safe_z_app. Sources 2 and 3 are capped at safe_z_max, and any other value keeps the
        /// current Z. Example for source 3: pause Z 5, app 10, max 12 gives min(12, 15) = 12.
        /// </summary>
        public static float SafeZ(float pause_point_z)
        {
            return MachineSettings.safe_z_sourcce switch
            {
                1 => (float)MachineSettings.safe_z_mc,
                2 => (float)Math.Min(MachineSettings.safe_z_max, machine.ActOffs.Z + machine.ActiveToolCompensation.Z + MachineSettings.safe_z_wc),
                3 => (float)Math.Min(MachineSettings.safe_z_max, pause_point_z + MachineSettings.safe_z_app),
                _ => abs.Z,
            };
        }

        /// <summary>
        /// Polls every 10 ms and counts only the requested delays, not real elapsed time, so the
        /// real wait can exceed the timeout. With 5000 there are 500 checks (at 0, 10 … 4990 ms). A
        /// timeout of zero or less returns false without checking the flag.
        /// </summary>
        public static async Task<bool> WaitForFlag(Func<bool> flag_to_check, float timeout_ms)
        {
            float time = 0;
            while (time < timeout_ms)
            {
                if (flag_to_check())
                    return true;
                await Task.Delay(10);
                time += 10;
            }
            return false;
        }

        /// <summary>
        /// Setting `sensors_search_breake` ends a running SensorsSearchAsync wait, and while it
        /// stays set new searches return at once. Afterwards line tracking goes back to the top of
        /// the program and the tool-change prompt is hidden.
        /// </summary>
        public void PC_Stop_BtnClick(object sender, RoutedEventArgs e)
        {
            start_state = null;
            sensors_search_breake = true;
            active_controller.SendStop();
            focus_rect.Focus();
            current_line = 0;
            selected_line = -1;
            selected_line_start = 0;
            selected_line_end = 0;
            GCode_ScrollBar.Value = 0;
            machine.SetDefaultState();
            ToolChangeConfirm_Btn.Visibility = Visibility.Collapsed;
            UI.UpdateGCodeTB();
            UI.UpdatePCBlock();
            UI.UpdateFROBlock();
            Update3D();
        }

        #endregion


        #region ==== Управление подключением к контроллеру ====

        /// <summary>
        /// While the controller is in update mode, only the update command is re-sent and all
        /// connection handling is skipped. Otherwise a link counts as lost after 600 ms with no
        /// data. A missing or lost link triggers a disconnect, a fresh search and a connect to the
        /// first device found. A ping goes out only while connected.
        /// </summary>
        private static void ConnectTimerTick(object? state)
        {
            if (active_controller.update)
            {
                active_controller.ReSendUpdateCmd();
                UI.UpdateStatusLine();
                return;
            }
            if (active_controller.last_receive_sw.ElapsedMilliseconds > 600 && conn_status == ConnectionStatus.Connected)
                conn_status = ConnectionStatus.LossOfConnection;
            if (conn_status is ConnectionStatus.NotConnected or ConnectionStatus.LossOfConnection or ConnectionStatus.IsBusy)
            {
                if (NpcapInstalled())
                {
                    Disconnect();
                    SearchForControllers();
                    // Only the first controller found is ever auto-connected. If it reports busy,
                    // the status becomes IsBusy and the next tick tries again.
                    if (controllers_list.Count > 0)
                    {
                        if (!controllers_list[0].busy) ConnectTo(0);
                        else conn_status = ConnectionStatus.IsBusy;
                    }
                }
                else
                {
                    conn_status = ConnectionStatus.NpcapNotInstalled;
                }
            }
            if (conn_status == ConnectionStatus.Connected)
                active_controller.SendPing();
            if (conn_status == ConnectionStatus.Connected && need_to_send_settings)
            {
                active_controller.SendSettings();
                need_to_send_settings = false;
            }
            UI.UpdateStatusLine();
        }

        /// <summary>
        /// First checks the default install path, then whether the `AdminOnly` value exists under
        /// the npcap service key. Registry.GetValue returns null when the key or value is missing,
        /// which yields false.
        /// </summary>
        private static bool NpcapInstalled()
        {
            // Проверяем наличие NPFInstall.exe
            if (File.Exists(@"C:\Program Files\Npcap\NPFInstall.exe")) return true;
            // Проверяем наличие службы Npcap в реестре
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\npcap\Parameters",
                "AdminOnly", null) != null;
        }

        /// <summary>
        /// The device list is cleared before searching. On a negative result `controllers_list` is
        /// not reassigned.
        /// </summary>
        private static void SearchForControllers()
        {
            active_controller.DevicesList().Clear();
            if (active_controller.Search(8) < 0) return;
            controllers_list = active_controller.DevicesList();
        }

        /// <summary>
        /// Returns without change for an empty list, an index out of range, the device already
        /// connected, or a negative Connect result. The status becomes Connected only on success.
        /// </summary>
        private static void ConnectTo(int id)
        {
            if (controllers_list.Count <= 0) return;
            if (id < 0 || id >= controllers_list.Count) return;
            if (controllers_list[id] == active_controller.ConnectedTo()) return;
            if (active_controller.Connect(controllers_list[id]) < 0) return;
            conn_status = ConnectionStatus.Connected;
        }

        /// <summary>
        /// A negative Disconnect result leaves the status as it was. LossOfConnection is kept
        /// rather than replaced by NotConnected, so the status line keeps showing the loss while
        /// reconnects are tried.
        /// </summary>
        private static void Disconnect()
        {
            if (active_controller.Disconnect() < 0) return;
            if (conn_status == ConnectionStatus.LossOfConnection) return;
            conn_status = ConnectionStatus.NotConnected;
        }

        #endregion


        #region ==== Подготовка файла к обработке ====

        /// <summary>
        /// Each entry's end speed is both the exit speed of its segment and the entry speed of the
        /// next one. Pass one sets per-segment speed caps and the points that must stop. Pass two
        /// limits speeds by what acceleration can reach from the previous end, and pass three by
        /// what braking allows before the next end. Changed entries are written back by index.
        /// </summary>
        private static void MotionPlanning()
        {



            //Max speed for motion segment
            static float CalculateMaxSpeed(Point6F vector, Point6F safe_max_speeds)
            {
                if (vector.IsZero) return safe_max_speeds.Length / MathF.Sqrt(6); //Sqrt((x, y, z, a, b, c)^2)
                float minTime = vector.CalculateMinTime(safe_max_speeds);
                float max_segment_speed = vector.Length / minTime;
                // A near-zero speed on a segment longer than 0.001 is only logged. The value is
                // still returned and used.
                if (max_segment_speed < float.Epsilon && vector.Length > 0.001f)
                {
                    Console.WriteLine("Warning: Suspicious max_segment_speed calculation:");
                    Console.WriteLine($"  current_direction.Length: {vector.Length}");
                    Console.WriteLine($"  minTime: {minTime}");
                    Console.WriteLine($"  max_segment_speed: {max_segment_speed}");
                    Console.WriteLine($"  safe_max_speeds: {safe_max_speeds}");
                }
                return max_segment_speed;
            }

            // These service codes force a full stop at the end of their segment.
            static bool RequiresStop(int service)
            {
                return service switch
                {
                    (int)GCode.CMD.Code.CircleCW => true,
                    (int)GCode.CMD.Code.CirclePC => true,
                    (int)GCode.CMD.Code.CirclePAC => true,
                    (int)GCode.CMD.Code.DwellTime => true,
                    (int)MCode.CMD.Code.STcwPause => true,
                    _ => false,
                };
            }

            // Segments run between consecutive entries, so with fewer than two entries there is
            // nothing to plan.
            if (motion_data.Count <= 1) return;

            Point6F acceleration = MachineSettings.ms_acc.ToFloat.SafeVal;
            // Configured speeds are divided by 60 to get per-second values.
            Point6F safe_max_speeds = MachineSettings.ms_speed.ToFloat.SafeVal / 60;

            // First pass forward from the beginning
            Point6F last_direction = new();
            for (int i = 1; i < motion_data.Count; i++)
            {
                Motion last_motion = motion_data[i - 1];
                Motion current_motion = motion_data[i];
                // For the final entry the next motion is itself, which gives a zero next direction
                // and therefore angle 0.
                Motion next_motion = (i < motion_data.Count - 1) ? motion_data[i + 1] : current_motion;

                Point6F current_direction = current_motion.Coords - last_motion.Coords;
                Point6F next_direction = next_motion.Coords - current_motion.Coords;
                current_motion.length = current_direction.Length;

                // A segment shorter than 0.001 reuses the previous direction, so its angle and
                // speed cap are not computed from a near-zero vector.
                if (current_motion.length < 0.001f)
                    current_direction = last_direction;
                last_direction = current_direction;

                if (next_direction.IsZero || current_direction.IsZero)
                    current_motion.angle = 0;
                else
                    current_motion.angle = Point6F.CalculateAngle(current_direction, next_direction);

                float max_segment_speed = CalculateMaxSpeed(current_direction, safe_max_speeds);
                current_motion.max_speed = max_segment_speed;

                bool stop_on_service = RequiresStop(current_motion.service);

                // The angle is used as a 0..1 fraction. Anything at or above 1, or above
                // `stop_angle`, stops the motion, matching the 1 - angle factor in the later
                // passes.
                bool motionRequiresStop = current_motion.angle > stop_angle
                                       || current_motion.angle >= 1f
                                       || stop_on_service;

                current_motion.end_point_speed = motionRequiresStop ? 0f : max_segment_speed;
                // The previous end is this segment's entry, so it is capped by this segment's
                // limit. For example, a previous end of 50 with a current max of 30 becomes 30.
                last_motion.end_point_speed = Math.Min(last_motion.end_point_speed, max_segment_speed);

                motion_data[i - 1] = last_motion;
                motion_data[i] = current_motion;
            }

            // Explicitly set last point speed to 0
            motion_data[^1] = motion_data[^1] with { end_point_speed = 0f };

            // Second pass forward from the beginning
            Point6F last_d1 = new();
            for (int i = 1; i < motion_data.Count; i++)
            {
                Motion last = motion_data[i - 1];
                Motion current = motion_data[i];

                Point6F current_direction = current.Coords - last.Coords;

                if (current.length < 0.001f)
                    current_direction = last_d1;
                last_d1 = current_direction;

                // Slows the corner in proportion to its angle. An angle of 0.25 leaves 75% of the
                // end speed, and an angle of 1 or more leaves 0.
                float angle_factor = MathF.Max(0f, 1f - last.angle);
                last.end_point_speed *= angle_factor;

                if (!current_direction.IsZero)
                    current.max_acceleration = current_direction.CalculateMaxAcceleration(acceleration);
                else
                    current.max_acceleration = acceleration.Length / MathF.Sqrt(6);

                // The fastest speed reachable over the segment from its entry is v = √(v0² +
                // 2·a·L). For example, v0 = 0, L = 2, a = 100 gives √400 = 20, so a planned end
                // speed of 30 is cut to 20.
                float max_speed_ahead = MathF.Sqrt(last.end_point_speed * last.end_point_speed + current.length * 2f * current.max_acceleration);
                if (max_speed_ahead < current.end_point_speed)
                    current.end_point_speed = max_speed_ahead;

                motion_data[i] = current;
                motion_data[i - 1] = last;
            }

            // Sets the final end speed to 0 again after the forward pass.
            motion_data[^1] = motion_data[^1] with { end_point_speed = 0f };

            // Third pass backward
            for (int i = motion_data.Count - 1; i > 0; i--)
            {
                Motion last = motion_data[i - 1];
                Motion current = motion_data[i];

                float angle_factor = MathF.Max(0f, 1f - current.angle);
                current.end_point_speed *= angle_factor;

                // The fastest entry from which the segment can still brake to its end speed is
                // √(ve² + 2·a·L). For example, ve = 0, L = 0.5, a = 100 gives 10, which caps the
                // previous end speed.
                float max_expected_entry_speed = MathF.Sqrt(current.end_point_speed * current.end_point_speed + current.length * 2f * current.max_acceleration);
                if (max_expected_entry_speed < last.end_point_speed)
                    last.end_point_speed = max_expected_entry_speed;

                motion_data[i - 1] = last;
            }

            // Final fix for tiny segments
            for (int i = 0; i < motion_data.Count; i++)
            {
                // Very short segments get the default speed cap and acceleration, replacing values
                // derived from a reused direction.
                if (motion_data[i].length < 0.0001f)
                {
                    var m = motion_data[i];
                    m.max_speed = CalculateMaxSpeed(new Point6F(), safe_max_speeds);
                    m.max_acceleration = acceleration.Length / MathF.Sqrt(6);
                    motion_data[i] = m;
                }
            }
        }


        /// <summary>
        /// The stop runs first, so the controller halts and line positions reset before the text
        /// and arrays are cleared. Background loading is stopped before ClearArrays, so the loader
        /// is no longer running while the arrays are emptied.
        /// </summary>
        private void File_Close()
        {
            start_state = null;
            run_time.Reset();
            PC_Stop_BtnClick(this.Owner, new RoutedEventArgs());
            GCode_TextBlock.Inlines.Clear();
            StopLoading();             // Остановка фоновой загрузки
            current_line = 0;
            _previous_current_line = -10;
            selected_line = -1;
            _previous_selected_line = -10;
            selected_line_start = 0;
            selected_line_end = 0;
            file_name = string.Empty;
            lines_pos_list.Clear();
            // Leaves one entry, 0, so `lines_pos_list` is never empty after a close.
            lines_pos_list.Add(0);
            file_lines_count = 0;
            focus_rect.Focus();
            ClearArrays();
            Update3D();
        }

        private static void ClearArrays()
        {
            // Подготовка массивов перед рендерингом
            offset_changes.Clear();
            line_indexes.Clear();
            path3d_colors.Clear();
            path3d.Clear();

            // The reference points are re-seeded right after `path3d` is emptied, so the 3D view
            // still has an extent with no file loaded.
            Set25mmRedPoints();

            motion_data.Clear();
            controller_buffer.Clear();
            controller_buffer_first_line = 0;
            display_buffer.Clear();
            display_buffer_first_line = 0;
        }

        /// <summary>
        /// Adds the origin and 25-unit points on X, Y and Z, starts the bounding box at (0, 25),
        /// then adds the current position `abs` as a point and passes it to
        /// bounding_box.AddRedPoint.
        /// </summary>
        private static void Set25mmRedPoints()
        {
            red_points.Clear();
            red_points.Add(new Point6F(0, 0, 0, 0, 0, 0));       // 0,0,0 Абсолютный
            red_points.Add(new Point6F(25, 0, 0, 0, 0, 0));      // X25   Абсолютный
            red_points.Add(new Point6F(0, 25, 0, 0, 0, 0));      // Y25   Абсолютный
            red_points.Add(new Point6F(0, 0, 25, 0, 0, 0));      // Z25   Абсолютный
            bounding_box = new Borders6f(0, 25);
            red_points.Add(abs);                                 // Абсолютный
            bounding_box.AddRedPoint(abs);
        }

        // Функция остановки фоновой загрузки
        private static void StopLoading()
        {
            // Keeps requesting a stop and letting queued dispatcher work run until `file_loading`
            // clears. The caller blocks until then, with no timeout.
            while (file_loading)
            {
                if (file_loading)
                    need_stop_loading_3d = true;
                DoEventsBackground();
            }
        }

        /// <summary>
        /// When not reloading, it refuses while the machine is moving, running unpaused or waiting
        /// for data. File_Close runs before the path is checked, so a null or missing path still
        /// closes the current file. A reload keeps `file_name` and skips these checks. Parsing runs
        /// on the thread pool, and the await returns to the UI thread for the updates that follow.
        /// </summary>
        private async Task File_OpenAsync(string? file, bool reload = false)      // Текст в многострочное поле
        {
            if (!reload)
            {
                if (!st_zero_speed || (st_running && !st_paused) || (st_waiting_data)) return;
                File_Close();
                if (file == null) return;
                if (!File.Exists(file)) return;
                file_name = file;
            }

            MachineSettings.last_folder = Path.GetDirectoryName(file_name) ?? string.Empty;
            UpdateLeftPanel();
            _file_opened_time.Restart();
            await Task.Run(() =>
            {
                ParseFile(machine, false, true);
            });
            UI.UpdateLeftPanel();
            if (reload)
                GCode_TextBlock.Inlines.Clear();
            UI.UpdateGCodeTB();
            UI.UpdatePCBlock();
            Update3D();
        }

        /// <summary>
        /// Returns the byte offset of the next character the reader will hand out.
        /// BaseStream.Position is ahead of it by the buffered bytes. Those are the unread decoded
        /// characters plus any trailing bytes of a character not yet decoded. Example: a 4096-byte
        /// ASCII block with 100 characters returned gives 4096 - 3996 = 100. The method depends on
        /// StreamReader's private field names and throws InvalidOperationException if any of them
        /// cannot be read.
        /// </summary>
        public static long GetActualPosition(StreamReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // Получение приватного буфера и состояния через рефлексию
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.DeclaredOnly;

            var charBufferObj = reader.GetType().InvokeMember("_charBuffer", flags, null, reader, null);
            if (charBufferObj is not char[] charBuffer)
                throw new InvalidOperationException("Не удалось получить _charBuffer из StreamReader.");

            var charPosObj = reader.GetType().InvokeMember("_charPos", flags, null, reader, null);
            if (charPosObj is not int charPos)
                throw new InvalidOperationException("Не удалось получить _charPos из StreamReader.");

            var charLenObj = reader.GetType().InvokeMember("_charLen", flags, null, reader, null);
            if (charLenObj is not int charLen)
                throw new InvalidOperationException("Не удалось получить _charLen из StreamReader.");

            var byteBufferObj = reader.GetType().InvokeMember("_byteBuffer", flags, null, reader, null);
            if (byteBufferObj is not byte[] byteBuffer)
                throw new InvalidOperationException("Не удалось получить _byteBuffer из StreamReader.");

            var byteLenObj = reader.GetType().InvokeMember("_byteLen", flags, null, reader, null);
            if (byteLenObj is not int byteLen)
                throw new InvalidOperationException("Не удалось получить _byteLen из StreamReader.");

            // Вычисляем количество байтов, которые были прочитаны в текущем буфере
            var encoding = reader.CurrentEncoding;
            // Counts the bytes of characters already decoded but not yet returned.
            int numProcessedBytes = encoding.GetByteCount(charBuffer, charPos, charLen - charPos);

            // Проверка на разделенные символы
            int numEndingBytes = 0;
            if (byteLen > 0 && !encoding.IsSingleByte)
            {
                int pos = byteLen - 1; // Указатель на байты
                if (encoding.CodePage == Encoding.UTF8.CodePage)
                {
                    byte tmp = 0;
                    // In UTF-8, continuation bytes match 10xxxxxx (>>6 == 2) and lead bytes match
                    // 11xxxxxx (>>6 == 3). Each byte counted sets a further bit in `tmp`, so for a
                    // lead plus one continuation `tmp` is 0b110.
                    while (pos - numEndingBytes >= 0 && (byteBuffer[pos - numEndingBytes] >> 6) == 2)
                        tmp |= (byte)(1 << ++numEndingBytes);
                    if (pos - numEndingBytes >= 0 && (byteBuffer[pos - numEndingBytes] >> 6) == 3)
                        tmp |= (byte)(1 << ++numEndingBytes);
                    // If the lead byte's prefix equals `tmp`, the character is complete and
                    // nothing is subtracted. Trailing C3 A9: C3>>5 = 6 = tmp, giving 0. Trailing
                    // E2 82: E2>>5 = 7 ≠ 6, so two bytes are subtracted.
                    if (numEndingBytes > 1 && (byteBuffer[(pos - numEndingBytes) + 1] >> (7 - numEndingBytes)) == tmp)
                        numEndingBytes = 0;
                }
                else if (encoding.CodePage == Encoding.Unicode.CodePage)
                {
                    if (byteBuffer[pos] >= 0xd8)     // 0xd800-0xdfff are surrogate characters
                        numEndingBytes = 2;
                }
                else if (encoding.CodePage == Encoding.BigEndianUnicode.CodePage)
                {
                    if (byteBuffer[pos - 1] >= 0xd8)  // 0xd800-0xdfff are surrogate characters
                        numEndingBytes = 2;
                }
            }

            // Возвращаем позицию с учетом нераспознанных байтов
            return reader.BaseStream.Position - numProcessedBytes - numEndingBytes;
        }



        // Происходит до прорисовки фрейма
        public static void DoEventsBackground()
        {
            // The synchronous Invoke of an empty action at Background priority returns only after
            // work queued at higher priority has run. Without an Application it does nothing.
            var dispatcher = Application.Current?.Dispatcher;
            dispatcher?.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        #endregion


        #region ==== Обработка нажатий кнопок запуска MDI ====

        /// <summary>
        /// Enter in the MDI box runs the typed lines; the text stays for another run.
        /// </summary>
        private async void MDI_TB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await ExecuteMDICommands();
        }

        private async Task ExecuteMDICommands()
        {

            // Typed commands are ignored while a file is still loading.
            if (file_loading)
                return;

            run_time.Reset();

            // Empty rows are dropped. Each row waits up to 5 s for the machine to be idle or
            // paused with the last command complete, and a row that times out is skipped, not run.
            string[] rows = MDI_TB.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string row in rows)
            {
                if (await WaitForFlag(() => (!st_running || st_paused) && st_command_complete, 5000))
                {
                    // Commas become dots so that decimal commas parse.
                    string command = row.Replace(',', '.');
                    // The row is parsed into a copy of the state, and the copy then replaces
                    // `machine`.
                    MachineState temp_state = machine.Copy(true);
                    await ParseAndExecuteLine(command, temp_state);
                    machine = temp_state;
                    machine.real_machine = true;
                    UI.UpdateCoords();
                    Update3D();
                }
            }
        }

        /// <summary>
        /// The parser is re-seeded from the current position: the offset is `abs` minus tool
        /// compensation, and that point is added first as the segment start. After parsing, the
        /// motion is planned, and a Stop service entry is appended after planning, so its speeds
        /// are not planned. The run is sent from index 0, and the method waits up to 5 s for
        /// completion.
        /// </summary>
        private static async Task ParseAndExecuteLine(string line, MachineState ms)
        {
            machine.saved_abs = abs;
            ms.offset = abs - ms.ActiveToolCompensation;
            ms.prev_offset = ms.offset;
            ms.previous_uncompensated_point = abs;
            ms.previous_sign = new();
            ms.axis_changes = 0;
            ms.new_coord = new Point6F();
            ms.prev_coord = ms.new_coord;
            ms.offset_changed = false;
            ms.use_act_offs = true;                 // Для команд G0 с работающим компенсатором
            motion_data.Clear();
            ms.has_motion_commands = true;
            AddPointForController(ms.offset, ms);
            ms.line_num = 0;
            ProcessGCodeCommands(ParseGCodeLine(line), ms);
            AddMotion(ms, true);
            ms.prev_coord = ms.new_coord;
            ms.prev_offset = ms.offset;
            ms.line_num++;
            MotionPlanning();
            Motion last = new() { service = (int)GCode.CMD.Code.Stop };
            motion_data.Add(last);
            active_controller.SendRun(0);
            await MainWindow.WaitForFlag(() => (!MainWindow.st_running || MainWindow.st_paused) && MainWindow.st_command_complete, 5000);
        }

        #endregion

        #region ==== Буфер строк программы G-code ====

        public static string? GetLineForController(int line)
        {
            // Возвращает строку из исходного кода или из буфера
            return GetLine(line, true);
        }

        public static string? GetLineForDisplay(int line)
        {
            // Возвращает строку из исходного кода или из буфера
            return GetLine(line, false);
        }

        /// <summary>
        /// Both buffers are searched before loading, whichever buffer was asked for. Only on a miss
        /// are lines loaded into the requested buffer. The result is null when no file is open or
        /// the line is still missing after the load.
        /// </summary>
        public static string? GetLine(int line, bool for_controller)
        {
            // Проверка наличия строки в буфере
            bool IsLineInBuffer(int a, bool b)
            {
                if (b)
                {
                    // Buffered lines cover the half-open range first .. first + Count.
                    return a >= controller_buffer_first_line && a < (controller_buffer_first_line + controller_buffer.Count);
                }
                else
                {
                    return a >= display_buffer_first_line && a < (display_buffer_first_line + display_buffer.Count);
                }
            }

            if (!FileOpened) return null;
            if (IsLineInBuffer(line, true))
            {
                return controller_buffer[line - controller_buffer_first_line];
            }
            if (IsLineInBuffer(line, false))
            {
                return display_buffer[line - display_buffer_first_line];
            }
            // Загружает строки в буфер
            LoadLinesToBuffer(line, for_controller, 1);
            if (IsLineInBuffer(line, for_controller))
            {
                return (for_controller) ? controller_buffer[line - controller_buffer_first_line] : display_buffer[line - display_buffer_first_line];
            }
            return null;

        }

        private static bool FileOpened { get => !string.IsNullOrEmpty(file_name); }

        /// <summary>
        /// Fills the controller or display buffer with count blocks of BLOCK_SIZE lines, starting
        /// at the block that holds line, read from the byte position ParseFile recorded for that
        /// block. A line outside the indexed part of the file, or past its end once a finished load
        /// has counted the lines, leaves the buffers as they are.
        /// </summary>
        private static void LoadLinesToBuffer(int line, bool for_controller, int count)
        {
            int block = line / BLOCK_SIZE;
            if (line < 0 || (file_lines_count > 0 && line >= file_lines_count) || block >= lines_pos_list.Count)
                return;

            List<string> lines = new(count * BLOCK_SIZE);
            using (FileStream fs = new(file_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = lines_pos_list[block];
                using StreamReader reader = new(fs);
                while (lines.Count < count * BLOCK_SIZE && reader.ReadLine() is { } text)
                    lines.Add(text);
            }

            List<string> buffer = for_controller ? controller_buffer : display_buffer;
            buffer.Clear();
            buffer.AddRange(lines);
            if (for_controller)
                controller_buffer_first_line = block * BLOCK_SIZE;
            else
                display_buffer_first_line = block * BLOCK_SIZE;
        }

        #endregion


        private static async Task SensorsSearchAsync(Point6F new_point)
        {
            // Uses the same idle guard as file opening. After sending the search it polls every 10
            // ms with no timeout and stops when the controller clears `st_sensors_search` or a
            // stop sets the break flag.
            if (!st_zero_speed || (st_running && !st_paused) || (st_waiting_data)) return;
            if (sensors_search_breake) return;
            active_controller.SendSensorsSearch(new_point);
            while (st_sensors_search && !sensors_search_breake)
            {
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// The requested tool is stored even when there is no window, but the prompt and the pause
        /// move happen only when the window exists.
        /// </summary>
        public static async Task ShowToolChangeBtnAsync(int toolNumber)
        {
            reqested_tool = toolNumber;
            string tool_name = Tools.GetTool(toolNumber).name;
            if (mw_singleton != null)
            {
                mw_singleton.ToolChangeConf_TB.Text = $"Install T{toolNumber} tool ({tool_name})" + '\n' + "Press Start to confirm";
                mw_singleton.ToolChangeConfirm_Btn.Visibility = Visibility.Visible;
                await ToolChangePause();
            }
        }

        /// <summary>
        /// Stops spindle and coolant in the state and raises Z to at least 0 without lowering it.
        /// For example, Z -30 moves to 0, while Z 5 stays at 5.
        /// </summary>
        private static async Task ToolChangePause()
        {
            machine.SpindleMode = SpindleMode.Stopped;
            machine.CoolantMode = CoolantMode.Off;
            Point6F next_point = abs;
            next_point.Z = Math.Max(abs.Z, 0);
            await MooveToPointAsync(next_point);
        }

        /// <summary>
        /// Unless the target is within the 0.1 tolerance of NotClose, it lifts first, then moves
        /// X/Y, then A/B/C. It then waits for the spindle and lowers Z last, so horizontal and
        /// rotary moves happen at clearance height. The lift is never below the current Z. The
        /// spindle wait is 5 s plus the start time, so a start time of 3 gives 8000 ms.
        /// </summary>
        private static async Task SafeZMotionToPointAsync(Point6F to_point)
        {
            if (abs.NotClose(to_point, 0.100f))
            {
                Point6F next_point = abs;
                next_point.Z = Math.Max(abs.Z, SafeZ(to_point.Z));
                await MooveToPointAsync(next_point);
                next_point.X = to_point.X;
                next_point.Y = to_point.Y;
                await MooveToPointAsync(next_point);
                next_point.A = to_point.A;
                next_point.B = to_point.B;
                next_point.C = to_point.C;
                await MooveToPointAsync(next_point);
                await WaitForFlag(() => st_spindle_ok, 5000 + ((float)MachineSettings.spindle_start_time * 1000));
                next_point.Z = to_point.Z;
                await MooveToPointAsync(next_point);
            }
            else
            {
                // When already close, it only waits for the spindle and re-sends the current
                // position.
                await WaitForFlag(() => st_spindle_ok, 5000 + ((float)MachineSettings.spindle_start_time * 1000));
                await MooveToPointAsync(abs);
            }
        }

        /// <summary>
        /// Sends the move, then polls `st_move_to_point` every 10 ms with no timeout until the
        /// controller clears it.
        /// </summary>
        private static async Task MooveToPointAsync(Point6F new_point)
        {
            active_controller.SendMoveToPoint(new_point);
            while (st_move_to_point)
            {
                await Task.Delay(10);
            }
        }

        #region ==== Кнопки управления шаговыми двигателями ====

        private void AbsCoordsBtnClick(object sender, RoutedEventArgs e)
        {
            abs_coords = !abs_coords;
            UI.UpdateGrayButtons();
            focus_rect.Focus();
            UI.UpdateCoords();
            Update3D();
        }

        private async void AutoSetZ_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            // Requires a connection, power on, an idle machine and at least one probe input
            // configured (0 means none).
            if (conn_status != ConnectionStatus.Connected || st_power_off) return;
            if (!st_zero_speed || (st_running && !st_paused) || (st_waiting_data)) return;
            if (MachineSettings.z_sensor_1_input == 0 && MachineSettings.z_sensor_2_input == 0 && MachineSettings.centerfinder_input == 0) return;

            this.AutoSetZ_Btn.BorderThickness = new Thickness(1);
            // A NaN probe position marks "no hit yet". The wait below succeeds once a real Z has
            // been written into `probe_pos`.
            probe_pos = new Point6F(float.NaN);
            // Probes down along Z at the search speed divided by 60, limited to
            // `z_sensor_search_dist`.
            await ProbeSearchAsync(new Point6F(0, 0, -(float)MachineSettings.z_sensor_search_speed / 60, 0, 0, 0), (float)MachineSettings.z_sensor_search_dist);
            this.AutoSetZ_Btn.BorderThickness = new Thickness(0);
            if (await WaitForFlag(() => !float.IsNaN(probe_pos.Z), 1000))
            {
                // Sets the work Z offset so the top of the sensor plate is subtracted. Probe Z
                // -40, thickness 10 and compensation 0 give an offset of -50.
                machine.SetActOffsElm(2, probe_pos.Z - (float)MachineSettings.z_sensor_thickness - machine.ActiveToolCompensation.Z);
                Point6F point = abs;
                // Lift target is probe Z - thickness + lift_to. The machine moves there only if
                // that point is above the current Z.
                point.Z = probe_pos.Z - (float)MachineSettings.z_sensor_thickness + (float)MachineSettings.z_sensor_lift_to;
                if (point.Z > abs.Z)
                    MooveToPointAsync(point);
            }

        }

        /// <summary>
        /// Travel is measured over all six axes from the start point. Once it reaches `dist`, a
        /// stop is sent again on every poll until the controller clears `st_probe_search`.
        /// </summary>
        private static async Task ProbeSearchAsync(Point6F speed, float dist)
        {
            Point6F start = abs;
            active_controller.SendProbeSearch(speed);
            while (st_probe_search)
            {
                if ((abs - start).Length >= dist)
                {
                    active_controller.SendStop();
                    await Task.Delay(10);
                }
                await Task.Delay(10);
            }
        }

        private void TProbe_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            if (conn_status != ConnectionStatus.Connected || st_power_off) return;
            if (!st_zero_speed || (st_running && !st_paused) || (st_waiting_data)) return;
            // Each probing step repeats the connection and idle checks used by AutoSetZ_BtnClick.
            ToolProbeHandler();
        }

        private async Task ToolProbeHandler()
        {
            // Requires a probe input and completed homing. It raises to the higher of the current
            // Z and the sensor clearance height, and crosses to the sensor X/Y at that height.
            if (MachineSettings.z_sensor_1_input == 0 && MachineSettings.z_sensor_2_input == 0 && MachineSettings.centerfinder_input == 0) return;
            if (!st_home_search_completed) return;
            TProbe_Btn.BorderThickness = new Thickness(1);
            probe_pos = new Point6F(float.NaN);
            Point6F point = abs;
            float safeZ = Math.Max(point.Z, (float)MachineSettings.tool_sensor_z_height);
            point.Z = safeZ;
            await MooveToPointAsync(point);
            point = MachineSettings.tool_sensor_position;
            point.Z = safeZ;
            await MooveToPointAsync(point);
            // The distance limit lets the probe go 10 below the sensor Z. For example, current Z
            // 50 with sensor Z 0 gives 60 of travel, ending at -10.
            await ProbeSearchAsync(new Point6F(0, 0, -(float)MachineSettings.tool_sensor_search_speed / 60, 0, 0, 0), abs.Z - (MachineSettings.tool_sensor_position.Z - 10));
            if (await WaitForFlag(() => !float.IsNaN(probe_pos.Z), 1000))
            {
                point = probe_pos;
                // Backs off 2 above the hit, then probes again at one tenth of the first speed
                // (/600 instead of /60).
                point.Z += 2;
                await MooveToPointAsync(point);
                probe_pos = new Point6F(float.NaN);
                await ProbeSearchAsync(new Point6F(0, 0, -(float)MachineSettings.tool_sensor_search_speed / 600, 0, 0, 0), abs.Z - (MachineSettings.tool_sensor_position.Z - 10));
                if (await WaitForFlag(() => !float.IsNaN(probe_pos.Z), 1000))
                {
                    Tool cur_tool = Tools.GetTool(machine.ActiveToolNumber);
                    // Tool length is the second hit minus the sensor Z. For example, 12.5 - 0 =
                    // 12.5 is stored as `h_length`, with `h_plus` cleared, and is applied at once
                    // as Z compensation.
                    float delta = probe_pos.Z - MachineSettings.tool_sensor_position.Z;
                    cur_tool.h_length = delta;
                    cur_tool.h_plus = 0;
                    Tools.SetTool(machine.ActiveToolNumber, cur_tool);
                    Tools.SaveToFile();
                    machine.ActiveToolCompensation = new Point6F(0, 0, delta, 0, 0, 0);
                    point = MachineSettings.tool_sensor_position;
                    point.Z = safeZ;
                    await MooveToPointAsync(point);
                    UI.ToolsPageUpdateAll();
                    UI.UpdateToolBlock();
                    UI.UpdateActGCodes();
                }
            }
            TProbe_Btn.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// Press handler. A button whose name is not listed is ignored. The names must match the
        /// XAML button names exactly, and each one sets its axis direction on.
        /// </summary>
        private void AxisBtnDown(object sender, MouseButtonEventArgs e)
        {
            if (sender != null)
                switch ((sender as Button)?.Name)
                {
                    case "A_Minus_Btn":
                        axis_control.SetAMinus(true);
                        break;
                    case "A_Plus_Btn":
                        axis_control.SetAPlus(true);
                        break;
                    case "B_Minus_Btn":
                        axis_control.SetBMinus(true);
                        break;
                    case "B_Plus_Btn":
                        axis_control.SetBPlus(true);
                        break;
                    case "C_Minus_Btn":
                        axis_control.SetCMinus(true);
                        break;
                    case "C_Plus_Btn":
                        axis_control.SetCPlus(true);
                        break;
                    case "X_Minus_Btn":
                        axis_control.SetXMinus(true);
                        break;
                    case "X_Plus_Btn":
                        axis_control.SetXPlus(true);
                        break;
                    case "Y_Minus_Btn":
                        axis_control.SetYMinus(true);
                        break;
                    case "Y_Plus_Btn":
                        axis_control.SetYPlus(true);
                        break;
                    case "Z_Minus_Btn":
                        axis_control.SetZMinus(true);
                        break;
                    case "Z_Plus_Btn":
                        axis_control.SetZPlus(true);
                        break;
                }
        }
            /// <summary>
            /// Release handler that mirrors AxisBtnDown and sets the same direction off, so both
            /// handlers must be attached to the same buttons.
            /// </summary>
            private void AxisBtnUp(object sender, MouseButtonEventArgs e)
            {
                if (sender != null)
                    switch ((sender as Button)?.Name)
                    {
                        case "A_Minus_Btn":
                            axis_control.SetAMinus(false);
                            break;
                        case "A_Plus_Btn":
                            axis_control.SetAPlus(false);
                            break;
                        case "B_Minus_Btn":
                            axis_control.SetBMinus(false);
                            break;
                        case "B_Plus_Btn":
                            axis_control.SetBPlus(false);
                            break;
                        case "C_Minus_Btn":
                            axis_control.SetCMinus(false);
                            break;
                        case "C_Plus_Btn":
                            axis_control.SetCPlus(false);
                            break;
                        case "X_Minus_Btn":
                            axis_control.SetXMinus(false);
                            break;
                        case "X_Plus_Btn":
                            axis_control.SetXPlus(false);
                            break;
                        case "Y_Minus_Btn":
                            axis_control.SetYMinus(false);
                            break;
                        case "Y_Plus_Btn":
                            axis_control.SetYPlus(false);
                            break;
                        case "Z_Minus_Btn":
                            axis_control.SetZMinus(false);
                            break;
                        case "Z_Plus_Btn":
                            axis_control.SetZPlus(false);
                            break;
                    }
            }

            #endregion


        }
    }
