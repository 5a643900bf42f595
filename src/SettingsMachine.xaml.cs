/*
 * Mirrors the static per-axis values in MachineSettings into a six-column grid, one column per
 * axis, and writes edits back. Loading copies every value into the controls. Direction checkboxes,
 * the backlash switch and axis-assignment clicks write to MachineSettings at once. Numeric text
 * boxes are cleaned on every keystroke but parsed only when the page unloads. Each control's Grid
 * row and column decide which setting and axis it edits, so moving a control in the XAML changes
 * what it writes. After unloading, the page refreshes other views, queues a save and flags the
 * settings for sending.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    public partial class SettingsMachine: Page
    {
        /// <summary>
        /// Parsing and formatting both use the invariant culture, so the decimal separator is
        /// always '.' whatever the system locale.
        /// </summary>
        readonly CultureInfo ic = CultureInfo.InvariantCulture;

        public SettingsMachine(){InitializeComponent();}

        /// <summary>
        /// Fields are filled first; setting Backlash_CheckBox there already raises
        /// CheckBox_Changed, and the explicit state call also covers the case where the checked
        /// value did not change.
        /// </summary>
        void Page_Loaded(object sender, RoutedEventArgs e){
            UpdateFields();
            UpdateBacklashFieldsState(MachineSettings.enable_backlash_compensation);
        }//Page_Loaded()

        void CheckBox_Changed(object sender, RoutedEventArgs e){
            if(sender is not CheckBox cb) return;
            if(cb == Backlash_CheckBox){
                MachineSettings.enable_backlash_compensation = cb.IsChecked ?? false;
                UpdateBacklashFieldsState(cb.IsChecked ?? false);
                return;
            }
            // Reads the column set on the CheckBox itself in the XAML, not on its enclosing
            // Border; a checked box stores -1.0 (inverted) and an unchecked one 1.0.
            int col_idx = (int)cb.GetValue(Grid.ColumnProperty);
            if(col_idx >= 1 && col_idx <= 6) MachineSettings.ms_dir_inv[col_idx-1] = (cb.IsChecked ?? false) ? -1.0 : 1.0;
        }//CheckBox_Changed()

        void Page_Unloaded(object sender, RoutedEventArgs e){
            // Direction and backlash state are re-read from the controls so the stored values
            // match what is shown, even if an event was missed.
            for(int i = 0; i < 6; i++) MachineSettings.ms_dir_inv[i] = (GetCheckBoxByIndex(i).IsChecked ?? false) ? -1.0 : 1.0;
            MachineSettings.enable_backlash_compensation = Backlash_CheckBox.IsChecked ?? false;
            foreach(var child in SettingsGrid.Children){
                if(child is not FrameworkElement fe) continue;
                int row = Grid.GetRow(fe);
                int col = Grid.GetColumn(fe);
                // Controls without a column (value 0) and the label column are skipped before any
                // type test.
                if(col < 1 || col > 6) continue;
                bool parsed = false;
                double dblParsed = 0.0;
                // Row 1 is excluded because axis assignments hold names, not numbers. A field that
                // fails to parse leaves the stored value unchanged, so clearing a box keeps the
                // old setting.
                if(fe is TextBox textBox && row > 1){
                    parsed = double.TryParse(Formatter.Clean_FPText(textBox.Text), NumberStyles.Float, ic, out dblParsed);
                    if(parsed){
                        switch(row){
                            case 2: MachineSettings.ms_pulses[col-1] = dblParsed; break;
                            case 4: MachineSettings.ms_speed[col-1] = dblParsed; break;
                            case 5: MachineSettings.ms_acc[col-1] = dblParsed; break;
                            case 6: MachineSettings.ms_soft_min[col-1] = dblParsed; break;
                            case 7: MachineSettings.ms_soft_max[col-1] = dblParsed; break;
                            // Backlash is stored as float, so values are narrowed from the parsed
                            // double.
                            case 9: MachineSettings.ms_backlash[col-1] = (float)dblParsed; break;
                        }//switch(idx_row)
                    }//if(parsed)
                }//if(fe is TextBox textBox && idx_row > 1)
            }//foreach(var child in SettingsGrid.Children)
            UI.UpdateCoords();
            UI.UpdateActGCodes();
            MainWindow.Update3D();
            // The save is queued on the dispatcher and runs after this handler returns, once the
            // refresh calls above have run.
            Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);
            MainWindow.need_to_send_settings = true;
        }//Page_Unloaded()

        /// <summary>
        /// Maps the axis index 0..5 to the direction checkbox in columns 1..6; any other index
        /// throws.
        /// </summary>
        CheckBox GetCheckBoxByIndex(int index){
            return index switch{
                0 => CheckBoxX,
                1 => CheckBoxY,
                2 => CheckBoxZ,
                3 => CheckBoxA,
                4 => CheckBoxB,
                5 => CheckBoxC,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
        }//GetCheckBoxByIndex()

        void TB_DoubleClick(object sender, MouseButtonEventArgs e){
            if(sender is not TextBox textBox) return;
            textBox.SelectAll();
        }//TB_DoubleClick()

        /// <summary>
        /// A click anywhere on the transparent Border flips its child checkbox, which raises
        /// Checked or Unchecked and so runs CheckBox_Changed.
        /// </summary>
        void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e){
            if(e.LeftButton == MouseButtonState.Pressed){
                if(sender is not Border border) return;
                if(border.Child is not CheckBox checkbox) return;
                checkbox.IsChecked = !checkbox.IsChecked;
            }//if(e.LeftButton == MouseButtonState.Pressed)
        }//Border_PreviewMouseDown()

        void TB_Text_Changed(object sender, TextChangedEventArgs e){
            if(sender is not TextBox textBox) return;
            if((int)textBox.GetValue(Grid.RowProperty) > 1){
                string new_text = Formatter.Clean_FPText(textBox.Text);
                // Moves the caret back by as many characters as cleaning removed: with caret 4 and
                // one character dropped, it lands at 3; Math.Max keeps it from going negative.
                int cursorPosition = Math.Max(0, textBox.CaretIndex + new_text.Length - textBox.Text.Length);
                textBox.Text = new_text;
                textBox.CaretIndex = cursorPosition;
            }//if(idx_row > 1)
        }//TB_Text_Changed()

        void UpdateFields(){
            Backlash_CheckBox.IsChecked = MachineSettings.enable_backlash_compensation;
            foreach(var child in SettingsGrid.Children){
                if(child is TextBox textBox){
                    int row = (int)textBox.GetValue(Grid.RowProperty);
                    int col = (int)textBox.GetValue(Grid.ColumnProperty);
                    // Row 9 wraps ms_backlash in a new Point6 for display only; rows without a
                    // setting get an empty Point6.
                    MainWindow.Point6 ary = row switch{
                        1 => MachineSettings.ms_axis_assignments,
                        2 => MachineSettings.ms_pulses,
                        3 => MachineSettings.ms_dir_inv,
                        4 => MachineSettings.ms_speed,
                        5 => MachineSettings.ms_acc,
                        6 => MachineSettings.ms_soft_min,
                        7 => MachineSettings.ms_soft_max,
                        9 => new MainWindow.Point6(MachineSettings.ms_backlash),
                        _ => new MainWindow.Point6(),
                    };
                    if(col >= 1 && col <= 6){
                        if(row > 1){
                            // The format shows at least three and at most six decimals: 2.5 gives
                            // "2.500" and 1.23456789 gives "1.234568".
                            textBox.Text = ary[col-1].ToString("0.000###", ic);
                        }else{
                            int axisNumber = (int)MachineSettings.ms_axis_assignments[col-1];
                            textBox.Text = GetAxisName(axisNumber);
                        }//if(row > 1)
                    }//if(col >= 1 && col <= 6)
                }else if(child is Border border){
                    if(border.Child is not CheckBox checkbox) continue;
                    int col = Grid.GetColumn(border);
                    // A direction box is checked exactly when the stored factor is negative; the
                    // backlash checkbox is left out because its state comes from
                    // enable_backlash_compensation.
                    if(checkbox != Backlash_CheckBox && col >= 1 && col <= 6) checkbox.IsChecked = (MachineSettings.ms_dir_inv[col-1] < 0.0);
                }//if(child is Border border)
            }//foreach(var child in SettingsGrid.Children)
        }//UpdateFields()

        public static string GetAxisName(int axisNumber){
            return axisNumber switch{
                0 => "—",  // Not assigned
                1 => "X",  // X axis
                2 => "Y",  // Y axis
                3 => "Z",  // Z axis
                4 => "A",  // A axis
                5 => "B",  // B axis
                6 => "C",  // C axis
                _ => "Invalid", // Default case for any other number
            };
        }//GetAxisName()

        /// <summary>
        /// Each left click moves the column's assignment one step through 0..6 and wraps around: 2
        /// (Y) becomes 3 (Z), and 6 (C) becomes 7 % 7 = 0, unassigned. The new value is stored
        /// immediately.
        /// </summary>
        void AxisAssignment_Click(object sender, MouseButtonEventArgs e){
            if(e.LeftButton == MouseButtonState.Pressed){
                if (sender is TextBox textBox){
                    int col = Grid.GetColumn(textBox);
                    int axisNumber = ((int)MachineSettings.ms_axis_assignments.GetElm(col-1) + 1) % 7;
                    MachineSettings.ms_axis_assignments.SetVal(axisNumber, col-1);
                    textBox.Text = GetAxisName(axisNumber);
                }
            }
        }//AxisAssignment_Click()

        /// <summary>
        /// Only the row 9 backlash text boxes are enabled or disabled; their values are still
        /// parsed and stored on unload either way.
        /// </summary>
        void UpdateBacklashFieldsState(bool is_enabled){
            foreach(var textBox in SettingsGrid.Children.OfType<TextBox>().Where(tb => Grid.GetRow(tb) == 9)){
                textBox.IsEnabled = is_enabled;
            }
        }//UpdateBacklashFieldsState()
}}//namespace

/// map of indices to variables:
/// SettingsGrid rows
/// row:0 Nr.:           N/A       N/A       N/A       N/A       N/A       N/A
/// row:1 Axis:         ms_axis_assignments[]
/// row:2 Pulses/Unit:  ms_pulses[]
/// row:3 Direction:    ms_dir_inv[]
/// row:4 Speed:        ms_speed[]
/// row:5 Acceleration: ms_acc[]
/// row:6 Soft Min:     ms_soft_min[]
/// row:7 Soft Max:     ms_soft_max[]
/// row:8 Referencing:  N/A       N/A       N/A       N/A       N/A       N/A
/// row:9 Backlash:     ms_backlash[]
