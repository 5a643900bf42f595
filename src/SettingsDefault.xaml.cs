/*
 * Edits the machine's start-up defaults held in static MachineSettings fields. On load,
 * Update_RB_and_Fields copies those fields into the radio buttons and text boxes. While the page
 * is shown, the radio handlers enable each number box only when its option is chosen, and
 * TB_TextChanged cleans what is typed. On unload, Page_Unloaded reads every control back into
 * MachineSettings, refreshes the views, queues a save and flags the settings for sending, so
 * leaving the page is what commits the edits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Timers;
using System.Windows.Media.Effects;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;

namespace PathMaster
{
    /// <summary>
    /// Interaction logic for SettingsDefault.xaml
    /// </summary>
    public partial class SettingsDefault : Page
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal point both when values are formatted into the
        /// boxes and when they are parsed back, whatever the system locale.
        /// </summary>
        readonly CultureInfo ic = CultureInfo.InvariantCulture;

        public SettingsDefault()
        {
            InitializeComponent();
        }
        // -------------------------------------------------------------------------------
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Update_RB_and_Fields();
        }

        // -------------------------------------------------------------------------------
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            MachineSettings.set_def_f_val = Set_F_val.IsChecked.GetValueOrDefault();
            MachineSettings.set_100_fro = Set_100_FRO.IsChecked.GetValueOrDefault();
            // A value is replaced only when its text parses, so an empty or unparsable box keeps
            // the previous value.
            if (double.TryParse(F_val_TB.Text, NumberStyles.Float, ic, out double val)) MachineSettings.def_f_val = val;

            MachineSettings.set_def_s_val = Set_S_val.IsChecked.GetValueOrDefault();
            MachineSettings.set_100_sro = Set_100_SRO.IsChecked.GetValueOrDefault();
            if (double.TryParse(S_val_TB.Text, NumberStyles.Float, ic, out val)) MachineSettings.def_s_val = val;

            // Each pair maps to a code, and if neither button is checked the second code wins,
            // e.g. 21 for units.
            MachineSettings.def_g20_21 = G20.IsChecked.GetValueOrDefault() ? 20 : 21;
            MachineSettings.def_g90_91 = G90.IsChecked.GetValueOrDefault() ? 90 : 91;
            MachineSettings.def_g901_911_ijk = G90_1.IsChecked.GetValueOrDefault() ? 901 : 911;
            // Plane and offset change only when a button is checked, so with none checked the
            // stored value is kept.
            if (G17.IsChecked.GetValueOrDefault()) MachineSettings.def_g17_19 = 17;
            if (G18.IsChecked.GetValueOrDefault()) MachineSettings.def_g17_19 = 18;
            if (G19.IsChecked.GetValueOrDefault()) MachineSettings.def_g17_19 = 19;
            if (G53.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 53;
            if (G54.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 54;
            if (G55.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 55;
            if (G56.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 56;
            if (G57.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 57;
            if (G58.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 58;
            if (G59.IsChecked.GetValueOrDefault()) MachineSettings.def_offset = 59;
            if (GPX_RB.IsChecked.GetValueOrDefault())
            {
                // The P number is stored as 60 plus the number capped at 100: P5 gives 65, P250
                // gives 160, and a blank box parses to 0 and gives 60. Update_RB_and_Fields
                // subtracts the 60 again.
                int.TryParse(GPX_TB.Text, NumberStyles.Integer, ic, out int p_number);
                MachineSettings.def_offset = Math.Min(p_number, 100) + 60;
            }
            UI.UpdateCoords(); // Need to rebuild the coord control data
            UI.UpdateActGCodes(); 
            MainWindow.Update3D();

            // BeginInvoke queues the save to run after the current dispatcher work rather than
            // inside the unload handler.
            Dispatcher.BeginInvoke((Action)MachineSettings.SaveMachineSettings);
            MainWindow.need_to_send_settings = true;
        }


        // -------------------------------------------------------------------------------
        private void Radiobutton_Checked(object sender, RoutedEventArgs e)
        {
            // One handler serves every group, so any radio change re-evaluates the enabled state
            // of all three boxes.
            UpdateTB();
        }
        // -------------------------------------------------------------------------------
        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null) tb.SelectAll();
        }

        // -------------------------------------------------------------------------------
        private void TB_KeyDown(object sender, KeyEventArgs e)
        {
        }
        // -------------------------------------------------------------------------------
        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox t = (TextBox)sender;

            // GPX_TB takes the integer cleaner, while the feed and spindle boxes take the
            // floating-point one.
            string cleanText = sender == GPX_TB ? Formatter.Clean_IntText(t.Text) : Formatter.Clean_FPText(t.Text);

            // The caret moves left by as many characters as cleaning removed: with "12a3" and the
            // caret at 3, if cleaning gives "123" then 3 + 3 - 4 = 2 leaves the caret after "2".
            // Math.Max keeps it from going negative.
            int iPtr = Math.Max(0, t.CaretIndex + cleanText.Length - t.Text.Length);

            t.Text = cleanText;
            t.CaretIndex = iPtr;



        }
        // -------------------------------------------------------------------------------
        private void Update_RB_and_Fields()
        {
            // Feed rate
            Set_F_val.IsChecked = MachineSettings.set_def_f_val;
            // Both buttons of each pair are set, because clearing one button in a group does not
            // check the other.
            Saved_F_val.IsChecked = !MachineSettings.set_def_f_val; 
            Set_100_FRO.IsChecked = MachineSettings.set_100_fro;
            Saved_FRO.IsChecked = !MachineSettings.set_100_fro;
            // "0.###" shows at most three decimals and drops trailing zeros, so 1200.5 shows as
            // "1200.5".
            F_val_TB.Text = MachineSettings.def_f_val.ToString("0.###", ic);

            Set_S_val.IsChecked = MachineSettings.set_def_s_val;
            Saved_S_val.IsChecked = !MachineSettings.set_def_s_val;
            Set_100_SRO.IsChecked = MachineSettings.set_100_sro;
            Saved_SRO.IsChecked = !MachineSettings.set_100_sro;
            S_val_TB.Text = MachineSettings.def_s_val.ToString("0.###", ic);

            G20.IsChecked = (MachineSettings.def_g20_21 == 20);
            G21.IsChecked = (MachineSettings.def_g20_21 == 21);
            G90.IsChecked = (MachineSettings.def_g90_91 == 90);
            G91.IsChecked = (MachineSettings.def_g90_91 == 91);
            G90_1.IsChecked = (MachineSettings.def_g901_911_ijk == 901);
            G91_1.IsChecked = (MachineSettings.def_g901_911_ijk == 911);
            G17.IsChecked = (MachineSettings.def_g17_19 == 17);
            G18.IsChecked = (MachineSettings.def_g17_19 == 18);
            G19.IsChecked = (MachineSettings.def_g17_19 == 19);
            G53.IsChecked = (MachineSettings.def_offset == 53);
            G54.IsChecked = (MachineSettings.def_offset == 54);
            G55.IsChecked = (MachineSettings.def_offset == 55);
            G56.IsChecked = (MachineSettings.def_offset == 56);
            G57.IsChecked = (MachineSettings.def_offset == 57);
            G58.IsChecked = (MachineSettings.def_offset == 58);
            G59.IsChecked = (MachineSettings.def_offset == 59);

            // Values of 60 and up are P numbers; no G53–G59 button matched above, so this one is
            // checked. For values below 53, no offset button is checked and GPX_TB keeps its text.
            if (MachineSettings.def_offset > 59)
            {
                GPX_RB.IsChecked = true;
                GPX_TB.Text = (MachineSettings.def_offset - 60).ToString();
            }
            // The explicit call makes the box states match even when no Checked event fired, such
            // as when the buttons were already in their target state.
            UpdateTB();
        }
        // -------------------------------------------------------------------------------
        private void UpdateTB()
        {
            // The null checks let this run before the named controls are connected.
            if (GPX_TB_Border != null)
            {
                if (GPX_RB?.IsChecked == true)
                {
                    GPX_TB_Border.Opacity = 1.0;
                    GPX_TB_Border.IsEnabled = true;
                }
                else
                {
                    // Disabling the Border also disables the TextBox inside it, and half opacity
                    // shows it greyed out.
                    GPX_TB_Border.Opacity = 0.5;
                    GPX_TB_Border.IsEnabled = false;
                }
            }

            if (F_val_TB_Border != null)
            {
                if (Set_F_val?.IsChecked == true)
                {
                    F_val_TB_Border.Opacity = 1.0;
                    F_val_TB_Border.IsEnabled = true;
                }
                else
                {
                    F_val_TB_Border.Opacity = 0.5;
                    F_val_TB_Border.IsEnabled = false;
                }
            }

            if (S_val_TB_Border != null)
            {
                if (Set_S_val?.IsChecked == true)
                {
                    S_val_TB_Border.Opacity = 1.0;
                    S_val_TB_Border.IsEnabled = true;
                }
                else
                {
                    S_val_TB_Border.Opacity = 0.5;
                    S_val_TB_Border.IsEnabled = false;
                }
            }

        }
    }
}
