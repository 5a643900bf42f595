/*
 * Lets the user edit the Z sensor and tool sensor values held in MachineSettings. Whenever the
 * page is shown, Update_Fields copies those values into the controls. TB_TextChanged filters each
 * edit through Formatter.Clean_FPText. When the page is removed, Page_Unloaded parses the text
 * back, redraws the 3D view, queues a save and flags the settings for sending. Formatting and
 * parsing both use the invariant culture in ic, so the period written out is the one the parse
 * expects.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using static PathMaster.MainWindow;

namespace PathMaster
{
    public partial class SettingsToolSensors : Page
    {
        public SettingsToolSensors()
        {
            InitializeComponent();
        }


        #region Standard



        /// <summary>
        /// Runs every time the page enters the tree, not only the first time, so a page instance
        /// reused by SettingsWindow shows the current MachineSettings values instead of stale text.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Update_Fields();
        }

        /// <summary>
        /// Each box is written back only when its text parses, so an empty or unparsable box keeps
        /// the previous setting rather than zeroing it.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Get z_sensor settings
            if (double.TryParse(ZSSS_TB.Text, System.Globalization.NumberStyles.Float, ic, out double zsss))
            {
                MachineSettings.z_sensor_search_speed = zsss;
            }
            if (double.TryParse(ZST_TB.Text, System.Globalization.NumberStyles.Float, ic, out double zst))
            {
                MachineSettings.z_sensor_thickness = zst;
            }
            if (double.TryParse(SD_TB.Text, System.Globalization.NumberStyles.Float, ic, out double sd))
            {
                MachineSettings.z_sensor_search_dist = sd;
            }
            if (double.TryParse(LT_TB.Text, System.Globalization.NumberStyles.Float, ic, out double lt))
            {
                MachineSettings.z_sensor_lift_to = lt;
            }
            // Get tool sensor settings
            if (double.TryParse(ToolSensorZHeight_TB.Text, System.Globalization.NumberStyles.Float, ic, out double zh))
            {
                MachineSettings.tool_sensor_z_height = zh;
            }
            if (double.TryParse(ToolSensorSpeed_TB.Text, System.Globalization.NumberStyles.Float, ic, out double ss))
            {
                MachineSettings.tool_sensor_search_speed = ss;
            }
            // The position changes only when X, Y and Z all parse; if any one fails, none is
            // written. The values are narrowed to float, and the last three components are always
            // set to 0.
            if (double.TryParse(ToolSensorX_TB.Text, System.Globalization.NumberStyles.Float, ic, out double x) &&
                double.TryParse(ToolSensorY_TB.Text, System.Globalization.NumberStyles.Float, ic, out double y) &&
                double.TryParse(ToolSensorZ_TB.Text, System.Globalization.NumberStyles.Float, ic, out double z))
            {
                MachineSettings.tool_sensor_position = new Point6F((float)x, (float)y, (float)z, 0, 0, 0);
            }
            // A null check state is stored as false.
            MachineSettings.tool_sensor_show_in_3d = ToolSensorShow3D_CB.IsChecked.GetValueOrDefault();
            MachineSettings.tool_sensor_measure_after_m6 = ToolSensorMeasureAfterM6_CB.IsChecked.GetValueOrDefault();

            MainWindow.Update3D();
            // There seems to be a race condition here.
            // The window can close before it finishes saving.
            // Trying to delay it a little bit.
            Dispatcher.BeginInvoke((Action)MachineSettings.SaveMachineSettings);
            MainWindow.need_to_send_settings = true;
        }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }
            tb.SelectAll();
        }

        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }
            var cleanText = Formatter.Clean_FPText(tb.Text);
            // The caret moves back by as many characters as cleaning removed. For example, with
            // text of length 5, the caret at 4 and a cleaned length of 4, the caret goes to 3.
            // Math.Max keeps the result from going below 0.
            var fix_caret_position = Math.Max(0, tb.CaretIndex + cleanText.Length - tb.Text.Length);
            // Assigning Text resets the caret, so the caret position is computed before the
            // assignment and restored after it.
            tb.Text = cleanText;
            tb.CaretIndex = fix_caret_position;
        }

        private static readonly System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;

        private void Update_Fields()
        {
            // "0.0##" gives one to three decimals, rounding the rest: 12 shows as "12.0" and
            // 0.12345 as "0.123". Simply opening and leaving the page therefore stores the rounded
            // value.
            ZSSS_TB.Text = MachineSettings.z_sensor_search_speed.ToString("0.0##", ic);
            ZST_TB.Text = MachineSettings.z_sensor_thickness.ToString("0.0##", ic);
            SD_TB.Text = MachineSettings.z_sensor_search_dist.ToString("0.0##", ic);
            LT_TB.Text = MachineSettings.z_sensor_lift_to.ToString("0.0##", ic);
            ToolSensorZHeight_TB.Text = MachineSettings.tool_sensor_z_height.ToString("0.0##", ic);
            ToolSensorSpeed_TB.Text = MachineSettings.tool_sensor_search_speed.ToString("0.0##", ic);
            ToolSensorX_TB.Text = MachineSettings.tool_sensor_position.X.ToString("0.0##", ic);
            ToolSensorY_TB.Text = MachineSettings.tool_sensor_position.Y.ToString("0.0##", ic);
            ToolSensorZ_TB.Text = MachineSettings.tool_sensor_position.Z.ToString("0.0##", ic);
            ToolSensorShow3D_CB.IsChecked = MachineSettings.tool_sensor_show_in_3d;
            ToolSensorMeasureAfterM6_CB.IsChecked = MachineSettings.tool_sensor_measure_after_m6;
        }

        /// <summary>
        /// The check boxes are not hit-testable, so a left press anywhere on the border toggles
        /// them instead. The Transparent background is what lets the empty part of the border
        /// receive the press. Negating a null IsChecked leaves it null.
        /// </summary>
        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is Border border)
                {
                    if (border.Child is CheckBox checkBox)
                    {
                        checkBox.IsChecked = !checkBox.IsChecked;
                    }
                }
            }
        }

        private void Label_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Label label)
            {
                label.Opacity = 0.75;
            }
        }

        private void Label_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Label label)
            {
                label.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Opens page 2 of the host window, which LoadPage fills with SettingsHoming. Outside a
        /// SettingsWindow, nothing happens.
        /// </summary>
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Window.GetWindow(this) is SettingsWindow sw)
                {
                    sw.LoadPage(2);
                }
            }
        }

        #endregion Standard



    }
}
