/*
 * Mirrors the handwheel settings held in MachineSettings into six checkboxes and three step text
 * boxes when the page loads. It copies them back whenever a checkbox is toggled, a step box loses
 * focus or the page unloads. Every copy-back is followed by SendMPGSettings on the active
 * controller, so the controller gets the values just written. Step text is filtered on each
 * keystroke and reformatted on focus loss. Writing to disk is queued on the dispatcher rather than
 * done inline.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    public partial class SettingsMPG : Page
    {
        public SettingsMPG()
        {
            InitializeComponent();
        }

        // PAGE

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettingsToControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveSettingsFromControls();
            // Settings are copied back first so the controller is sent the values shown on the
            // page.
            MainWindow.active_controller.SendMPGSettings();
        }

        private void LoadSettingsToControls()
        {
            // TurnOn/Off CheckBoxes
            MPG_Enabled.IsChecked = MachineSettings.mpg_enabled;
            Reset_Enabled.IsChecked = MachineSettings.reset_enabled;
            Reset_Inverted.IsChecked = MachineSettings.reset_inverted;
            Axis_5_Enabled.IsChecked = MachineSettings.axis_5_enabled;
            Axis_6_Enabled.IsChecked = MachineSettings.axis_6_enabled;
            MPG_Inverted.IsChecked = MachineSettings.mpg_inverted;

            // Steps
            X1_Step.Text = MachineSettings.x1_step.ToString("0.00####", CultureInfo.InvariantCulture);
            X10_Step.Text = MachineSettings.x10_step.ToString("0.00####", CultureInfo.InvariantCulture);
            X100_Step.Text = MachineSettings.x100_step.ToString("0.00####", CultureInfo.InvariantCulture);
        }

        private void SaveSettingsFromControls()
        {
            // TurnOn/Off CheckBoxes
            MachineSettings.mpg_enabled = MPG_Enabled.IsChecked ?? false;
            MachineSettings.reset_enabled = Reset_Enabled.IsChecked ?? false;
            MachineSettings.reset_inverted = Reset_Inverted.IsChecked ?? false;
            MachineSettings.axis_5_enabled = Axis_5_Enabled.IsChecked ?? false;
            MachineSettings.axis_6_enabled = Axis_6_Enabled.IsChecked ?? false;
            MachineSettings.mpg_inverted = MPG_Inverted.IsChecked ?? false;

            // Steps fields parsing
            float value;
            // Text that fails to parse leaves the stored step unchanged, whereas Step_TB_LostFocus
            // turns it into 0.
            if (float.TryParse(X1_Step.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                MachineSettings.x1_step = value;

            if (float.TryParse(X10_Step.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                MachineSettings.x10_step = value;

            if (float.TryParse(X100_Step.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                MachineSettings.x100_step = value;

            // Writing to disk is queued to run after the current handler returns.
            Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);
        }



        // EVENTS

        // Custom Checkbox Events

        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The checkboxes are not hit-test visible, so the surrounding Border takes the click.
            // It flips the checkbox here, then saves and sends at once.
            if (e.LeftButton == MouseButtonState.Pressed)
                if (sender is Border b)
                    if (b.Child is CheckBox cb)
                    {
                        // change CheckBox state
                        cb.IsChecked = !cb.IsChecked;
                        SaveSettingsFromControls();

                        MainWindow.active_controller.SendMPGSettings();
                    }
        }

        // Clean Up and validate text in numeric fields á la WPG

        private void Step_TB_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Unparsable text becomes 0 and is shown as 0.00, while 2.5 becomes 2.50.
                float value = float.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
                tb.Text = value.ToString("0.00####", CultureInfo.InvariantCulture);
            }

            // Losing focus on any one step box saves and sends all settings, not just this field.
            SaveSettingsFromControls();
            MainWindow.active_controller.SendMPGSettings();
        }

        // Select All in TBs on doubleclicking
        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            tb.SelectAll();
        }

        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // When cleaning shortens the text, the caret moves back by the same amount, clamped at
            // 0. For example, five characters with the caret at 4, cleaned to four, leave it at 3.
            string cleaned = Formatter.Clean_FPText(tb.Text);
            int delta = cleaned.Length - tb.Text.Length;
            int caret = Math.Max(0, tb.CaretIndex + delta);

            tb.Text = cleaned;
            tb.CaretIndex = caret;
        }
    }
}
