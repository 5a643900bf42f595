/*
 * Refreshes the main window's status panels from the shared machine state: active modal codes,
 * coordinates and distance to go, homing and coordinate-mode buttons, the feed block and the
 * scrolling G-code view. UpdateAtRun is the per-tick entry point during execution. It maps the
 * controller's current segment back to a source line, a feed rate and an end point, then scrolls
 * and redraws the G-code view. That view renders only visible lines and reuses inlines already
 * built, and each panel is dimmed while power is off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace PathMaster
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the text on every call. It adds a header run, then the spindle and coolant
        /// codes, then plane, units, offset, distance mode, arc centre mode, length compensation,
        /// tool, feed and spindle speed.
        /// </summary>
        internal void UpdateActGCodes()
        {
            double opacity = st_power_off ? 0.5 : 1.0;
            Active_GCodes_TB.Opacity = opacity;

            Active_GCodes_TB.Inlines.Clear();

            Run run = new Run("Active G-codes: \n")
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x9F, 0xFF))
            };
            Active_GCodes_TB.Inlines.Add(run);

            // Offset numbers from 60 up are shown as G54P plus the remainder, so 62 shows G54P2.
            string os_text = machine.OffsetNum < 60
                ? "G" + machine.OffsetNum
                : "G54P" + (machine.OffsetNum - 60);

            // First row of active G-codes
            string codes_1 = $"G{machine.plane}; G{machine.G2021}; {os_text}; G{machine.G9091}; ";
            if (machine.ijk_incremental)
            {
                codes_1 += "G91.1; ";
            }
            else
            {
                codes_1 += "G90.1; ";
            }
            codes_1 += machine.ActiveLengthCompensationCode + "; T" + machine.ActiveToolNumber + "; ";

            string codes_2 = "M05; ";
            // M04 is checked last, so it wins if both flags are set; M09 appears only when neither
            // coolant is on.
            if (machine.M03)
                codes_2 = "M03; ";
            if (machine.M04)
                codes_2 = "M04; ";
            if (machine.M07)
                codes_2 += "M07; ";
            if (machine.M08)
                codes_2 += "M08; ";
            if (!machine.M07 && !machine.M08)
                codes_2 += "M09; ";
            Active_GCodes_TB.Inlines.Add(codes_2);

            // Second row of active G-codes
            codes_2 = $"F{machine.FeedrateVal.ToString("0.###", ic)}; S{machine.SpindleVal.ToString("0.###", ic)}; ";

            Active_GCodes_TB.Inlines.Add(codes_1 + codes_2);
        }

        /// <summary>
        /// Called with the segment the controller is on. The flag blocks a nested call while one is
        /// running, and finally clears it even on an exception. Coordinates refresh on every call.
        /// Line, feed, scroll and text work runs only when the segment has changed and a file is
        /// open.
        /// </summary>
        internal void UpdateAtRun(int segm_num)
        {
            if (updating_at_run)
                return;

            updating_at_run = true;

            try
            {
                if (!updating_coords)
                {
                    UI.UpdateTime();
                    UI.UpdateCoords();
                    UI.UpdateActSpeed();
                }

                if (segm_num != prev_segm_num && FileOpened)
                {
                    if (segm_num >= 0 && segm_num < motion_data.Count)
                    {
                        // Outside run or pause the highlighted line falls back to 0.
                        if (st_running || st_paused)
                        {
                            current_line = motion_data[segm_num].line_num;
                        }
                        else
                        {
                            current_line = 0;
                        }

                        // Motion feed was divided by 60 when built, so multiplying by 60 gives the
                        // F value back. Rapids carry infinity and are skipped, as is an unchanged
                        // value.
                        float actual_feedrate = motion_data[segm_num].feedrate * 60;

                        if (float.IsFinite(actual_feedrate) // dwell motions can have inf feedrate
                             && actual_feedrate > 0
                             && prev_feedrate_val != actual_feedrate)
                        {
                            machine.FeedrateVal = actual_feedrate;
                            prev_feedrate_val = actual_feedrate;
                        }

                        int ln = segm_num;

                        while (ln < motion_data.Count
                                && motion_data[ln].line_num == current_line)
                        {
                            ln++;
                        }

                        to_go_point =  motion_data[Math.Max(0, ln - 1)].Coords;
                    }

                    // Keeps the current line about a quarter of the way down the view: with 21
                    // visible lines it scrolls to current_line − 5.
                    GCode_ScrollBar.Value = current_line - Math.Round((lines_of_text - 1) / 4);

                    UI.UpdateGCodeTB();

                    UI.UpdatePCBlock();
                    UI.UpdateFROBlock();

                    prev_segm_num = segm_num;
                }
            }
            finally
            {
                updating_at_run = false;
            }
        }

        /// <summary>
        /// Shows each axis in machine coordinates, or in work coordinates (abs minus active offset
        /// and tool compensation). Distance to go is measured from the machine position while
        /// running, and from pause_point plus offset and compensation while paused; otherwise it is
        /// zero.
        /// </summary>
        internal void UpdateCoords()
        {
            if (updating_coords)
                return;

            updating_coords = true;

            string os_text = machine.OffsetNum < 60
                ? "G" + machine.OffsetNum
                : "G54 P" + (machine.OffsetNum - 60);

            if (abs_coords) os_text = "Abs coord's";

            Point6F abs = abs_coords
                ? MainWindow.abs
                : MainWindow.abs - machine.ActOffs - machine.ActiveToolCompensation;
            Point6F dtg = new();

            if (st_running)
                dtg = to_go_point - MainWindow.abs;
            else if (st_paused)
                dtg = to_go_point - (pause_point + machine.ActOffs + machine.ActiveToolCompensation);

            UpdateCoord(Abs_X, DTG_X, X_Coord, TB_Offs_X, MainWindow.abs.X, dtg.X, abs.X, os_text);
            UpdateCoord(Abs_Y, DTG_Y, Y_Coord, TB_Offs_Y, MainWindow.abs.Y, dtg.Y, abs.Y, os_text);
            UpdateCoord(Abs_Z, DTG_Z, Z_Coord, TB_Offs_Z, MainWindow.abs.Z, dtg.Z, abs.Z, os_text);
            UpdateCoord(Abs_A, DTG_A, A_Coord, TB_Offs_A, MainWindow.abs.A, dtg.A, abs.A, os_text);
            UpdateCoord(Abs_B, DTG_B, B_Coord, TB_Offs_B, MainWindow.abs.B, dtg.B, abs.B, os_text);
            UpdateCoord(Abs_C, DTG_C, C_Coord, TB_Offs_C, MainWindow.abs.C, dtg.C, abs.C, os_text);

            Right_Grid.IsEnabled = !st_power_off;

            UpdateOpacity(st_power_off ? 0.5 : 1.0, new[] { X_Axis_Border, Y_Axis_Border, Z_Axis_Border, A_Axis_Border, B_Axis_Border, C_Axis_Border });

            updating_coords = false;
        }

        /// <summary>
        /// Writes one axis row: machine position, distance to go, the shown coordinate (left alone
        /// while it is being typed) and the name of the coordinate system.
        /// </summary>
        private void UpdateCoord(TextBlock abs_tb, TextBlock dtg_tb, TextBox coord_tb, TextBlock offs_tb, float abs_val, float dtg_val, float coord_val, string os_text)
        {
            abs_tb.Text = abs_val.ToString("0.000", ic);
            dtg_tb.Text = dtg_val.ToString("0.000", ic);
            if (!coord_tb.IsFocused)
                coord_tb.Text = coord_val.ToString("0.000", ic);
            offs_tb.Text = os_text;
        }

        private static void UpdateOpacity(double opacity, Border[] borders)
        {
            foreach (Border border in borders)
                border.Opacity = opacity;
        }

        /// <summary>
        /// HomeAll gets a white border during sensor search. Before homing it gets a highlight
        /// border when homing after power on is required and a silver one when not, and none once
        /// homing has completed.
        /// </summary>
        internal void UpdateGrayButtons()
        {
            if (st_sensors_search)
            {
                HomeAll.BorderThickness = new Thickness(1.5);
                HomeAll.BorderBrush = new SolidColorBrush(Colors.White);
            }
            else if (!st_home_search_completed)
            {
                if (MachineSettings.home_after_power_on)
                {
                    HomeAll.BorderThickness = new Thickness(1.5);
                    HomeAll.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 183, 0));
                }
                else
                {
                    HomeAll.BorderThickness = new Thickness(1.5);
                    HomeAll.BorderBrush = new SolidColorBrush(Colors.Silver);
                }
            }
            else
            {
                HomeAll.BorderThickness = new Thickness();
                HomeAll.BorderBrush = null;
            }

            Abs_Coords_Btn.BorderThickness = abs_coords ? new Thickness(1.5) : new Thickness();
        }

        internal void UpdateFROBlock()
        {
            Update_FROFields(machine.FeedrateOverride);

            // The text box is rewritten only when the feed differs from the last value shown.
            if (machine.FeedrateVal != displayed_feedrate)
            {
                FR_F_TBox.Text = machine.FeedrateVal.ToString("0.#", ic);
                displayed_feedrate = machine.FeedrateVal;
            }

            UI.UpdateActSpeed();

            FR_Grid.IsEnabled = !st_power_off;
            double opacity = st_power_off ? 0.5 : 1.0;
            FR_Bar.Opacity = opacity;
            FR_Override_Border.Opacity = opacity;
            FR_F_Border.Opacity = opacity;
            FR_FSet_TB.Opacity = opacity;
            FR_SetVal_TB.Opacity = opacity;
            FR_Actual_TB.Opacity = opacity;
            FR_ActualVal_TB.Opacity = opacity;
        }

        /// <summary>
        /// Renders only the visible window of the file: rows from one above the scroll value to
        /// about three past the visible count. Rows held from the previous window are reused;
        /// others come from GetLineForDisplay and ColorLine. The fractional scroll part shifts
        /// content by part of a line: value 10.25 with 16-px lines starts at row 9 with an offset
        /// of −(0.25+1)·16 + 11 = −9.
        /// </summary>
        internal void UpdateGCodeTB()
        {
            List<Inline> cur_inlines = GCode_TextBlock.Inlines.ToList();
            GCode_TextBlock.Inlines.Clear();

            // Line height is measured from the text and kept at least 1, so the row count below
            // never divides by zero.
            text_line_height = Math.Max(1, GCode_TextBlock.ContentStart.GetCharacterRect(LogicalDirection.Forward).Height);
            lines_of_text = (GCode_Grid.ActualHeight - 20) / text_line_height;

            UpdateGCodeScrollBar();

            ContentTransform.Y = -((GCode_ScrollBar.Value % 1) + 1) * text_line_height + 10 + 1;

            int f_line = (int)GCode_ScrollBar.Value - 1;
            int l_line = f_line + (int)lines_of_text + 3;
            // cur_pos is one past the last row held from the previous render, which started at
            // gcode_first_line.
            int cur_pos = gcode_first_line + cur_inlines.Count;

            double current_box_width = 0;
            double selected_box_width = 0;

            for (int i = f_line; i < l_line; i++)
            {
                if (i >= gcode_first_line && i < cur_pos)
                {
                    GCode_TextBlock.Inlines.Add(cur_inlines[i - gcode_first_line]);
                }
                else
                {
                    var line = GetLineForDisplay(i);
                    var new_span = ColorLine(line);
                    GCode_TextBlock.Inlines.Add(new_span);
                }

                // The right edge of the row's last inline sizes the matching highlight rectangle.
                if (i == current_line)
                {
                    current_box_width = GCode_TextBlock.Inlines.LastInline.ElementEnd.GetCharacterRect(LogicalDirection.Forward).Right;
                }

                if (i == selected_line)
                {
                    selected_box_width = GCode_TextBlock.Inlines.LastInline.ElementEnd.GetCharacterRect(LogicalDirection.Forward).Right;
                }
            }

            gcode_first_line = f_line;

            if (current_line >= 0 && current_line < file_lines_count)
            {
                CurrentLineTransform.Y = (current_line - gcode_first_line) * text_line_height - 1;
                // Only a new current line restarts the fade. Removing the running animation first
                // lets Opacity be set to 0 before fading back in.
                if (current_line != _previous_current_line)
                {
                    Current_Line_Rect.BeginAnimation(OpacityProperty, null);
                    Current_Line_Rect.Opacity = 0;
                    Current_Line_Rect.Height = text_line_height + 2;
                    Current_Line_Rect.Width = Math.Max((GCode_Grid.ActualWidth - 48), current_box_width + 10);
                    _previous_current_line = current_line;
                    AnimateOpacity(Current_Line_Rect, 1);
                }
            }
            else
            {
                Current_Line_Rect.BeginAnimation(OpacityProperty, null);
                Current_Line_Rect.Opacity = 0;
            }

            // The selected-line rectangle sits one row below the current-line offset, and it fades
            // out when no valid line is selected.
            if (selected_line >= 0 && selected_line < file_lines_count)
            {
                SelectedLineTransform.Y = ((selected_line - gcode_first_line) + 1) * text_line_height - 3;
                if (selected_line != _previous_selected_line)
                {
                    Selected_Line_Rect.BeginAnimation(OpacityProperty, null);
                    Selected_Line_Rect.Opacity = 0;
                    Selected_Line_Rect.Width = Math.Max(0, selected_box_width + 2);
                    _previous_selected_line = selected_line;
                    AnimateOpacity(Selected_Line_Rect, 1);
                }
            }
            else
            {
                AnimateOpacity(Selected_Line_Rect, 0);
            }
        }

        /// <summary>
        /// Fades the element's opacity to the target over 500 ms with a quadratic ease, replacing
        /// any opacity animation already running.
        /// </summary>
        private void AnimateOpacity(FrameworkElement element, double to_opacity)
        {
            var animation = new DoubleAnimation
            {
                To = to_opacity,
                Duration = TimeSpan.FromMilliseconds(500),
                EasingFunction = new QuadraticEase()
            };
            element.BeginAnimation(OpacityProperty, animation);
        }
    }
}
