/*
 * Handles the main window's events. The tab buttons switch between the 3D preview and a frame that
 * hosts the offsets and tools pages. Coordinate text boxes either command an absolute move or
 * rewrite the active offset, and the feed rate controls round and clamp the override before
 * handing it to Update_FROFields. An opened file's folder is watched, and changes are debounced
 * through a 200 ms timer and a lock-guarded flag before the file is reloaded on the UI thread.
 * Window geometry and machine state are restored in MainWindow_Initialized and written back in
 * MainWindow_Closing, which also detaches the rendering handler that MainWindow_Loaded attaches.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static PathMaster.SettingsWindow;

namespace PathMaster
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Moves keyboard focus to focus_rect, clears red_points and raises need_fts before
        /// Update3D runs, so the flag is already set when the preview refreshes.
        /// </summary>
        private void Btn_FTS_Click(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            red_points.Clear();
            need_fts = true;
            Update3D();
        }

        /// <summary>
        /// Same as Btn_FTS_Click but also raises need_sfv. The three view buttons differ only in
        /// which need_ flag they add, and each one also requests need_fts.
        /// </summary>
        private void Btn_SFV_Click(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            need_sfv = true;
            red_points.Clear();
            need_fts = true;
            Update3D();
        }

        private void Btn_SPV_Click(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            need_spv = true;
            red_points.Clear();
            need_fts = true;
            Update3D();
        }

        private void Btn_STV_Click(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();
            need_stv = true;
            red_points.Clear();
            need_fts = true;
            Update3D();
        }

        /// <summary>
        /// Shows the 3D view and marks the trajectory tab as active: its text turns white and the
        /// other two tab buttons turn silver. The offsets and tools buttons also call this to
        /// toggle their page off.
        /// </summary>
        private void Btn_Trajectory_Click(object sender, RoutedEventArgs e)
        {
            MainFrame_Hide();
            Trajectory_Btn.Foreground = new SolidColorBrush(Colors.White);
            Offsets_Btn.Foreground = new SolidColorBrush(Colors.Silver);
            Tools_Btn.Foreground = new SolidColorBrush(Colors.Silver);
        }

        /// <summary>
        /// Makes GLW and the four view buttons visible and collapses MainFrame, the reverse of
        /// MainFrame_Show.
        /// </summary>
        public void MainFrame_Hide()
        {
            FTS.Visibility = Visibility.Visible;
            SPV.Visibility = Visibility.Visible;
            STV.Visibility = Visibility.Visible;
            SFV.Visibility = Visibility.Visible;
            GLW.Visibility = Visibility.Visible;
            MainFrame.Visibility = Visibility.Collapsed;

            focus_rect.Focus();
        }

        private void Btn_Offsets_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle. If the offsets page is already showing, a second click returns to
            // the trajectory view. Otherwise the frame is shown and the page is navigated to and
            // refreshed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((MainFrame.Visibility == Visibility.Visible) && (MainFrame.Content is OffsetsPage))
                {
                    Btn_Trajectory_Click(sender, e);
                    return;
                }

                MainFrame_Show();
                // The ??= creates the OffsetsPage only once and reuses it on later clicks, so the
                // page instance survives switching away and back.
                offsets_page ??= new OffsetsPage();
                MainFrame.Navigate(offsets_page);
                UI.OffsetsPageUpdateAll();
                Trajectory_Btn.Foreground = new SolidColorBrush(Colors.Silver);
                Offsets_Btn.Foreground = new SolidColorBrush(Colors.White);
                Tools_Btn.Foreground = new SolidColorBrush(Colors.Silver);
            }));
        }

        private void Btn_Tools_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle as the offsets button, but with no extra refresh call after navigation.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((MainFrame.Visibility == Visibility.Visible) && (MainFrame.Content is ToolsPage))
                {
                    Btn_Trajectory_Click(sender, e);
                    return;
                }

                MainFrame_Show();
                tools_page ??= new ToolsPage();
                MainFrame.Navigate(tools_page);
                Trajectory_Btn.Foreground = new SolidColorBrush(Colors.Silver);
                Offsets_Btn.Foreground = new SolidColorBrush(Colors.Silver);
                Tools_Btn.Foreground = new SolidColorBrush(Colors.White);
            }));
        }

        private void ButtonF10Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF11Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF12Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF1Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF2_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF3_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonF4_Click(object sender, RoutedEventArgs e)
        {
            CleanGCodeLine("%");
        }

        private void ButtonF9Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Hides the fast-open list and removes its buttons, so the list starts empty the next time
        /// it is filled.
        /// </summary>
        private void CloseFastOpenPanel()
        {
            FastOpen_ScrollViewer.Visibility = Visibility.Collapsed;
            FastOpen_StackPanel.Children.Clear();
        }

        private void CoordTextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the event while updating_coords is set, so coordinate writes made with that
            // flag raised send no move and change no offset.
            if (updating_coords)
                return;

            if (sender is TextBox textBox)
            {
                // The caret is shifted by the change in length that cleaning causes. If the text
                // is 6 characters with the caret at 4 and cleaning leaves 5, the caret moves to 3.
                // Math.Max keeps it from going below 0.
                int cursorPosition = textBox.CaretIndex;
                string cleanText = Formatter.Clean_FPText(textBox.Text);
                cursorPosition += cleanText.Length - textBox.Text.Length;
                textBox.Text = cleanText;
                textBox.CaretIndex = Math.Max(0, cursorPosition);

                // Parses with the culture in ic. Text that does not parse is still cleaned, but it
                // sends nothing and changes no offset.
                if (float.TryParse(cleanText, System.Globalization.NumberStyles.Float, ic, out float cnum))
                {
                    // The axis comes from the first letter of the TextBox name, so the fields must
                    // be named starting with X, Y, Z, A, B or C. Any other name yields -1 and is
                    // ignored.
                    int index = GetCoordIndex(textBox.Name);

                    if (index != -1)
                    {
                        // In absolute mode, or while offset 53 is active, the typed value is a
                        // machine coordinate. That axis is replaced in a copy of abs, abs is
                        // updated, and the full six-axis point is sent to the controller.
                        if (abs_coords || machine.OffsetNum == Offsets.ZERO_OFFSET)
                        {
                            Point6F new_abs = abs;
                            new_abs[index] = cnum;
                            abs = new_abs;
                            active_controller.SendAbsCoords(new_abs);
                        }
                        else
                        {
                            // Otherwise the typed value is a work coordinate, and the offset is
                            // solved from abs = offset + tool compensation + typed value. With abs
                            // X 100, compensation 0 and typed 30, the X offset becomes 70. No
                            // coordinates are sent to the controller in this branch.
                            machine.SetActOffsElm(index, abs[index] - cnum - machine.ActiveToolCompensation[index]);
                        }
                    }
                }
            }

            // Both refresh calls run for every change that is not skipped, including text that did
            // not parse.
            UI.UpdateCoords();
            Update3D();
        }

        /// <summary>
        /// Maps the first character of a field name to an axis index 0 to 5, in the order X, Y, Z,
        /// A, B, C. The match is case-sensitive, so lower-case initials map to -1.
        /// </summary>
        private static int GetCoordIndex(string field_name)
        {
            return field_name[0] switch
            {
                'X' => 0,
                'Y' => 1,
                'Z' => 2,
                'A' => 3,
                'B' => 4,
                'C' => 5,
                _ => -1,
            };
        }

        /// <summary>
        /// drag_compl_timer is stopped before Splitters_Refinement runs, so the refinement happens
        /// once for each time the timer is started.
        /// </summary>
        private void DragComplTimerTick(object? sender, object? e)
        {
            drag_compl_timer.Stop();
            Splitters_Refinement();
            return;
        }

        /// <summary>
        /// FilterIndex is 1-based and picks the second filter entry when show_all_files is set. The
        /// dialog opens in last_folder if that folder still exists, and otherwise in the process's
        /// current directory.
        /// </summary>
        private void Open_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            Microsoft.Win32.OpenFileDialog open_file_dialog = new()
            {
                CheckFileExists = true,
                Multiselect = false,
                Filter = MachineSettings.GetFileFilter(),
                FilterIndex = MachineSettings.show_all_files ? 2 : 1,
                InitialDirectory = System.IO.Directory.Exists(MachineSettings.last_folder) ? MachineSettings.last_folder : System.IO.Directory.GetCurrentDirectory()
            };

            if (open_file_dialog.ShowDialog() == true)
            {
                // false marks a user-initiated open. The watcher-driven reload in
                // OnReloadTimerElapsed passes true instead.
                File_OpenAsync(open_file_dialog.FileName, false);
            }
            else
            {
                UI.UpdateLeftPanel();
            }
        }

        private void Edit_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            // Watching starts before the editor is launched, so saves made in the editor trigger
            // an automatic reload. The file name is quoted so that a path with spaces stays one
            // argument, and the editor's own folder is used as the working directory. If
            // Process.Start throws, notepad.exe is started with the file instead.
            if (System.IO.File.Exists(file_name))
            {
                InitializeFileWatcher(file_name);
                try
                {
                    string external_editor_path = MachineSettings.external_editor;
                    string? external_editor_path_dir = System.IO.Path.GetDirectoryName(external_editor_path);

                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = external_editor_path,
                        Arguments = "\"" + file_name + "\"",
                        UseShellExecute = false,
                        WorkingDirectory = external_editor_path_dir
                    });
                }
                catch
                {
                    System.Diagnostics.Process.Start("notepad.exe", file_name);
                }
            }
        }

        private void Close_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            File_Close();
            UI.UpdateLeftPanel();
            UI.UpdatePCBlock();
        }

        /// <summary>
        /// Watches the whole directory of file_path for write and size changes, and OnFileChanged
        /// then filters events by full path. Any previous watcher and timer are disposed first, so
        /// only one pair exists at a time. A path with no directory part returns before any watcher
        /// or timer is created. The 200 ms timer starts out stopped and is started only by
        /// OnFileChanged.
        /// </summary>
        private void InitializeFileWatcher(string file_path)
        {
            FileWatcherCleanUp();

            string? directory = System.IO.Path.GetDirectoryName(file_path);
            if (string.IsNullOrEmpty(directory))
                return;

            _watcher = new System.IO.FileSystemWatcher
            {
                Path = directory,
                Filter = "*.*",
                NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size
            };

            _watcher.Changed += OnFileChanged;
            _watcher.EnableRaisingEvents = true;

            _reload_timer = new System.Timers.Timer(200);
            _reload_timer.Elapsed += OnReloadTimerElapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Events for other files in the folder are dropped by a
        /// case-insensitive path compare. Under _reload_lock, the first matching event sets
        /// _is_reloading and restarts the timer, and later events are ignored until the reload
        /// clears the flag. As a result, a burst of writes from one save causes one reload about
        /// 200 ms after the first event.
        /// </summary>
        private void OnFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            if (e.FullPath.Equals(file_name, StringComparison.OrdinalIgnoreCase))
            {
                lock (_reload_lock)
                {
                    if (!_is_reloading && _reload_timer != null)
                    {
                        _is_reloading = true;
                        _reload_timer.Stop();
                        _reload_timer.Start();
                    }
                }
            }
        }

        private void OnReloadTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping the timer makes it fire only once per change burst, even though the timer
            // would otherwise repeat.
            _reload_timer?.Stop();

            // The reload runs synchronously on the UI thread. If the file no longer exists,
            // nothing is reopened, but the flag is still cleared.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (System.IO.File.Exists(file_name))
                    {
                        File_OpenAsync(file_name, true);
                    }
                }
                finally
                {
                    // Clearing _is_reloading in finally means a reopen that throws does not leave
                    // every later change ignored.
                    lock (_reload_lock)
                    {
                        _is_reloading = false;
                    }
                }
            });
        }

        /// <summary>
        /// Each part is checked for null, so calling this with no watcher or timer does nothing.
        /// Handlers are removed before Dispose and the fields are set to null, which
        /// OnFileChanged's null check on _reload_timer relies on.
        /// </summary>
        private void FileWatcherCleanUp()
        {
            if (_watcher != null)
            {
                _watcher.Changed -= OnFileChanged;
                _watcher.Dispose();
                _watcher = null;
            }

            if (_reload_timer != null)
            {
                _reload_timer.Elapsed -= OnReloadTimerElapsed;
                _reload_timer.Dispose();
                _reload_timer = null;
            }
        }

        /// <summary>
        /// Each fast-open button carries its file path in Tag. A missing or non-string Tag passes
        /// an empty path.
        /// </summary>
        private void FastOpen_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            Button clicked_button = (Button)sender;
            File_OpenAsync((clicked_button.Tag as string) ?? string.Empty, false);
        }

        /// <summary>
        /// Pressing on or scrolling the fast-open list returns keyboard focus to focus_rect.
        /// </summary>
        private void FastOpen_ScrollViewer_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            focus_rect.Focus();
        }

        private void FastOpen_ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            focus_rect.Focus();
        }

        /// <summary>
        /// The override is a factor where 1 means 100 %. All the controls below keep it between 0
        /// and 2 in steps of 0.1.
        /// </summary>
        private void FR_100Percent_BtnClick(object sender, RoutedEventArgs e)
        {
            Update_FROFields(1f);
            focus_rect.Focus();
        }

        private void FR_Bar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A middle click resets the override to 100 %. FR_Bar_MouseMove is still called
            // afterwards, but it acts only while the left button is down, so a plain middle click
            // keeps the reset value.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
            {
                Update_FROFields(1f);
            }

            FR_Bar_MouseMove(sender, e);
            focus_rect.Focus();
        }

        /// <summary>
        /// Maps the pointer height in FeedRateBarGrid to the range 0 to 2, with 2 at the top and 0
        /// at the bottom. For a 200 px bar clicked at Y = 50, 1 - 50/200 = 0.75, doubled to 1.5,
        /// which is 150 %. The height check avoids dividing by a zero height before layout has run.
        /// </summary>
        private void FR_Bar_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || FeedRateBarGrid.ActualHeight < 0.1)
            {
                return;
            }

            float value_fr = 1.0f - (float)(e.GetPosition(FeedRateBarGrid).Y / FeedRateBarGrid.ActualHeight);
            value_fr *= 2.0f;
            // Rounding to one decimal and then clamping snaps the value to tenths and handles
            // drags above or below the bar.
            float value_fr_r = Math.Min(2f, Math.Max(0f, MathF.Round(value_fr, 1)));

            Update_FROFields(value_fr_r);
        }

        /// <summary>
        /// A standard wheel notch has Delta 120, so each notch changes the override by 0.1. The sum
        /// is rounded to one decimal before clamping, which keeps repeated steps on tenths.
        /// </summary>
        private void FR_Bar_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            float value_fr = machine.FeedrateOverride;
            value_fr += e.Delta / 1200.0f;
            value_fr = Math.Min(2f, Math.Max(0f, MathF.Round(value_fr, 1)));
            Update_FROFields(value_fr);
            focus_rect.Focus();
        }

        /// <summary>
        /// The minus and plus buttons step by 0.1 with the same round-then-clamp as the wheel, so 0
        /// and 2 act as stops.
        /// </summary>
        private void FR_Minus_BtnClick(object sender, RoutedEventArgs e)
        {
            float value_fr = machine.FeedrateOverride;
            value_fr -= 0.1f;
            value_fr = Math.Min(2f, Math.Max(0f, MathF.Round(value_fr, 1)));
            Update_FROFields(value_fr);
            focus_rect.Focus();
        }

        private void FR_Plus_BtnClick(object sender, RoutedEventArgs e)
        {
            float value_fr = machine.FeedrateOverride;
            value_fr += 0.1f;
            value_fr = Math.Min(2f, Math.Max(0f, MathF.Round(value_fr, 1)));
            Update_FROFields(value_fr);
            focus_rect.Focus();
        }

        /// <summary>
        /// Redraws the G-code text whenever the scroll position changes, including changes made by
        /// the wheel handler below.
        /// </summary>
        private void GCode_ScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UI.UpdateGCodeTB();
        }

        private void GCode_TextBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                Point position = e.GetPosition(GCode_TextBlock);
                // ClickCount above 1 marks a double click. Single and double clicks both go to
                // HandleLineSelection.
                bool is_double_click = e.ClickCount > 1;
                HandleLineSelection(position, is_double_click);
            }
        }

        private void GCode_Grid_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            _touch_start_position = e.GetTouchPoint(GCode_TextBlock).Position;
        }

        /// <summary>
        /// A touch selects a line only as a tap, meaning the finger moved less than 10 units
        /// between down and up. The tap point is the midpoint of the two positions. Two taps within
        /// 300 ms count as a double tap, timed by _tap_timer, which restarts on every tap.
        /// </summary>
        private void GCode_Grid_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (!_touch_start_position.HasValue)
                return;

            Point touchEndPosition = e.GetTouchPoint(GCode_TextBlock).Position;
            double distance = Point.Subtract(touchEndPosition, _touch_start_position.Value).Length;

            if (distance < 10)
            {
                Point position = new((_touch_start_position.Value.X + touchEndPosition.X) / 2, (_touch_start_position.Value.Y + touchEndPosition.Y) / 2);
                bool is_double_click = _tap_timer.ElapsedMilliseconds <= 300;
                _tap_timer.Restart();
                HandleLineSelection(position, is_double_click);
            }

            // Clearing the start position means that a touch-up with no recorded touch-down is
            // ignored.
            _touch_start_position = null;
        }

        private void HandleLineSelection(Point position, bool is_double_click = false)
        {
            // Clicks within 500 ms after _file_opened_time started are ignored. Stopping the
            // stopwatch afterwards freezes its elapsed time at 500 ms or more, so this check
            // passes from then on.
            if (_file_opened_time.ElapsedMilliseconds < 500)
            {
                return;
            }
            _file_opened_time.Stop();

            focus_rect.Focus();
            // The clicked line is the row under the pointer plus gcode_first_line. With 16 px
            // rows, a first line of 40 and Y = 50, the result is 50/16 = 3, plus 40 = 43.
            int clickedLine = (int)(position.Y / text_line_height) + gcode_first_line;

            // A double click makes the clicked line current, or sets current_line to 0 if the line
            // was already current, and always selects it. A single click toggles selected_line
            // between the clicked line and -1.
            if (is_double_click)
            {
                if (clickedLine == current_line)
                    current_line = 0;
                else
                    current_line = clickedLine;

                selected_line = clickedLine;
            }
            else
            {
                if (clickedLine == selected_line)
                    selected_line = -1;
                else
                    selected_line = clickedLine;
            }

            // The refreshes are queued on the dispatcher, so they run after this input handler
            // returns. FindSelectedLineInArr receives the new selected_line, which may be -1.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UI.UpdateGCodeTB();
                UI.UpdatePCBlock();
                FindSelectedLineInArr(selected_line);
                Update3D();
            }));
        }

        private void GCode_TextBlock_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // A positive Delta scrolls toward earlier lines. One notch of 120 moves the scroll bar
            // by 3.
            GCode_ScrollBar.Value -= e.Delta / 40.0;
        }

        private void GoToSafeZ_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            // This guard is shared by the move buttons. Nothing happens unless conn_status is
            // Connected and power is on. st_zero_speed must also be set, any running program must
            // be paused, and st_waiting_data must be clear.
            if (conn_status != ConnectionStatus.Connected || st_power_off)
            {
                return;
            }

            if ((!st_zero_speed) || (st_running && (!st_paused)) || st_waiting_data)
            {
                return;
            }

            // The move is started without being awaited, so any exception stays in the returned
            // task.
            _ = GoToSafeZAsync();
        }

        /// <summary>
        /// When pause_segment_num is 0 or more, the pause point is converted to machine Z by adding
        /// the active offset and tool compensation, and the result is passed to SafeZ as the
        /// roll-back height. Otherwise NaN is passed. The target is capped at the soft Z maximum
        /// but never set below the current Z. For example, SafeZ 80 with a soft maximum of 50 and a
        /// current Z of 60 gives min(80, 50) = 50, then max(50, 60) = 60.
        /// </summary>
        private static async Task GoToSafeZAsync()
        {
            float roll_back_height;

            if (pause_segment_num >= 0)
            {
                roll_back_height = (pause_point + machine.ActOffs + machine.ActiveToolCompensation).Z;
            }
            else
            {
                roll_back_height = float.NaN;
            }

            Point6F new_pos = abs;
            new_pos.Z = SafeZ(roll_back_height);
            new_pos.Z = Math.Min(new_pos.Z, (float)MachineSettings.ms_soft_max.Z);
            new_pos.Z = Math.Max(new_pos.Z, abs.Z);

            // If SafeZ returns NaN, Math.Min and Math.Max both return NaN as well, so no move is
            // sent.
            if (!float.IsNaN(new_pos.Z))
            {
                await MooveToPointAsync(new_pos);
            }
        }

        private void GoToZ0_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            if (conn_status != ConnectionStatus.Connected || st_power_off)
            {
                return;
            }

            if ((!st_zero_speed) || (st_running && (!st_paused)) || st_waiting_data)
            {
                return;
            }

            Point6F new_pos = abs;

            // In absolute mode the target is machine Z 0. Otherwise work Z 0 is converted to
            // machine Z as active offset plus tool compensation, so an offset Z of -120 with
            // compensation 35 gives machine Z -85.
            if (abs_coords)
            {
                new_pos.Z = 0f;
            }
            else
            {
                new_pos.Z = (machine.ActOffs + machine.ActiveToolCompensation).Z;
            }

            _ = MooveToPointAsync(new_pos);
        }

        private void GoToG53Z0_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            if (conn_status != ConnectionStatus.Connected || st_power_off)
            {
                return;
            }

            if ((!st_zero_speed) || (st_running && (!st_paused)) || st_waiting_data)
            {
                return;
            }

            // Goes to machine Z 0 whatever abs_coords says, and only once st_home_search_completed
            // is set.
            if (st_home_search_completed == false)
            {
                return;
            }

            Point6F new_pos = abs;

            new_pos.Z = 0f;

            _ = MooveToPointAsync(new_pos);
        }

        private void GoToX0Y0_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            if (conn_status != ConnectionStatus.Connected || st_power_off)
            {
                return;
            }

            if ((!st_zero_speed) || (st_running && (!st_paused)) || st_waiting_data)
            {
                return;
            }

            Point6F new_pos = abs;

            // Work X0 Y0 is the active offset alone. Unlike GoToZ0, no tool compensation is added
            // to X and Y.
            if (abs_coords)
            {
                new_pos.X = 0f;
                new_pos.Y = 0f;
            }
            else
            {
                new_pos.X = machine.ActOffs.X;
                new_pos.Y = machine.ActOffs.Y;
            }

            _ = MooveToPointAsync(new_pos);
        }

        private async void Home_BtnClick(object sender, RoutedEventArgs e)
        {
            // Clicking while a sensor search runs sets sensors_search_breake and sends a stop, and
            // this branch runs even with power off. Otherwise the usual idle guard applies, the
            // break flag is cleared, and sensor positions and IO settings are sent before any
            // search starts.
            if (st_sensors_search)
            {
                sensors_search_breake = true;
                active_controller.SendStop();
                return;
            }

            if (st_power_off)
            {
                return;
            }

            if ((!st_zero_speed) || (st_running && (!st_paused)) || st_waiting_data)
            {
                return;
            }

            sensors_search_breake = false;

            focus_rect.Focus();

            active_controller.SendSensorsPos();
            active_controller.SendIOSettings();

            // axes_mask holds 1 for each axis that has a home input configured. For each masked
            // axis, its ms_axis_assignments entry is a 1-based target index, and values of 0 or
            // less are skipped. That target gets a 1 in axis_assignment, so axis 0 with assignment
            // 3 enables index 2.
            Point6F axes_mask = new((MachineSettings.home_x_input != 0 ? 1 : 0), (MachineSettings.home_y_input != 0 ? 1 : 0), (MachineSettings.home_z_input != 0 ? 1 : 0), (MachineSettings.home_a_input != 0 ? 1 : 0), (MachineSettings.home_b_input != 0 ? 1 : 0), (MachineSettings.home_c_input != 0 ? 1 : 0));
            Point6F axis_assignment = new(0, 0, 0, 0, 0, 0);

            for (int i = 0; i < 6; i++)
            {
                if (axes_mask[i] != 0)
                {
                    int assignment = (int)MachineSettings.ms_axis_assignments.GetElm(i);

                    if (assignment > 0)
                    {
                        axis_assignment = axis_assignment.SetElm(assignment - 1, 1f);
                    }
                }
            }

            // Both speeds are signed by ms_search_dir, divided by 60 and then multiplied by
            // axis_assignment. The first pass scales ms_speed by ms_first_search_percent, and the
            // second uses ms_second_search_speed.
            Point6F home_speed1 = (MachineSettings.ms_speed * MachineSettings.ms_first_search_percent * MachineSettings.ms_search_dir / 60.0).ToFloat;
            Point6F home_speed2 = (MachineSettings.ms_second_search_speed * MachineSettings.ms_search_dir / 60.0).ToFloat;
            home_speed1 *= axis_assignment;
            home_speed2 *= axis_assignment;

            // home_search_sequence picks the order of the first-speed passes. Sequence 1 does Z,
            // then all other axes together. Sequence 2 does Z, then X and Y, then A, B and C.
            // Sequence 3 does each axis alone, starting with Z. Sequence 4 does all axes at once.
            // Any other value skips the first-speed passes. Every sequence ends with one pass on
            // all axes at the second speed.
            switch (MachineSettings.home_search_sequence)
            {
                case 1:
                    await SensorsSearchAsync(new Point6F(0, 0, home_speed1.Z, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(home_speed1.X, home_speed1.Y, 0, home_speed1.A, home_speed1.B, home_speed1.C));
                    break;
                case 2:
                    await SensorsSearchAsync(new Point6F(0, 0, home_speed1.Z, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(home_speed1.X, home_speed1.Y, 0, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(0, 0, 0, home_speed1.A, home_speed1.B, home_speed1.C));
                    break;
                case 3:
                    await SensorsSearchAsync(new Point6F(0, 0, home_speed1.Z, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(home_speed1.X, 0, 0, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(0, home_speed1.Y, 0, 0, 0, 0));
                    await SensorsSearchAsync(new Point6F(0, 0, 0, home_speed1.A, 0, 0));
                    await SensorsSearchAsync(new Point6F(0, 0, 0, 0, home_speed1.B, 0));
                    await SensorsSearchAsync(new Point6F(0, 0, 0, 0, 0, home_speed1.C));
                    break;
                case 4:
                    await SensorsSearchAsync(new Point6F(home_speed1.X, home_speed1.Y, home_speed1.Z, home_speed1.A, home_speed1.B, home_speed1.C));
                    break;
                default:
                    break;
            }

            await SensorsSearchAsync(new Point6F(home_speed2.X, home_speed2.Y, home_speed2.Z, home_speed2.A, home_speed2.B, home_speed2.C));
        }

        private void LeftGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The refresh is deferred at Background priority, so it runs after layout has applied
            // the new size.
            Dispatcher.BeginInvoke(new Action(UI.UpdateLeftPanel), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void MainFrame_Show()
        {
            focus_rect.Focus();
            // The view buttons are Hidden, so they keep their layout space, while GLW is
            // Collapsed, which frees its space for MainFrame.
            FTS.Visibility = Visibility.Hidden;
            SPV.Visibility = Visibility.Hidden;
            STV.Visibility = Visibility.Hidden;
            SFV.Visibility = Visibility.Hidden;
            GLW.Visibility = Visibility.Collapsed;
            MainFrame.Visibility = Visibility.Visible;
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            focus_rect.Focus();

            // Tool state and geometry are copied into MachineSettings before SaveMachineSettings
            // writes them out.
            MachineSettings.active_tool_number = machine.ActiveToolNumber;
            MachineSettings.active_tool_length_compensation = machine.ActiveToolCompensation;

            MachineSettings.window_state_value = (int)MainWindow1.WindowState;
            // RestoreBounds gives the normal-state rectangle even when the window is maximized.
            // Panel sizes are stored as actual pixels and restored later as star weights, which
            // preserves their proportions.
            Rect r = RestoreBounds;
            MachineSettings.window_left = r.Left;
            MachineSettings.window_top = r.Top;
            MachineSettings.window_width = r.Width;
            MachineSettings.window_height = r.Height;
            MachineSettings.panel_left_width = MainGrid.ColumnDefinitions[0].ActualWidth;
            MachineSettings.panel_center_width = MainGrid.ColumnDefinitions[2].ActualWidth;
            MachineSettings.panel_right_width = MainGrid.ColumnDefinitions[4].ActualWidth;
            MachineSettings.panel_top_height = MainGrid.RowDefinitions[0].ActualHeight;
            MachineSettings.panel_main_height = MainGrid.RowDefinitions[1].ActualHeight;
            MachineSettings.panel_buttons_height = MainGrid.RowDefinitions[2].ActualHeight;

            connect_timer?.Dispose();
            Disconnect();

            Offsets.SaveToFile();
            Tools.SaveToFile();
            MachineSettings.SaveMachineSettings();
            FileWatcherCleanUp();
            // Removing the rendering handler on the dispatcher thread pairs with its addition in
            // MainWindow_Loaded.
            mw_singleton?.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Media.CompositionTarget.Rendering -= HandleRendering;
            }));
            ScreenSaverInhibitor.SetApplicationClosing();
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            base.OnDrop(e);

            // Only the first dropped item counts. An existing file is opened, and an existing
            // folder closes the current file and becomes last_folder. An empty drop list leaves
            // path empty, which matches neither check.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);

                string path = string.Empty;
                if (paths.Length != 0)
                {
                    path = paths[0];
                }

                if (System.IO.File.Exists(path))
                {
                    File_OpenAsync(paths[0], false);
                    e.Handled = true;
                }

                if (System.IO.Directory.Exists(path))
                {
                    File_Close();
                    MachineSettings.last_folder = path;
                    UI.UpdateLeftPanel();
                    e.Handled = true;
                }
            }
        }

        private void MainWindow_Initialized(object sender, EventArgs e)
        {
            // Offsets, tools and settings are loaded before they are applied, because machine
            // state and geometry are read from MachineSettings.
            Offsets.LoadFromFile();
            Tools.LoadFromFile();
            MachineSettings.LoadMachineSettings();
            machine.SetDefaultState();
            machine.ActiveToolNumber = MachineSettings.active_tool_number;
            machine.ActiveToolCompensation = MachineSettings.active_tool_length_compensation;

            MainWindow1.WindowState = (WindowState)(MachineSettings.window_state_value);

            // A saved Minimized state is replaced with Normal, so the window does not start
            // minimized. Negative stored values leave the layout defaults untouched.
            if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }

            if (MachineSettings.window_left >= 0.0) { Left = MachineSettings.window_left; }
            if (MachineSettings.window_top >= 0.0) { Top = MachineSettings.window_top; }
            if (MachineSettings.window_width >= 0.0) { Width = MachineSettings.window_width; }
            if (MachineSettings.window_height >= 0.0) { Height = MachineSettings.window_height; }

            double max_wind_width = SystemParameters.VirtualScreenWidth;
            double max_wind_height = SystemParameters.VirtualScreenHeight;

            // If the restored window lies more than 100 px outside the virtual screen, or is under
            // 100 px in either size, it is reset to 75 % of the virtual screen and centred. On a
            // 1920x1080 virtual screen that gives 1440x810 at (240, 135).
            if ((Left < -100) || ((Left + Width) > (max_wind_width + 100)) || (Top < -100) || ((Top + Height) > (max_wind_height + 100)) || Width < 100 || Height < 100)
            {
                Width = 0.75 * max_wind_width;
                Height = 0.75 * max_wind_height;
                Left = (max_wind_width - Width) / 2;
                Top = (max_wind_height - Height) / 2;
            }

            // Saved pixel sizes are used as star weights, so the columns and rows keep their saved
            // proportions at any window size.
            if (MachineSettings.panel_left_width >= 0.0) { MainGrid.ColumnDefinitions[0].Width = new GridLength(MachineSettings.panel_left_width, GridUnitType.Star); }
            if (MachineSettings.panel_center_width >= 0.0) { MainGrid.ColumnDefinitions[2].Width = new GridLength(MachineSettings.panel_center_width, GridUnitType.Star); }
            if (MachineSettings.panel_right_width >= 0.0) { MainGrid.ColumnDefinitions[4].Width = new GridLength(MachineSettings.panel_right_width, GridUnitType.Star); }
            if (MachineSettings.panel_top_height >= 0.0) { MainGrid.RowDefinitions[0].Height = new GridLength(MachineSettings.panel_top_height, GridUnitType.Star); }
            if (MachineSettings.panel_main_height >= 0.0) { MainGrid.RowDefinitions[1].Height = new GridLength(MachineSettings.panel_main_height, GridUnitType.Star); }
            if (MachineSettings.panel_buttons_height >= 0.0) { MainGrid.RowDefinitions[2].Height = new GridLength(MachineSettings.panel_buttons_height, GridUnitType.Star); }

            UI.UpdateCoords();
            Update3D();
            UI.UpdateLeftPanel();
            UI.UpdatePCBlock();
            UI.UpdateFROBlock();
            UI.UpdateSPOBlock();
            UI.UpdateToolBlock();
            UI.UpdateMCBlock();
            UI.UpdateActGCodes();
            UI.UpdateStatusLine();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UI.SetMainWindowReady();

            // The window handle exists once Loaded fires, and DwmSetWindowAttribute uses it to set
            // the caption colour to colorValue.
            nint WindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int colorValue = 0x232323;
            DwmSetWindowAttribute(WindowHandle, DWMWA_CAPTION_COLOR, ref colorValue, sizeof(int));

            ClearArrays();

            UI.UpdateLeftPanel();
            UI.UpdatePCBlock();
            UI.UpdateSPOBlock();
            UI.UpdateFROBlock();

            if (start_string != string.Empty)
            {
                // A start argument is handled at ContextIdle priority, after loading settles. It
                // is first passed to File_OpenAsync. If it names a folder, the file is closed and
                // that folder becomes last_folder, as on a drop.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    File_OpenAsync(start_string, false);
                    if (System.IO.Directory.Exists(start_string))
                    {
                        File_Close();
                        MachineSettings.last_folder = start_string;
                        UI.UpdateLeftPanel();
                    }
                }));
            }

            focus_rect.Focus();

            // The rendering handler attached here is detached in MainWindow_Closing. When
            // mw_singleton is null, nothing is attached.
            mw_singleton?.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Media.CompositionTarget.Rendering += HandleRendering;
            }));
        }
    }
}
