/*
 * Loads the pause-action and safe-height settings from MachineSettings into two radio groups and
 * four numeric boxes when the page loads, and writes them back when it unloads. While the page is
 * shown, checking a radio button enables only the box for the chosen safe-height source, and every
 * edit passes through Formatter.Clean_FPText. On unload the values are stored first, then the 3D
 * view is refreshed, saving is queued on the dispatcher and MainWindow is flagged to send
 * settings.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    public partial class SettingsSafeZ : Page
    {
        /// <summary>
        /// All parsing and formatting uses the invariant culture, so the decimal separator is
        /// always '.' whatever the user's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;

        public SettingsSafeZ() { InitializeComponent(); }

        private void Page_Loaded(object sender, RoutedEventArgs e) { Update_RB_and_Fields(); }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Radio positions map to codes 1, 2 and 3; if no button in a group is checked, the
            // stored code keeps its previous value.
            if (Just_Pause.IsChecked == true) MachineSettings.pause_action = 1;
            if (Pause_Stop.IsChecked == true) MachineSettings.pause_action = 2;
            if (Pause_Stop_Raise.IsChecked == true) MachineSettings.pause_action =
               3;

            if (IAC_RB.IsChecked == true) MachineSettings.safe_z_sourcce = 1;
            if (IWC_RB.IsChecked == true) MachineSettings.safe_z_sourcce = 2;
            if (RA_RB.IsChecked == true) MachineSettings.safe_z_sourcce = 3;

            // A height is replaced only when its text parses; an empty or unparsable box leaves the
            // stored height unchanged.
            double val;
            if (double.TryParse(IAC_TB.Text, NumberStyles.Float, ic, out val)) MachineSettings.safe_z_mc = val;
            if (double.TryParse(IWC_TB.Text, NumberStyles.Float, ic, out val)) MachineSettings.safe_z_wc = val;
            if (double.TryParse(RA_TB.Text, NumberStyles.Float, ic, out val)) MachineSettings.safe_z_app = val;
            if (double.TryParse(MaxZ_TB.Text, NumberStyles.Float, ic, out val)) MachineSettings.safe_z_max = val;

            MainWindow.Update3D();

            // BeginInvoke queues the save to run on the dispatcher after this handler returns, so
            // it does not run inside the unload itself.
            this.Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);

            MainWindow.need_to_send_settings = true;
        }

        private void RB_Checked(object sender, RoutedEventArgs e) { UpdateTB(); }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb)
                tb.SelectAll();
        }

        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newText = Formatter.Clean_FPText(tb.Text);
                // The caret moves left by as many characters as cleaning removed, clamped at 0: a
                // caret at 4 in a 5-character text that loses one character ends up at 3.
                int newCaret = Math.Max(0, tb.CaretIndex + newText.Length - tb.Text.Length);
                tb.Text = newText;
                tb.CaretIndex = newCaret;

            }
        }

        private void Update_RB_and_Fields()
        {
            Just_Pause.IsChecked = MachineSettings.pause_action == 1;
            Pause_Stop.IsChecked = MachineSettings.pause_action == 2;
            Pause_Stop_Raise.IsChecked = MachineSettings.pause_action == 3;

            IAC_RB.IsChecked = MachineSettings.safe_z_sourcce == 1;
            IWC_RB.IsChecked = MachineSettings.safe_z_sourcce == 2;
            RA_RB.IsChecked = MachineSettings.safe_z_sourcce == 3;

            // '0.0##' shows at least one and at most three decimals: 5 appears as '5.0' and
            // 1.23456 as '1.235'.
            IAC_TB.Text = MachineSettings.safe_z_mc.ToString("0.0##", ic);
            IWC_TB.Text = MachineSettings.safe_z_wc.ToString("0.0##", ic);
            RA_TB.Text = MachineSettings.safe_z_app.ToString("0.0##", ic);
            MaxZ_TB.Text = MachineSettings.safe_z_max.ToString("0.0##", ic);
            // Runs after the radio values are set, so the enabled state of the boxes matches the
            // loaded source.
            UpdateTB();
        }

        private void UpdateTB()
        {
            // The null checks let this run even if a Checked event arrives before the named
            // elements are connected.
            if (IAC_TB_Border != null)
            {
                if (IAC_RB?.IsChecked == true)
                {
                    IAC_TB_Border.Opacity = 1;
                    IAC_TB_Border.IsEnabled = true;
                }
                else
                {
                    IAC_TB_Border.Opacity = 0.5;
                    IAC_TB_Border.IsEnabled = false;
                }
            }

            if (IWC_TB_Border != null)
            {
                if (IWC_RB?.IsChecked == true)
                {
                    IWC_TB_Border.Opacity = 1;
                    IWC_TB_Border.IsEnabled = true;
                }
                else
                {
                    IWC_TB_Border.Opacity = 0.5;
                    IWC_TB_Border.IsEnabled = false;
                }
            }

            if (RA_TB_Border != null)
            {
                if (RA_RB?.IsChecked == true)
                {
                    RA_TB_Border.Opacity = 1;
                    RA_TB_Border.IsEnabled = true;
                }
                else
                {
                    RA_TB_Border.Opacity = 0.5;
                    RA_TB_Border.IsEnabled = false;
                }
            }

            if (MaxZ_TB_Border != null)
            {
                // Max Z follows the inverse of the machine-coordinate choice: it is enabled for
                // the work-coordinate or relative source, and also when no source is checked.
                if (IAC_RB?.IsChecked != true)
                {
                    MaxZ_TB_Border.Opacity = 1;
                    MaxZ_TB_Border.IsEnabled = true;
                }
                else
                {
                    MaxZ_TB_Border.Opacity = 0.5;
                    MaxZ_TB_Border.IsEnabled = false;
                }
            }
        }
    }
}
