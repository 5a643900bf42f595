/*
 * Routes the main window's keyboard, mouse and menu input to jogging, jog-speed selection,
 * override steps, spindle and coolant commands, program control and the child windows.
 * PreviewKeyDown and PreviewKeyUp gate jog keys on the same condition: focus_rect holds focus and
 * MainFrame is hidden. Each direction flag set on key down is cleared on the matching key up. The
 * speed-grid handlers keep Axis_Control.SelectedRow and two highlight elements in step, and always
 * skip row 3. A start goes from PC_Start_BtnClick through an optional HandleToolChange into
 * HandleStart, which rebuilds motion_data and then resumes, starts from a line, or runs from
 * segment 0.
 */
using System;
using System.Windows;
using static PathMaster.MachineSettings;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenTK.Wpf;
using OpenTK.Mathematics;
using System.Collections.Concurrent;
using static System.Environment;
using System.Windows.Controls;
using System.Threading.Channels;
using System.IO.Compression;

namespace PathMaster
{
    public partial class MainWindow : Window
    {
        #region Окно
        #region MainWindow_MouseDown
        /// <summary>
        /// Any click on the window gives keyboard focus back to focus_rect. PreviewKeyDown needs
        /// that focus before it treats arrow, page and numpad keys as jog commands.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            focus_rect.Focus();
        }
        #endregion

        #region MainWindow_PreviewKeyDown
        /// <summary>
        /// Runs as a preview handler, so it sees keys before the focused control does. It makes
        /// three passes: jog, speed and override keys when focus_rect is focused and no form is
        /// shown; then Ctrl shortcuts; then keys that work anywhere. Every case that acts sets
        /// e.Handled and returns, so a key consumed in one pass never reaches a later one.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A visible MainFrame counts as an open form, and jog, speed and override keys are
            // then left alone.
            bool any_form_opened = MainFrame.Visibility == Visibility.Visible;
            // This is an exact comparison, so Ctrl+Shift or Ctrl+Alt does not count as Ctrl and
            // skips the shortcut pass.
            bool ctrl_pressed = Keyboard.Modifiers == ModifierKeys.Control;

