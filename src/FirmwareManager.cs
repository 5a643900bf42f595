/*
 * Decides whether the controller needs new firmware and, if so, drives a hidden update window
 * until the update ends. An update is flagged when the program version, the firmware file's MD5 or
 * the controller's reported firmware name differs from the values saved in MachineSettings;
 * is_updating keeps a second check from overlapping a running one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows;

namespace PathMaster 
{

public class FirmwareManager
{
    private RemoteController controller;
    private bool is_updating;
    private readonly object update_lock;

    public FirmwareManager(RemoteController controller)
    {
        this.controller = controller;
        update_lock = new object();
    }

    public async Task CheckAndUpdateFirmwareAsync()
    {
        if (!MachineSettings.auto_update_enabled || !controller.Connected())
        {
            return;
        }

        // Test and set happen under one lock so two concurrent callers cannot both pass; the
        // finally block clears the flag even if the update throws.
        lock (update_lock)
        {
            if (is_updating)
            {
                return; // Уже идет обновление
            }
            is_updating = true;
        }

        try
        {
            bool need_update = false;

            // 1. Подготовка к отправке файлов контроллеру
            string prog_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
            if (prog_version != MachineSettings.last_program_version)
            {
                need_update = true;
            }
            string? firmware_path = UpdateWindow.GetFirmwareFilePath();
            if (firmware_path != null)
            {
                string firmware_hash = CalculateFileHash(firmware_path);
                if (firmware_hash != MachineSettings.last_firmware_file_hash)
                {
                    need_update = true;
                }
            }

            // 2. Подготовка к проверке файлов в контроллере
            controller.RequestFirmwareName();
            
            // Ждем получения имени прошивки от контроллера
            for (int i = 0; i < 10; i++) // Таймаут 1 секунда
            {
                // Polls ten times 100 ms apart; if no name arrives in that time, the name check
                // adds nothing to need_update.
                string current_firmware = controller.GetCurrentFirmwareName();
                if (!string.IsNullOrEmpty(current_firmware))
                {                   
                    if (current_firmware != MachineSettings.last_firmware_name)
                    {
                        need_update = true;
                    }
                    break;
                }
                await Task.Delay(100);
            }
            // Without a firmware file nothing is sent, even when the version or name differs.
            if (need_update && firmware_path != null)
            {
                await UpdateFirmwareAsync(firmware_path);
            }
        }
        finally
        {
            is_updating = false;
        }
    }

    public bool CanOpenUpdateWindow()
    {
        return !is_updating;
    }

    public static string CalculateFileHash(string file_path)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(file_path);
        // Hex of the 16-byte digest with BitConverter's dashes removed, e.g. "0A-1B" becomes
        // "0A1B", giving 32 uppercase characters.
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
    }

    private async Task UpdateFirmwareAsync(string firmware_path)
    {
        MainWindow.update_window ??= new UpdateWindow(controller) { Visibility = Visibility.Hidden };
        UpdateWindow update_window = MainWindow.update_window;
        update_window.selected_file_path = firmware_path;
        // Calls the click handler directly so the update starts as if the button were pressed,
        // without showing the window.
        update_window.UpdateButton_Click(update_window.UpdateButton, new());

        // Waits as long as controller.update stays true, then closes the window and clears the shared
        // reference so the next update builds a fresh one.
        while (controller.update)
        {
            await Task.Delay(100);
        }
        update_window.Close();
        MainWindow.update_window = null;
    }
}
}
