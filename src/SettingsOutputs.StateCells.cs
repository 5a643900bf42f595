/*
 * Renders a state cell in the status column: the text and foreground colour follow a channel's
 * live state, with a third "---" form for outputs that have no usable channel.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace PathMaster
{
    public partial class SettingsOutputs : Page
    {
        internal static void SetChannelState(TextBox stateTextBox, bool state)
        {
            if (state)
            {
                stateTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xB7, 0x00));
                stateTextBox.Text = "Активен";
            }
            else
            {
                stateTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0x45, 0x5D, 0x73));
                stateTextBox.Text = "Неактивен";
            }
        }

        /// <summary>
        /// Math.Abs drops the inversion sign, so -3 and 3 both read output_states[3]; only 1 to
        /// MAX_OUTPUT index the array, so 0 (unassigned) or any larger value shows "---" instead.
        /// </summary>
        internal static void SetOutputState(TextBox stateTextBox, int outputNumber)
        {
            outputNumber = Math.Abs(outputNumber);

            if (outputNumber > 0 && outputNumber <= MAX_OUTPUT)
            {
                if (RemoteController.output_states[outputNumber])
                {
                    stateTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xB7, 0x00));
                    stateTextBox.Text = "Активен";
                }
                else
                {
                    stateTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0x45, 0x5D, 0x73));
                    stateTextBox.Text = "Неактивен";
                }
            }
            else
            {
                stateTextBox.Foreground = new SolidColorBrush(Color.FromRgb(0x45, 0x5D, 0x73));
                stateTextBox.Text = "---";
            }
        }
    }
}