            if (focus_rect.IsFocused && !any_form_opened)
            {
                switch (e.Key)
                {
                    // Each jog key passes true on key down, and MainWindow_PreviewKeyUp passes
                    // false for the same key, so a flag stays set only while its key is held. The
                    // numpad keys cover the NumLock-on case, where the numpad reports NumPad codes
                    // instead of navigation keys.
                    case Key.PageUp:
                    case Key.NumPad9:
                        axis_control.SetZPlus(true);
                        e.Handled = true;
                        return;
                    case Key.PageDown:
                    case Key.NumPad3:
                        axis_control.SetZMinus(true);
                        e.Handled = true;
                        return;
                    case Key.Left:
                    case Key.NumPad4:
                        axis_control.SetXMinus(true);
                        e.Handled = true;
                        return;
                    case Key.Up:
                    case Key.NumPad8:
                        axis_control.SetYPlus(true);
                        e.Handled = true;
                        return;
                    case Key.Right:
                    case Key.NumPad6:
                        axis_control.SetXPlus(true);
                        e.Handled = true;
                        return;
                    case Key.Down:
                    case Key.NumPad2:
                        axis_control.SetYMinus(true);
                        e.Handled = true;
                        return;
                    // Insert/Delete and NumPad1/NumPad7 drive the A axis rather than a linear
                    // axis.
                    case Key.Insert:
                    case Key.NumPad1:
                        axis_control.SetAPlus(true);
                        e.Handled = true;
                        return;
                    case Key.Delete:
                    case Key.NumPad7:
                        axis_control.SetAMinus(true);
                        e.Handled = true;
                        return;

                    // change speed

                    case Key.LeftAlt:
                    case Key.RightAlt:
                    case Key.System:
                        // WPF reports a plain Alt press as Key.System and puts the real key in
                        // SystemKey, so only this path toggles the speed group. Marking Alt as
                        // handled also keeps it from activating the window's menu.
                        if (e.Key == Key.System)
                        {
                            if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
                            {
                                // Alt flips between the two row groups around row 3. Rows 0–2 jump
                                // to 6 and any higher row jumps to 1. For example, SelectedRow 7
                                // becomes 1, and SelectedRow 1 becomes 6.
                                Axis_Control.SelectedRow = Axis_Control.SelectedRow < 3 ? 6 : 1;
                                MC_HighlightSpeed(Axis_Control.SelectedRow);
                            }
                        }
                        e.Handled = true;
                        return;
                    // Shift and Ctrl only refresh the highlight from Axis_Control.GetLightedRow().
                    // PreviewKeyUp runs the same refresh when the key is released.
                    case Key.LeftShift:
                    case Key.RightShift:
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                        MC_HighlightSpeed(Axis_Control.GetLightedRow());
                        // Every read of SelectedRow casts it, so it is not an int itself. Here its
                        // value is truncated to an int and assigned back.
                        Axis_Control.SelectedRow = (int)Axis_Control.SelectedRow;
                        e.Handled = true;
                        return;

                    // pause

                    case Key.Space:
                        // Pause_Btn's enabled state is the single gate for both mouse and
                        // keyboard. Space is consumed even when the button is disabled.
                        if (Pause_Btn.IsEnabled)
                        {
                            PC_Pause_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;

                    // feed

                    case Key.Subtract:
                    // Minus/Plus step the feed override, and Divide/Multiply (or comma/period)
                    // step the spindle override. They use the same handlers as the on-screen
                    // buttons and check no enabled state.
                    case Key.OemMinus:
                        FR_Minus_BtnClick(sender, e);
                        e.Handled = true;
                        return;
                    case Key.Add:
                    case Key.OemPlus:
                        FR_Plus_BtnClick(sender, e);
                        e.Handled = true;
                        return;
                    case Key.Divide:
                    case Key.OemComma:
                        SP_Minus_BtnClick(sender, e);
                        e.Handled = true;
                        return;
                    case Key.Multiply:
                    case Key.OemPeriod:
                        SP_Plus_BtnClick(sender, e);
                        e.Handled = true;
                        return;

                    default:
                        break;
                }
            }

            // The Ctrl pass runs whatever control has focus and even when a form is open. Most
            // shortcuts call a button's handler only while that button is enabled, so the keyboard
            // can do no more than a click.
            if (ctrl_pressed)
            {
                switch (e.Key)
                {
                    case Key.Home:
                        Home_BtnClick(sender, e);
                        e.Handled = true;
                        return;
                    case Key.S:
                        OpenSettingsWindow();
                        e.Handled = true;
                        return;
                    case Key.M:
                        // Focus moves into the MDI text box so a command can be typed. Once
                        // focus_rect loses focus, jog keys are ignored until Escape or a click on
                        // the window refocuses it.
                        if (MDI_Grid.IsEnabled)
                        {
                            MDI_TB.Focus();
                        }
                        e.Handled = true;
                        return;
                    case Key.R:
                        if (Start_Btn.IsEnabled)
                        {
                            PC_Start_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.B:
                        if (Stop_Btn.IsEnabled)
                        {
                            PC_Stop_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;

                    case Key.D3:
                        if (SP_M03_Btn.IsEnabled)
                        {
                            SP_M03_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.D4:
                        if (SP_Rev_Btn.IsEnabled)
                        {
                            SP_Rev_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.D5:
                        // Spindle stop and coolant off skip any enabled check, so Ctrl+5 and
                        // Ctrl+9 always reach them.
                        SP_Stop();
                        e.Handled = true;
                        return;
                    case Key.D7:
                        if (SP_Mist_Btn.IsEnabled)
                        {
                            SP_Mist_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.D8:
                        if (SP_Flood_Btn.IsEnabled)
                        {
                            SP_Flood_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.D9:
                        SP_Mist_Flood_Off();
                        e.Handled = true;
                        return;

                    case Key.P:
                        if (TProbe_Btn.IsEnabled)
                        {
                            TProbe_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.F:
                        if (AutoSetZ_Btn.IsEnabled)
                        {
                            AutoSetZ_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;

                    case Key.O:
                        if (Open_Btn.IsEnabled)
                        {
                            Open_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    case Key.E:
                        if (Edit_Btn.IsEnabled)
                        {
                            Edit_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;

                    // Ctrl+Q and Ctrl+W both lead to Close_BtnClick, the same handler as the
                    // close-file menu item.
                    case Key.Q:
                    case Key.W:
                        if (Close_Btn.IsEnabled)
                        {
                            Close_BtnClick(sender, e);
                        }
                        e.Handled = true;
                        return;
                    default:
                        break;
                }
            }

            // These keys are handled regardless of focus, except O, T and the tilde, which type
            // their character while a TextBox has the keyboard focus. They are reached only when
            // neither earlier pass returned.
            bool text_box_focused = Keyboard.FocusedElement is TextBox;
            switch (e.Key)
            {
                case Key.Enter:
                    // Plain Enter pulls focus back to focus_rect, which re-enables jog keys,
                    // unless the MDI box is focused or a form is open. It is not marked handled,
                    // so the focused control still receives the Enter.
                    if (Keyboard.Modifiers == ModifierKeys.None && !MDI_TB.IsFocused && !any_form_opened)
                    {
                        focus_rect.Focus();
                    }
                    break;
                case Key.Escape:
                    Btn_Trajectory_Click(sender, e);
                    focus_rect.Focus();
                    e.Handled= true;
                    break;
                // With only Ctrl held, O has already returned above as Open. Without modifiers, O
                // goes to the offsets view and T to the tools view.
                case Key.O when !text_box_focused:
                    Btn_Offsets_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.T when !text_box_focused:
                    Btn_Tools_Click(sender, e);
                    e.Handled = true;
                    break;
                // The tilde key toggles machine power through the same handler as the power
                // button.
                case Key.OemTilde when !text_box_focused:
                    PC_Power_BtnClick(sender, e);
                    e.Handled = true;
                    break;
                case Key.F9:
                    ButtonF9Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F10:
                    ButtonF10Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F11:
                    ButtonF11Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F12:
                    ButtonF12Click(sender, e);
                    e.Handled= true;
                    break;
                // WPF reports F10 alone as Key.System because it is the Windows menu key. It is
                // routed to ButtonF10Click here, just like the Key.F10 case.
                case Key.System:
                    if (e.SystemKey == Key.F10)
                    {
                        ButtonF10Click(sender, e);
                        e.Handled = true;
                        break;
                    }

                    // An Alt combination pressed while Enter is held is swallowed and goes no
                    // further.
                    if (e.KeyboardDevice.IsKeyDown(Key.Enter))
                    {
                        e.Handled = true;
                    }
                    break;
                default:
                    break;

            }
        }
        #endregion

        #region MainWindow_PreviewKeyUp
        /// <summary>
        /// Mirrors the jog and modifier keys of PreviewKeyDown behind the same focus and form gate,
        /// which stays open while a direction is held, so a key released after focus moved to the
        /// MDI box or a form still stops its jog. For each jog key it passes false to the
        /// direction setter.
        /// </summary>
        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // runtime, button dependent

            if ((!focus_rect.IsFocused || MainFrame.Visibility == Visibility.Visible) && axis_control.Speed.IsZero)
            {
                return;
            }

            // The key is marked handled up front. The default case clears that again, so keys this
            // method does not use keep routing normally.
            e.Handled = true;

            switch (e.Key)
            {
                case Key.PageUp:
                case Key.NumPad9:
                    axis_control.SetZPlus(false);
                    break;
                case Key.PageDown:
                case Key.NumPad3:
                    axis_control.SetZMinus(false);
                    break;
                case Key.Left:
                case Key.NumPad4:
                    axis_control.SetXMinus(false);
                    break;
                case Key.Up:
                case Key.NumPad8:
                    axis_control.SetYPlus(false);
                    break;
                case Key.Right:
                case Key.NumPad6:
                    axis_control.SetXPlus(false);
                    break;
                case Key.Down:
                case Key.NumPad2:
                    axis_control.SetYMinus(false);
                    break;
                case Key.Insert:
                case Key.NumPad1:
                    axis_control.SetAPlus(false);
                    break;
                case Key.Delete:
                case Key.NumPad7:
                    axis_control.SetAMinus(false);
                    break;
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    MC_HighlightSpeed(Axis_Control.GetLightedRow());
                    Axis_Control.SelectedRow = (int)Axis_Control.SelectedRow;
                    break;
                default:
                    e.Handled = false;
                    break;
            }
        }
        #endregion

        #region MainWindow_SizeChanged
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Computes a uniform scale from window area relative to a 1920×1040 layout. The square
            // root makes it follow linear size: a 960×520 window gives sqrt(0.25) = 0.5. The 0.1
            // floor keeps a tiny or zero-size window from giving a zero scale and an infinite
            // inverse below.
            scale = Math.Max(0.1, Math.Sqrt(ActualWidth * ActualHeight / 1920 / 1040));
            MainGrid.LayoutTransform = new ScaleTransform(scale, scale);
            // The GL view gets the inverse transform, which cancels MainGrid's scaling for that
            // control. GLW may still be null when the first size change fires.
            if (GLW != null) GLW.LayoutTransform = new ScaleTransform(1 / scale, 1 / scale);

            // The timer is started at ContextIdle priority. It therefore begins only after pending
            // higher-priority work, such as layout from the transform change, has been processed.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                drag_compl_timer.Start();
            }));
        }
        #endregion
        #endregion

        #region Блок изменения скорости
        #region MC_HighlightSpeed
        /// <summary>
        /// Moves the selection border to a speed row and paints that row's text white and every
        /// other row silver. Unless whel_select is set, it also moves the hover highlight. Rows are
        /// clamped to 0..8, so -2 becomes 0 and 11 becomes 8. Row 3 is never selectable, and the
        /// method returns with nothing changed.
        /// </summary>
        private void MC_HighlightSpeed(int row, bool whel_select = false)
        {
            if (row < 0)
            {
                row = 0;
            }

            if (row > 8)
            {
                row = 8;
            }

            if (row == 3)
            {
                return;
            }

            // UI highlight
            if (!whel_select)
            {
                // The wheel and middle-click pass whel_select, so the hover rectangle stays where
                // the pointer already is.
                MCSpeed_Highlight_Rect.SetValue(Grid.RowProperty, row);
            }
            MC_Speed_Select_Border.SetValue(Grid.RowProperty, row);
            // Only TextBlock children are recoloured. A fresh brush is created for every row on
            // each call.
            foreach (TextBlock el in MC_Speed_Grid.Children.OfType<TextBlock>())
            {
                if ((int)el.GetValue(Grid.RowProperty) == row)
                {
                    el.Foreground = new SolidColorBrush(Colors.White);
                }
                else
                {
                    el.Foreground = new SolidColorBrush(Colors.Silver);
                }
            }
        }
        #endregion

        #region MC_SpeedGridMouseDown
        /// <summary>
        /// A middle click resets the selection to row 1. Any other button is treated as a move,
        /// which selects the row under the pointer when the left button is down.
        /// </summary>
        private void MC_SpeedGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                Axis_Control.SelectedRow = 1;
                MC_HighlightSpeed(1, true);
                return;
            }

            MC_SpeedGridMouseMove(sender, e);
        }
        #endregion

        #region MC_SpeedGridMouseLeave
        /// <summary>
        /// When the pointer leaves, the hover highlight returns to the selected row.
        /// </summary>
        private void MC_SpeedGridMouseLeave(object sender, MouseEventArgs e)
        {
            MC_SpeedHighlight((int)Axis_Control.SelectedRow);
        }
        #endregion

        #region MC_SpeedGridMouseMove
        private void MC_SpeedGridMouseMove(object sender, MouseEventArgs e)
        {
            // While Shift or Ctrl is held the grid ignores the mouse, so the modifier-driven
            // highlight set by the key handlers is not overwritten.
            if (Axis_Control.Shift_Pressed || Axis_Control.Ctrl_Pressed)
            {
                return;
            }

            // highlight it
            double mouse_pos_y = e.GetPosition(MC_Speed_Grid).Y;

            // Adds up row heights until the running sum passes the pointer's Y, leaving act_row at
            // the row under it. With rows 20 high and Y = 45, the sums 20, 40, 60 give act_row 2.
            // Y ≤ 0 leaves -1, and a Y past the last row leaves RowDefinitions.Count.
            double act_row_h = 0;
            int act_row = -1;
            while (mouse_pos_y > act_row_h && ++act_row < MC_Speed_Grid.RowDefinitions.Count)
            {
                act_row_h += MC_Speed_Grid.RowDefinitions[act_row].ActualHeight;
            }

            // With the left button down, on a click or drag, the row becomes the selected speed,
            // clamped to 0..8 like the highlight; the gap row 3 selects nothing. Otherwise only
            // the hover highlight follows the pointer.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (act_row == 3) return;
                act_row = Math.Clamp(act_row, 0, 8);
                MC_HighlightSpeed(act_row);
                Axis_Control.SelectedRow = act_row;
                return;
            }
            MC_SpeedHighlight(act_row);
        }
        #endregion

        #region MC_SpeedGridMouseWheel
        private void MC_SpeedGridMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Axis_Control.Shift_Pressed || Axis_Control.Ctrl_Pressed)
            {
                return;
            }

            // Wheel up (positive Delta) moves to a lower row index and wheel down to a higher one.
            // Each event moves exactly one row, whatever the delta's size.
            int delta = -Math.Sign(e.Delta);

            Axis_Control.SelectedRow += delta;
            // Row 3 is stepped over in the wheel's direction. Going down from 2, the selection
            // lands on 4; going up from 4, it lands on 2.
            if (Axis_Control.SelectedRow == 3)
            {
                Axis_Control.SelectedRow += delta;
            }

            MC_HighlightSpeed((int)Axis_Control.SelectedRow, true);
        }
        #endregion

