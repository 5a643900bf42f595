/*
 * Edits the output-channel settings: each signal is stored in MachineSettings as one signed int
 * whose magnitude is the channel number (1 to MAX_OUTPUT, 0 meaning unassigned) and whose sign
 * carries the inversion flag. On load the page splits those ints into a number box and an
 * inversion checkbox, then asks the controller for I/O states, and UpdateOutputStates paints the
 * state column from them. Every focus loss or inversion click packs the controls back, queues a
 * settings save and sends the I/O settings to the controller, and unloading the page saves again
 * and flags the settings for sending.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PathMaster
{
    public partial class SettingsOutputs : Page
    {
        /// <summary>
        /// Highest channel number accepted; ParseIntSetting clamps to it and SetOutputState uses it
        /// as the upper index bound into output_states.
        /// </summary>
        private const int MAX_OUTPUT = 12;

        public SettingsOutputs()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettingsToControls();
            MainWindow.active_controller.RequestIOStates();
        }

        /// <summary>
        /// The XYZABC enable has no configurable number and always reads channel 0, while the other
        /// rows look up the channel held in their setting, with its sign ignored.
        /// </summary>
        public void UpdateOutputStates()
        {
            SetChannelState(Enable_XYZABC_State, RemoteController.output_states[0]);

            SetOutputState(Enable_1_State, MachineSettings.enable_1_output);
            SetOutputState(Enable_2_State, MachineSettings.enable_2_output);
            SetOutputState(Enable_3_State, MachineSettings.enable_3_output);
            SetOutputState(M03_Out_State, MachineSettings.m03_output);
            SetOutputState(M04_Out_State, MachineSettings.m04_output);
            SetOutputState(M03_M04_Out_State, MachineSettings.m03_m04_output);
            SetOutputState(M07_Out_State, MachineSettings.m07_output);
            SetOutputState(M08_Out_State, MachineSettings.m08_output);
        }

        /// <summary>
        /// Leaving the page commits whatever the controls hold, even an edit whose LostFocus never
        /// fired.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            SaveSettingsFromControls();
            MainWindow.Update3D();
            MainWindow.need_to_send_settings = true;
        }

        private void LoadSettingsToControls()
        {
            SetOutputControl(Enable_1_Out_Num, Enable_1_Inversion, MachineSettings.enable_1_output);
            SetOutputControl(Enable_2_Out_Num, Enable_2_Inversion, MachineSettings.enable_2_output);
            SetOutputControl(Enable_3_Out_Num, Enable_3_Inversion, MachineSettings.enable_3_output);
            SetOutputControl(M03_Out_Num, M03_Inversion, MachineSettings.m03_output);
            SetOutputControl(M04_Out_Num, M04_Inversion, MachineSettings.m04_output);
            SetOutputControl(M03_M04_Out_Num, M03_M04_Inversion, MachineSettings.m03_m04_output);
            SetOutputControl(M07_Out_Num, M07_Inversion, MachineSettings.m07_output);
            SetOutputControl(M08_Out_Num, M08_Inversion, MachineSettings.m08_output);

            // Only the sign of this setting is read here; the save side writes -100 or 100.
            Enable_XYZABC_Inversion.IsChecked = MachineSettings.enable_xyzabc_inversion < 0;
        }

        private void SaveSettingsFromControls()
        {
            MachineSettings.enable_1_output = GetOutputValue(Enable_1_Out_Num, Enable_1_Inversion);
            MachineSettings.enable_2_output = GetOutputValue(Enable_2_Out_Num, Enable_2_Inversion);
            MachineSettings.enable_3_output = GetOutputValue(Enable_3_Out_Num, Enable_3_Inversion);
            MachineSettings.m03_output = GetOutputValue(M03_Out_Num, M03_Inversion);
            MachineSettings.m04_output = GetOutputValue(M04_Out_Num, M04_Inversion);
            MachineSettings.m03_m04_output = GetOutputValue(M03_M04_Out_Num, M03_M04_Inversion);
            MachineSettings.m07_output = GetOutputValue(M07_Out_Num, M07_Inversion);
            MachineSettings.m08_output = GetOutputValue(M08_Out_Num, M08_Inversion);

            MachineSettings.enable_xyzabc_inversion = Enable_XYZABC_Inversion.IsChecked == true ? -100 : 100;

            // BeginInvoke queues the file save to run after the current handler finishes rather
            // than inside it.
            Dispatcher.BeginInvoke(new Action(() => MachineSettings.SaveMachineSettings()));
        }

        /// <summary>
        /// Inverse of GetOutputValue: -5 shows "5" with inversion checked, 5 shows "5" unchecked,
        /// and 0 leaves the box empty and unchecked.
        /// </summary>
        private static void SetOutputControl(TextBox textBox, CheckBox checkBox, int value)
        {
            var outputNumber = Math.Abs(value);
            textBox.Text = outputNumber > 0 ? outputNumber.ToString(CultureInfo.InvariantCulture) : string.Empty;
            checkBox.IsChecked = value < 0 && outputNumber > 0;
        }

        private void OutputNum_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Normalises the typed text: "20" becomes "12", while "0", empty or unparsable
                // text empties the box.
                var outputNumber = ParseIntSetting(textBox.Text);
                textBox.Text = outputNumber > 0 ? outputNumber.ToString(CultureInfo.InvariantCulture) : string.Empty;

                // Pairing relies on the naming convention X_Out_Num to X_Inversion; the flag is
                // cleared when no channel is set, so an unassigned output never keeps an
                // inversion.
                var inversionName = textBox.Name.Replace("_Out_Num", "_Inversion");
                if (FindName(inversionName) is CheckBox inversionCheckBox)
                    inversionCheckBox.IsChecked = outputNumber > 0 && inversionCheckBox.IsChecked == true;
            }

            SaveSettingsFromControls();
            MainWindow.active_controller.SendIOSettings();
        }

        /// <summary>
        /// Packs number and flag into one int: text "5" with inversion checked gives -5; with no
        /// valid channel the result is 0 whatever the checkbox says.
        /// </summary>
        private static int GetOutputValue(TextBox textBox, CheckBox checkBox)
        {
            var outputNumber = ParseIntSetting(textBox.Text);
            return outputNumber > 0 && checkBox.IsChecked == true ? -outputNumber : outputNumber;
        }

        private static int ParseIntSetting(string value)
        {
            // Out-of-range values are clamped, not rejected: 15 becomes 12 and -3 becomes 0.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedValue))
                return Math.Max(0, Math.Min(MAX_OUTPUT, parsedValue));

            return 0;
        }

        private void TB_IntTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            var cleanedText = Formatter.Clean_IntText(textBox.Text);
            // Shifts the caret back by the number of removed characters: caret 3 in a 4-character
            // text cleaned to 3 characters lands at 2.
            var caretIndex = Math.Max(0, textBox.CaretIndex + cleanedText.Length - textBox.Text.Length);
            textBox.Text = cleanedText;
            textBox.CaretIndex = caretIndex;
        }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            textBox.SelectAll();
        }

        /// <summary>
        /// The checkboxes ignore hit tests, so the surrounding Border takes the click and decides
        /// whether the flag may toggle.
        /// </summary>
        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is Border border && border.Child is CheckBox checkBox)
                {
                    // Maps the checkbox to its number box by name; the XYZABC row's number box is
                    // unnamed, so FindName finds nothing there and the else branch toggles it
                    // without a channel check.
                    var outputTextBoxName = checkBox.Name.Replace("_Inversion", "_Out_Num");

                    if (FindName(outputTextBoxName) is TextBox outputTextBox)
                    {
                        // A row without a valid channel cannot be inverted; a click on it only
                        // forces the flag off.
                        if (ParseIntSetting(outputTextBox.Text) > 0)
                            checkBox.IsChecked = !checkBox.IsChecked;
                        else
                            checkBox.IsChecked = false;
                    }
                    else if (checkBox == Enable_XYZABC_Inversion)
                    {
                        checkBox.IsChecked = !checkBox.IsChecked;
                    }
                }
            }

            // Runs for any mouse button press, not just the left one, so settings are saved and
            // sent even when nothing toggled.
            SaveSettingsFromControls();
            MainWindow.active_controller.SendIOSettings();
        }
    }
}
