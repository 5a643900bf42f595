/*
 * Sends a firmware image to the controller: the file that comes with the program or one the user
 * picks. The update itself runs in RemoteController's update mode; this window starts it, shows
 * its progress and, once the controller has taken the image, records which program, file and
 * firmware the controller now matches so that FirmwareManager's check passes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace PathMaster
{
    public partial class UpdateWindow : Window
    {
        private readonly RemoteController controller;

        public string? selected_file_path;

        public UpdateWindow(RemoteController controller)
        {
            InitializeComponent();
            this.controller = controller;
            selected_file_path = GetFirmwareFilePath();
            File_TB.Text = selected_file_path ?? string.Empty;
        }

        /// <summary>
        /// The firmware file shipped beside the program (firmware.bin), or null when there is none.
        /// </summary>
        public static string? GetFirmwareFilePath()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "firmware.bin");
            return File.Exists(path) ? path : null;
        }

        private void Browse_BtnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                CheckFileExists = true,
                Filter = "Firmware |*.bin|All files |*.*"
            };
            if (dialog.ShowDialog(this) == true)
            {
                selected_file_path = dialog.FileName;
                File_TB.Text = selected_file_path;
            }
        }

        /// <summary>
        /// Public so that FirmwareManager can start an update without showing the window.
        /// </summary>
        public async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            string? path = selected_file_path;
            if (controller.update || path == null || !File.Exists(path))
                return;
            if (!controller.Connected())
            {
                Status_TB.Text = "The controller is not connected";
                return;
            }

            UpdateButton.IsEnabled = false;
            Status_TB.Text = "Updating...";
            controller.StartUpdate(File.ReadAllBytes(path));
            while (controller.update)
            {
                Update_PB.Value = controller.update_progress;
                await Task.Delay(100);
            }
            Update_PB.Value = controller.update_progress;

            if (controller.update_ok)
            {
                MachineSettings.last_program_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
                MachineSettings.last_firmware_file_hash = FirmwareManager.CalculateFileHash(path);
                MachineSettings.last_firmware_name = controller.GetCurrentFirmwareName();
                MachineSettings.SaveMachineSettings();
                Status_TB.Text = "The firmware is updated";
            }
            else
            {
                Status_TB.Text = "The update failed";
            }
            UpdateButton.IsEnabled = true;
        }
    }
}