        #region MC_SpeedHighlight
        /// <summary>
        /// Moves only the hover rectangle. Unlike MC_HighlightSpeed, out-of-range rows and row 3
        /// are ignored here, not clamped.
        /// </summary>
        private void MC_SpeedHighlight(int row)
        {
            if (row < 0 || row == 3 || row > 8)
            {
                return;
            }

            MCSpeed_Highlight_Rect.SetValue(Grid.RowProperty, row);
        }
        #endregion
        #endregion

        #region Toolbar
        /// <summary>
        /// The menu items forward to the same handlers as the buttons and shortcuts, so each
        /// action's behaviour lives in one place.
        /// </summary>
        private void Menu_About_Click(object sender, RoutedEventArgs e)
        {
            OpenAboutWindow();
        }

        private void Menuupdate_Click(object sender, RoutedEventArgs e)
        {
            OpenUpdateWindow();
        }

        private void Menu_CloseFile_Click(object sender, RoutedEventArgs e)
        {
            Close_BtnClick(sender, e);
        }

        private void Menu_EditFile_Click(object sender, RoutedEventArgs e)
        {
            Edit_BtnClick(sender, e);
        }

        private void Menu_Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void Menu_Offsets_Click(object sender, RoutedEventArgs e)
        {
            Btn_Offsets_Click(sender, e);
        }

