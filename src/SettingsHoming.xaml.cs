/*
 * Shows and edits the homing settings for six axes held in MachineSettings, one grid row per
 * setting and one column per axis. Page_Loaded fills every text box through UpdateFields.
 * TB_Text_Changed filters typed text, and clicking a row 1 box cycles that axis's search
 * direction. Page_Unloaded parses the boxes back into the shared settings, refreshes the main
 * window, queues the save and flags the settings for sending, so edits only take effect when the
 * page is left.
 */
#pragma warning disable CA1416 // Этот вызов пакета является неподдерживаемым в текущей ОС.

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    /// <summary>
    ///     Содержит методы для получения настроек станка
    /// </summary>
    public partial class SettingsHoming : Page
    {
        public SettingsHoming()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Used for both parsing and formatting so the decimal point is always '.', whatever the
        /// system locale is.
        /// </summary>
        private readonly CultureInfo ic = CultureInfo.InvariantCulture;

        /// <summary>
        /// Получает на входе строку с упрощённым обозначением положительного или отрицательного направления оси
        /// </summary>
        /// <param name="s">Принятая строка</param>
        /// <param name="result">Выходное число, равное положительной единице для положительного направления, отрицательной — для отрицательного и нулю — в остальных случаях</param>
        /// <returns>Всегда возвращает истину</returns>
        private static bool TryParsePosNeg(string s, out double result)
        {
            // '>' is tested before '<', so a text holding both counts as positive. The three
            // strings written by UpdateFields and SD_TextBox_MouseDown map back to +1, -1 and 0.
            if (s.Contains('>', StringComparison.CurrentCultureIgnoreCase))
            {
                result = 1;
                return true;
            }
            if (s.Contains('<', StringComparison.CurrentCultureIgnoreCase))
            {
                result = -1;
                return true;
            }
            result = 0;
            return true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateFields();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Rows and columns come from each box's Grid placement. Columns 1–6 map to X, Y, Z, A,
            // B and C, and every text box row in the XAML has its own case below.
            foreach(TextBox tb in SettingsGrid.Children.OfType<TextBox>())
            {
                int row = (int)tb.GetValue(Grid.RowProperty);
                int col = (int)tb.GetValue(Grid.ColumnProperty);
                bool parsed = false;
                double res = 0.0;
                // Direction always parses, because unknown text becomes 0. In the other rows a
                // value that fails to parse leaves the stored field unchanged.
                if(row == 1) parsed = TryParsePosNeg(tb.Text, out res);
                if(row != 1) parsed = double.TryParse(Formatter.Clean_FPText(tb.Text), NumberStyles.Float, ic, out res);
                // Row 2 is shown as a percent but stored as a fraction, so 50 becomes 0.5. This is
                // the inverse of the ×100 in UpdateFields.
                if(row == 2) res /= 100;
                // The target is taken by ref so that the assignments below write straight into the
                // MachineSettings field and not into a copy.
                ref MainWindow.Point6 point = ref MachineSettings.ms_pulses;
                switch (row)
                {
                    case 1: point = ref MachineSettings.ms_search_dir; break;
                    case 2: point = ref MachineSettings.ms_first_search_percent; break;
                    case 3: point = ref MachineSettings.ms_second_search_speed; break;
                    case 4: point = ref MachineSettings.ms_sensors_pos; break;
                    case 6: point = ref MachineSettings.ms_g28; break;
                    case 7: point = ref MachineSettings.ms_g30; break;
                    case 8: point = ref MachineSettings.ms_g92_offset; break;
                }
                if(parsed)
                    switch (col)
                    {
                        case 1:
                            point.X = res;
                            break;
                        case 2:
                            point.Y = res;
                            break;
                        case 3:
                            point.Z = res;
                            break;
                        case 4:
                            point.A = res;
                            break;
                        case 5:
                            point.B = res;
                            break;
                        case 6:
                            point.C = res;
                            break;
                    }
            }
            // If no radio button is checked, the earlier sequence value is kept.
            if(RB_Z_XYABC.IsChecked.GetValueOrDefault())
                MachineSettings.home_search_sequence = 1;
            if(RB_Z_XY_ABC.IsChecked.GetValueOrDefault())
                MachineSettings.home_search_sequence = 2;
            if(RB_Z_X_Y_A_B_C.IsChecked.GetValueOrDefault())
                MachineSettings.home_search_sequence = 3;
            if(RB_XYZABC.IsChecked.GetValueOrDefault())
                MachineSettings.home_search_sequence = 4;
            MachineSettings.home_after_power_on = HomeAfterPowerOn_CB.IsChecked.GetValueOrDefault();
            UI.UpdateCoords();
            UI.UpdateActGCodes();
            UI.UpdateGrayButtons();
            UI.UpdateStatusLine();
            MainWindow.Update3D();
            // The save is queued on the dispatcher, so it runs after this handler returns rather
            // than during unload.
            Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);
            MainWindow.need_to_send_settings = true;
        }

        private void SD_TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton != MouseButtonState.Pressed || sender is not TextBox tb) return;
            TryParsePosNeg(tb.Text, out double res);
            // Each click moves the direction one step: off to negative, negative to positive,
            // positive back to off.
            if(res == 0) tb.Text = "−  <−  +";
            if(res < 0) tb.Text = "−  −>  +";
            if(res > 0) tb.Text = "—";
            int col = (int)tb.GetValue(Grid.ColumnProperty);
            foreach(TextBox textBox in SettingsGrid.Children.OfType<TextBox>())
            {
                int row = (int)textBox.GetValue(Grid.RowProperty);
                int lcol = (int)textBox.GetValue(Grid.ColumnProperty);
                // The speed and sensor boxes in rows 2–4 of the same column are usable only while
                // that axis has a direction. The clicked box's new text is parsed again for this
                // check.
                if(row is >= 2 and <= 4 && lcol == col)
                {
                    TryParsePosNeg(tb.Text, out res);
                    textBox.IsEnabled = res != 0;
                }
            }
        }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if(sender is not TextBox tb)
                return;
            tb.SelectAll();
        }

        private void TB_Text_Changed(object sender, TextChangedEventArgs e)
        {
            if(sender is not TextBox tb)
                return;
            int row = (int)tb.GetValue(Grid.RowProperty);
            switch (row)
            {
                case 1:
                // Direction boxes hold arrow text, and row 5 has no boxes, so neither goes through
                // the number cleaners.
                case 5: return;
            }
            string s = row == 2 ? Formatter.Clean_PercentText(tb.Text) : Formatter.Clean_FPText(tb.Text);
            // The caret moves left by the number of characters the cleaner removed, and it never
            // goes below 0. For example, with a caret at 4 and a 6-character text cleaned to 5
            // characters, the caret goes to 3.
            int cindex = Math.Max(0, tb.CaretIndex + s.Length - tb.Text.Length);
            // Setting Text raises TextChanged again, and this handler then runs on the cleaned
            // text.
            tb.Text = s;
            tb.CaretIndex = cindex;
        }

        private void UpdateFields()
        {
            foreach(TextBox tb in SettingsGrid.Children.OfType<TextBox>())
            {
                int row = (int)tb.GetValue(Grid.RowProperty);
                int col = (int)tb.GetValue(Grid.ColumnProperty);
                MainWindow.Point6 point = new();
                double res = 0.0;
                point = row switch
                {
                    1 => MachineSettings.ms_search_dir,
                    2 => MachineSettings.ms_first_search_percent,
                    3 => MachineSettings.ms_second_search_speed,
                    4 => MachineSettings.ms_sensors_pos,
                    6 => MachineSettings.ms_g28,
                    7 => MachineSettings.ms_g30,
                    8 => MachineSettings.ms_g92_offset,
                    _ => new()
                };
                // Column 0 holds only labels, and unmatched columns read as 0.
                res = col switch
                {
                    1 => point.X,
                    2 => point.Y,
                    3 => point.Z,
                    4 => point.A,
                    5 => point.B,
                    6 => point.C,
                    _ => 0
                };
                string s = string.Empty;
                switch (row)
                {
                    case 1:
                        if(res > 0) s = "−  −>  +";
                        if(res < 0) s = "−  <−  +";
                        if(res == 0) s = "—";
                        break;
                    case 2:
                        // A stored fraction of 0.12345 is shown as "12.345%", and 0.5 as "50.0%".
                        s = (res * 100).ToString("0.0##", ic) + "%";
                        break;
                    default:
                        // Shows at least three decimals: 12.5 becomes "12.500".
                        s = res.ToString("0.000###", ic);
                        break;
                }
                // This assignment also passes through TB_Text_Changed, which cleans the text.
                tb.Text = s;
                if(row is >= 2 and <= 4)
                    tb.IsEnabled = MachineSettings.ms_search_dir.GetElm(col - 1) != 0;
            }
            // A stored sequence outside 1–4 leaves every radio button unchecked.
            RB_Z_XYABC.IsChecked = MachineSettings.home_search_sequence == 1;
            RB_Z_XY_ABC.IsChecked = MachineSettings.home_search_sequence == 2;
            RB_Z_X_Y_A_B_C.IsChecked = MachineSettings.home_search_sequence == 3;
            RB_XYZABC.IsChecked = MachineSettings.home_search_sequence == 4;
            HomeAfterPowerOn_CB.IsChecked = MachineSettings.home_after_power_on;
        }

        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton != MouseButtonState.Pressed || sender is not Border B || B.Child is not CheckBox CB) return;
            // The lifted '!' keeps a null IsChecked as null.
            CB.IsChecked = !CB.IsChecked;
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton != MouseButtonState.Pressed) return;
            // Clicking the label text toggles the checkbox in the same way as clicking its border.
            HomeAfterPowerOn_CB.IsChecked = !HomeAfterPowerOn_CB.IsChecked;
        }
    }
}
#pragma warning restore CA1416 // Этот вызов пакета является неподдерживаемым в текущей ОС.
