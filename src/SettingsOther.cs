/*
 * Shows the file list filter, the external editor path and the settings folder, and writes the
 * filter and editor back to MachineSettings when the page unloads. Changing the radio buttons
 * applies the filter choice and refreshes the left panel at once. The extension text and editor
 * path take effect only on unload, which also refreshes the 3D view, queues a save and flags the
 * settings for sending.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PathMaster
{
    public partial class SettingsOther : Page
    {
        public SettingsOther()
        {
            InitializeComponent();
        }

        // PAGE

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting the radio buttons here fires RB_Checked for whichever one becomes checked,
            // which writes show_all_files and refreshes the left panel.
            Update_RB_and_Fields();
            ExtEditor_TB.Text = MachineSettings.external_editor;

            // This is the same folder that SettingsFolder_Click opens.
            string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "PathMaster CNC");

            // Two runs let the caption and the path be drawn in different colours.
            TextBlock pathText = new();
            pathText.Inlines.Add(new Run("Папка настроек программы: ") { Foreground = Brushes.Silver });
            pathText.Inlines.Add(new Run(path) { Foreground = Brushes.White });

            SettingsFolder_Label.Content = pathText; 
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            MachineSettings.show_all_files = AllFiles_RB.IsChecked ?? true;
            MachineSettings.SetExtensionsFromString(ExtFilter_TB.Text);
            // The editor is kept only if it is notepad.exe in any letter case or an existing file.
            // An empty or missing path falls back to notepad.exe.
            string editor = ExtEditor_TB.Text?.Trim();
            MachineSettings.external_editor = editor != null &&
                (editor.Equals("notepad.exe", StringComparison.OrdinalIgnoreCase) || File.Exists(editor))
                ? editor
                : "notepad.exe";

            MainWindow.Update3D();

            Dispatcher.BeginInvoke(MachineSettings.SaveMachineSettings);
            // This page only raises a flag for sending, whereas the handwheel page calls the
            // controller directly.
            MainWindow.need_to_send_settings = true;
            UI.UpdateLeftPanel();
        }

        private void SelectEditor_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles)
            };
            // A cancelled dialog leaves the text as it was, and the chosen path is checked only on
            // unload.
            if (dialog.ShowDialog() == true)
                ExtEditor_TB.Text = dialog.FileName;
        }



        // EVENTS

        // Control Update

        private void Update_RB_and_Fields()
        {
            AllFiles_RB.IsChecked = MachineSettings.show_all_files;
            GCodeFiles_RB.IsChecked = !MachineSettings.show_all_files;
            ExtFilter_TB.Text = MachineSettings.GetFormattedExtensions();
            UpdateTB();
        }

        private void UpdateTB()
        {
            // The null checks let this run even if the border or radio button is not assigned yet.
            if (ExtFilter_TB_Border != null)
                if (GCodeFiles_RB?.IsChecked == true)
                {
                    ExtFilter_TB_Border.Opacity = 1.0;
                    ExtFilter_TB_Border.IsEnabled = true;
                }
                else
                {
                    // With all files shown, the extension filter is dimmed and disabled.
                    ExtFilter_TB_Border.Opacity = 0.5;
                    ExtFilter_TB_Border.IsEnabled = false;
                }
        }


        // Select All in TBs on doubleclicking
        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            tb.SelectAll();
        }

        // Radiobutton change
        private void RB_Checked(object sender, RoutedEventArgs e)
        {
            UpdateTB();

            // Both radio buttons share this handler, which always reads AllFiles_RB. A null state
            // counts as showing all files.
            MachineSettings.show_all_files = AllFiles_RB.IsChecked ?? true;
            UI.UpdateLeftPanel();
        }

        // Open settings folder
        private void SettingsFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "PathMaster CNC");
            // The folder is created first so Explorer is given an existing folder.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            Process.Start("explorer.exe", folder);
        }
    }
}
