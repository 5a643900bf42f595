/*
 * Shows the spindle maximum speed, the start and stop times and the auto-start flag from
 * MachineSettings when the page loads, and writes them back when it unloads. After storing, it
 * refreshes the 3D view, queues a save on the dispatcher and marks the settings to be sent. The
 * numeric boxes are cleaned on every edit by Formatter.Clean_FPText.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    public partial class SettingsSpindle : Page
    {
        private static readonly System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;

        public SettingsSpindle() { InitializeComponent(); }

        private void Page_Loaded(object sender, RoutedEventArgs e) { Update_Fields(); }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            double val;
            // Each value is replaced only when its text parses; a field that does not parse leaves
            // the stored setting unchanged.
            if (double.TryParse(Max_RPM_TB.Text, NumberStyles.Float, ic, out val))
                MachineSettings.spindle_max_rpm = val;
            if (double.TryParse(Start_Time_TB.Text, NumberStyles.Float, ic, out val))
                MachineSettings.spindle_start_time = val;
            if (double.TryParse(Stop_Time_TB.Text, NumberStyles.Float, ic, out val))
                MachineSettings.spindle_stop_time = val;
            // An indeterminate (null) checkbox state is stored as false.
            MachineSettings.start_spindle = StartSpindle_ChB.IsChecked.GetValueOrDefault();

            MainWindow.Update3D();
            Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);

            MainWindow.need_to_send_settings = true;
        }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb)
                tb.SelectAll();
        }

        private void TB_FloatTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newText = Formatter.Clean_FPText(tb.Text);
                // The caret shifts left by the number of characters cleaning removed and never
                // goes below 0.
                int newCaret = Math.Max(0, tb.CaretIndex + newText.Length - tb.Text.Length);
                tb.Text = newText;
                tb.CaretIndex = newCaret;

            }
        }

        private void TB_IntTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newText = Formatter.Clean_IntText(tb.Text);
                int newCaret = Math.Max(0, tb.CaretIndex + newText.Length - tb.Text.Length);
                tb.Text = newText;
                tb.CaretIndex = newCaret;

            }
        }

        private void Update_Fields()
        {
            // Max RPM uses '0.###', so whole speeds show without decimals (12000 stays '12000'),
            // while the times use '0.0##' and always show one decimal (2 shows as '2.0').
            Max_RPM_TB.Text = MachineSettings.spindle_max_rpm.ToString("0.###", ic);
            Start_Time_TB.Text = MachineSettings.spindle_start_time.ToString("0.0##", ic);
            Stop_Time_TB.Text = MachineSettings.spindle_stop_time.ToString("0.0##", ic);
            StartSpindle_ChB.IsChecked = MachineSettings.start_spindle;
        }

        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Because the border has a transparent background, its whole area is hit-testable, so
            // a left press anywhere on it flips the checkbox; an indeterminate checkbox stays
            // indeterminate.
            if(e.LeftButton==MouseButtonState.Pressed)
            {
                if(sender is Border b)
                {
                    if(b.Child is CheckBox chb)
                    {
                        chb.IsChecked = chb.IsChecked == null ? null : !chb.IsChecked.Value;  
                    }
                }
            }
        }
    }
}