        private void Menu_OpenFile_Click(object sender, RoutedEventArgs e)
        {
            Open_BtnClick(sender, e);
        }

        private void Menu_SFV_Click(object sender, RoutedEventArgs e)
        {
            Btn_SFV_Click(sender, e);
        }

        private void Menu_Tools_Click(object sender, RoutedEventArgs e)
        {
            Btn_Tools_Click(sender, e);
        }

        private void Menu_Trajectory_Click(object sender, RoutedEventArgs e)
        {
            Btn_Trajectory_Click(sender, e);
        }

        private void Menu_Settings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsWindow();
        }
        #endregion

        #region Plotter
        /// <summary>
        /// These plotter context-menu entries forward to the matching view buttons.
        /// </summary>
        private void Menu_STV_Click(object sender, RoutedEventArgs e)
        {
            Btn_STV_Click(sender, e);
        }

        private void Menu_SPV_Click(object sender, RoutedEventArgs e)
        {
            Btn_SPV_Click(sender, e);
        }

        private void Menu_FTS_Click(object sender, RoutedEventArgs e)
        {
            Btn_FTS_Click(sender, e);
        }

        /// <summary>
        /// Restores the default panel proportions. The star values share space by ratio: the middle
        /// column gets 1080 of 1885 units of width. The menu row sizes to its content, and of the
        /// height below it the panel row gets 620 of 1020 units and the bottom area, control blocks
        /// and F keys, 340 + 60. The timer is started just as after a resize.
        /// </summary>
        private void Menu_DefaultPanels_Click(object sender, RoutedEventArgs e)
        {
            MainGrid.ColumnDefinitions[0].Width = new GridLength(460, GridUnitType.Star);
            MainGrid.ColumnDefinitions[2].Width = new GridLength(1080, GridUnitType.Star);
            MainGrid.ColumnDefinitions[4].Width = new GridLength(345, GridUnitType.Star);

            MainGrid.RowDefinitions[0].Height = GridLength.Auto;
            MainGrid.RowDefinitions[1].Height = new GridLength(620, GridUnitType.Star);
            MainGrid.RowDefinitions[2].Height = new GridLength(340 + 60, GridUnitType.Star);

            drag_compl_timer.Start();
        }
        #endregion

        #region Windows
        #region MainWindow_OpenAboutWindow
        /// <summary>
        /// The window is reused while it is loaded. Once it has closed (IsLoaded false), a new one
        /// is built and sized from the current scale, so at scale 0.5 it is 320×200. It is shown
        /// modeless.
        /// </summary>
        private void OpenAboutWindow()
        {
            if (about_window == null || !about_window.IsLoaded)
            {
                about_window = new AboutWindow()
                {
                    Width = 640 * scale,
                    Height = 400 * scale,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
            }

            about_window.Show();
        }
        #endregion

        #region MainWindow_OpenUpdateWindow
        /// <summary>
        /// While firmware_manager reports that the update window cannot open, the user gets a
        /// message that an automatic update is running, and nothing opens. The window is modal. It
        /// captures active_controller when it is built, and its Closed handler clears the field so
        /// the next call builds a fresh one.
        /// </summary>
        private void OpenUpdateWindow()
        {
            if (!firmware_manager.CanOpenUpdateWindow())
            {
                _ = MessageBox.Show("Выполняется автоматическое обновление. Пожалуйста, подождите.");
                return;
            }

            if (update_window == null || !update_window.IsLoaded)
            {
                update_window = new UpdateWindow(active_controller)
                {
                    Width = 800 * scale,
                    Height = 450 * scale,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };

                update_window.Closed += (object sender, EventArgs args) =>
                {
                    update_window = null;
                    Activate(); // that eliminates the problem with a taskbar item that doesn't accept any focus
                };
            }

            _ = update_window.ShowDialog();
        }
        #endregion

        #region MainWindow_OpenSettingsWindow
        /// <summary>
        /// A page of 0 or more is loaded before the window shows. The default of -1 keeps whatever
        /// page is current. Like the about window, it is modeless and reused while loaded.
        /// </summary>
        private void OpenSettingsWindow(int page = -1)
        {
            if (settings_window == null || !settings_window.IsLoaded)
            {
                settings_window = new SettingsWindow()
                {
                    Width = 1350 * scale,
                    Height = 750 * scale,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
            }

            if (page >= 0)
            {
                settings_window.LoadPage(page);
            }

            settings_window.Show();
        }
        #endregion
        #endregion

        #region Блок ПК
        #region PC_LineN_TBox_TextChanged
        /// <summary>
        /// Runs only while the box is focused, so Text changes made while it is unfocused are
        /// ignored. It strips non-digits and keeps the caret in place relative to the text that
        /// remains. Typing 'a' at the end of "12" gives "12a" with caret 3; one character is
        /// dropped, so the caret moves to 2.
        /// </summary>
        private void PC_LineN_TBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (((TextBox)sender).IsFocused)
            {
                int caret_index = PC_Line_TBox.CaretIndex;
                string new_text = new(PC_Line_TBox.Text.Where(c => char.IsDigit(c)).ToArray());
                caret_index += new_text.Length - PC_Line_TBox.Text.Length;

                PC_Line_TBox.Text = new_text;
                PC_Line_TBox.CaretIndex = caret_index;

                // Empty or unparsable text, including a number too large for int, leaves 0, which
                // makes current_line -1. The box shows 1-based numbers and current_line is
                // 0-based, so "15" gives 14.
                _ = int.TryParse(new_text, NumberStyles.Integer, ic, out int new_line_num);
                current_line = new_line_num - 1;

                // Scrolls so the chosen line sits about a quarter of the way down the visible
                // text. With lines_of_text 41, (41 - 1) / 4 = 10, so line index 14 scrolls to 4.
                // The scroll bar coerces negative results to its minimum.
                GCode_ScrollBar.Value = current_line - Math.Round((lines_of_text - 1) / 4);

                UI.UpdateGCodeTB();
                UI.UpdatePCBlock();
            }
        }
        #endregion

        #region PC_Pause_BtnClick
        /// <summary>
        /// Starts the pause without awaiting it. PauseAsync's own check makes repeated presses
        /// return early while a pause is already requested.
        /// </summary>
        private void PC_Pause_BtnClick(object sender, RoutedEventArgs e)
        {
            _ = PauseAsync();
        }

        private async Task PauseAsync()
        {
            // Only a running program that has no pause requested yet is paused, so a second Space
            // during the wait returns at once.
            if (!st_running || st_pause_requested)
            {
                return;
            }

            _ = focus_rect.Focus();
            active_controller.SendPause();
            // Waits, with 5000 as the limit, for the pause to be reported and the request cleared.
            // PauseAction runs only when the controller confirmed the pause in time.
            if (await WaitForFlag(() => st_paused && !st_pause_requested, 5000))
                await PauseAction();
        }

        /// <summary>
        /// pause_action chooses what follows a pause. A value of 2 stops spindle and coolant. A
        /// value of 3 does the same and then moves to a point at least as high as the safe height.
        /// A value of 1, or any other value, leaves the machine as it paused.
        /// </summary>
        private static async Task PauseAction()
        {
            switch (pause_action)
            {
                case 2:
                    machine.SpindleMode = SpindleMode.Stopped;
                    machine.CoolantMode = CoolantMode.Off;
                    break;

                case 3:
                    machine.SpindleMode = SpindleMode.Stopped;
                    machine.CoolantMode = CoolantMode.Off;
                    Point6F target = abs;
                    // Max means Z is never lowered by this move. If Z is 30 and SafeZ returns 10,
                    // the target stays at 30.
                    target.Z = Math.Max(abs.Z, SafeZ(abs.Z));
                    await MooveToPointAsync(target);
                    break;
                    
                case 1:
                default:
                    break;
            }
        }
        #endregion

        #region PC_Power_BtnClick
        /// <summary>
        /// Power toggling is ignored during a firmware update. Otherwise the program is stopped
        /// first, then the power flag flips, unless e-stop is active. With e-stop active the flag
        /// is kept and the same state is sent again.
        /// </summary>
        private void PC_Power_BtnClick(object sender, RoutedEventArgs e)
        {
            if (conn_status == ConnectionStatus.Updating)
            {
                return;
            }

            PC_Stop_BtnClick(sender, e);
            _ = focus_rect.Focus();

            if (!st_estop)
            {
                st_power_off = !st_power_off;
            }

            if (st_power_off)
            {
                // Powering off also clears the run timer.
                run_time.Reset();
            }

            // Both run flags are cleared locally whatever the stop handler did, so the panels
            // refreshed below never show a running or paused program.
            st_running = false;
            st_paused = false;

            active_controller.SendPowerState(!st_power_off);
            // Homing starts automatically on power-on only when home_after_power_on is set and
            // homing has not yet completed.
            if (!st_power_off && home_after_power_on && !st_home_search_completed)
            {
                Home_BtnClick(sender, e);
            }
            
            // Nearly every panel depends on power state, so all of them are refreshed, and
            // need_to_send_settings is set.
            UI.UpdateLeftPanel();
            UI.UpdatePCBlock();
            UI.UpdateFROBlock();
            UI.UpdateSPOBlock();
            UI.UpdateToolBlock();
            UI.UpdateMCBlock();
            UI.UpdateCoords();
            UI.UpdateActGCodes();
            Update3D();
            UI.UpdateStatusLine();
            need_to_send_settings = true;
        }
        #endregion

        #region PC_Start_BtnClick
        /// <summary>
        /// A visible tool-change confirmation means a change is pending. It is applied first, and
        /// the start continues once that finishes.
        /// </summary>
        private async void PC_Start_BtnClick(object sender, RoutedEventArgs e)
        {
            focus_rect.Focus();

            if (ToolChangeConfirm_Btn.Visibility == Visibility.Visible)
            {
                await HandleToolChange();
            }

            HandleStart();
        }

        /// <summary>
        /// There are three ways to start. A paused run resumes. A current_line strictly inside the
        /// file starts from that line. Anything else runs from segment 0. Every path rebuilds
        /// motion_data first. With 100 file lines, current_line 1..98 starts from the line, while 0
        /// and 99 give a full run.
        /// </summary>
        private static void HandleStart()
        {
            if (st_paused)
            {
                PrepareMotionData();
                Resume();
                return;
            }

            if (current_line > 0 && current_line < file_lines_count - 1)
            {
                // start_state is the machine state that ParseFile starts from, so it must be
                // copied before PrepareMotionData. The resume path reuses the one saved at the
                // original start.
                start_state = machine.Copy(true);
                PrepareMotionData();
                StartFromLine(current_line);
                return;
            }

            run_time.Reset();
            UI.UpdatePCBlock();

            start_state = machine.Copy(true);

            PrepareMotionData();

            active_controller.SendRun(0);
        }

        /// <summary>
        /// Stops any loading in progress, reparses the file from start_state, plans motion, and
        /// appends a Motion carrying only service code 1030 after the last planned entry.
        /// </summary>
        private static void PrepareMotionData()
        {
            StopLoading();
            ParseFile(start_state, true, false);
            MotionPlanning();
            Motion comp_done = new Motion()
            {
                service = 1030
            };
            motion_data.Add(comp_done);
        }

        private static async void StartFromLine(int start_line_num)
        {
            // Holds disable_start_btn while the resume point is looked up and approached, and
            // clears it on each return.
            disable_start_btn = true;

            // The resume point is the last entry of the nearest line above the value passed in that
            // has one; the program-end entry (1030) appended after planning is skipped. If no line
            // above has an entry, the method returns without moving.
            start_line_num -= 1;

            int resume_motion_index = motion_data.FindLastIndex(x => x.line_num <= start_line_num && x.service != 1030);
            if (resume_motion_index < 0)
            {
                disable_start_btn = false;
                return;
            }

            // Replays the service entries up to the resume point over the current machine state,
            // so spindle, coolant and tool end as they would be at that line. Later entries
            // override earlier ones: 1003 with value 12000 followed by 1009 leaves the spindle
            // clockwise at 12000 with both coolants off.
            SpindleMode spindle_mode = machine.SpindleMode;
            float spindle_val = machine.SpindleVal;
            bool mist = machine.M07;
            bool flood = machine.M08;
            int tool_num = machine.ActiveToolNumber;

            for (int i = 0; i <= resume_motion_index; i++)
            {
                if (motion_data[i].service != 0)
                {
                    switch (motion_data[i].service)
                    {
                        case 1003:
                            spindle_mode = SpindleMode.Clockwise;
                            spindle_val = motion_data[i].service_val;
                            break;
                        case 1004:
                            spindle_mode = SpindleMode.CounterClockwise;
                            spindle_val = motion_data[i].service_val;
                            break;
                        case 1005:
                            spindle_mode = SpindleMode.Stopped;
                            spindle_val = motion_data[i].service_val;
                            break;
                        case 1006:
                            tool_num = (int)motion_data[i].service_val;
                            break;
                        case 1007:
                            mist = true;
                            break;
                        case 1008:
                            flood = true;
                            break;
                        case 1009:
                            mist = false;
                            flood = false;
                            break;
                    }
                }
            }

            // If a different tool is needed at that point, the method shows the tool-change button
            // and stops. ConfirmToolChange_BtnClick later calls HandleStart again, which rebuilds
            // motion data and repeats this lookup.
            if (tool_num != machine.ActiveToolNumber)
            {
                ShowToolChangeBtnAsync(tool_num);
                disable_start_btn = false;
                return;
            }

            machine.SpindleVal = spindle_val;
            machine.SpindleMode = spindle_mode;
            machine.M07 = mist;
            machine.M08 = flood;

            // The restored spindle and coolant state is applied before the approach move. Run is
            // sent from the resume index only after the move completes.
            await SafeZMotionToPointAsync(motion_data[resume_motion_index].Coords);

            active_controller.SendRun(resume_motion_index);
            disable_start_btn = false;
        }

        /// <summary>
        /// Restores the spindle and coolant modes saved at pause, then returns to pause_point
        /// shifted by the active offset and tool compensation. Run is sent from the saved segment
        /// number only after that move.
        /// </summary>
        private static async void Resume()
        {
            machine.SpindleMode = pause_spindle_mode;
            machine.CoolantMode = pause_coolant_mode;
            await SafeZMotionToPointAsync(pause_point + machine.ActOffs + machine.ActiveToolCompensation);
            active_controller.SendRun(pause_segment_num);
        }
        #endregion

        #region ConfirmToolChange_BtnClick
        private async void ConfirmToolChange_BtnClick(object sender, RoutedEventArgs e)
        {
            await HandleToolChange();
            HandleStart();
        }

        /// <summary>
        /// A negative reqested_tool means no change is pending, and the method does nothing.
        /// Otherwise it sets the tool and hides the confirm button. The probe after M6 runs only
        /// when connected, powered, at zero speed, not waiting for data, and not in an unpaused
        /// run.
        /// </summary>
        private async Task HandleToolChange()
        {
            if (reqested_tool >= 0)
            {
                machine.ActiveToolNumber = reqested_tool;

                ToolChangeConfirm_Btn.Visibility = Visibility.Collapsed;

                if (conn_status != ConnectionStatus.Connected || st_power_off)
                {
                    return;
                }
                else
                {
                    // && binds tighter than ||, so a paused run passes this check and a running,
                    // unpaused one returns.
                    if (!st_zero_speed || st_running && !st_paused || st_waiting_data)
                    {
                        return;
                    }

                    if (tool_sensor_measure_after_m6)
                    {
                        await ToolProbeHandler();
                    }
                }
            }
        }
        #endregion

        #region Percent_TBox_PreviewMouseDown
        /// <summary>
        /// A middle click on either override box resets that override to a factor of 1f. Focus
        /// returns to focus_rect, and the event is marked handled so the box does not act on the
        /// click itself.
        /// </summary>
        private void Percent_TBoxPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (sender == FR_Override_TBox)
                {
                    Update_FROFields(1f);
                }
                if (sender == SP_Override_TBox)
                {
                    Update_SPOFields(1f);
                }
                focus_rect.Focus();
                e.Handled = true;
            }
        }
        #endregion
        #endregion
    }
}
