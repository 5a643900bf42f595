/*
 * Stores operator settings in an INI file through the Windows profile API, and collects screen
 * refresh requests into one pass per timer tick. MachineSettings marks its public static fields
 * with SettingAttribute. Its static constructor registers each field's initial value with a
 * SettingsManager, which records the value's runtime type and reads or writes it through IniFile.
 * LoadMachineSettings parses the file into the manager and copies the results back into the
 * fields. SaveMachineSettings copies the fields into the manager and then writes them, so the
 * fields hold the live values and the file changes only on save. UI keeps the requested screen
 * areas in a set, and a dispatcher timer drains that set by calling the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace PathMaster
{
    /// <summary>
    /// Thin wrapper over the Windows private profile functions. Each call passes the file path
    /// again, so no handle is held between calls and Read sees what Write stored.
    /// </summary>
    class IniFile
    {
        /// <summary>
        /// Section used when a caller passes none. It is the assembly name, or an empty string if
        /// the name is missing.
        /// </summary>
        readonly string EXE = Assembly.GetExecutingAssembly().GetName().Name ?? string.Empty;
        /// <summary>
        /// Absolute path, resolved once in the constructor, so later changes of the current
        /// directory do not move the file.
        /// </summary>
        readonly string ini_path;

        /// <summary>
        /// Size in characters of the buffer that Read hands to GetPrivateProfileString. A stored
        /// value longer than the buffer comes back cut to fit it.
        /// </summary>
        private const int MAX_PATH = 255;
        /// <summary>
        /// Returned by Read for a missing key, which is why KeyExists treats an empty result as
        /// absent.
        /// </summary>
        private const string DEFAULT_VALUE = "";

        /// <summary>
        /// With no path, the file is the assembly name plus ".ini" in the current directory. The
        /// AppData folder is created first because the MachineSettings file lives inside it. An
        /// empty file is created when none exists, and an existing file is left untouched.
        /// </summary>
        public IniFile(string? IniPath = null)
        {
            ini_path = new FileInfo(IniPath ?? EXE + ".ini").FullName;
            EnsureDirectoryExists();

            if (!File.Exists(ini_path))
            {
                // Close releases the handle at once, so the profile functions can open the file
                // later.
                File.Create(ini_path).Close();
            }
        }

        /// <summary>
        /// Creates only the fixed "PathMaster CNC" folder under the roaming application data
        /// folder, not the folder of the given path. Does nothing when that folder already exists.
        /// </summary>
        public static void EnsureDirectoryExists()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PathMaster CNC");

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }

        /// <summary>
        /// Called with a null value it removes the key, and with a null key it removes the whole
        /// section; DeleteKey and DeleteSection rely on that.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]  // WritePrivateProfileString
        static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);

        /// <summary>
        /// Copies the stored value into RetVal, or Default when the key or section is missing,
        /// writing at most Size characters including the terminator.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)] // GetPrivateProfileString
        static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

        /// <summary>
        /// The null value makes the profile function remove the key from the section.
        /// </summary>
        public void DeleteKey(string Key, string? Section = null)
        {
            Write(Key, null, Section ?? EXE);
        }

        /// <summary>
        /// A null key and value remove the section with all its keys. With no argument that is the
        /// assembly-name section.
        /// </summary>
        public void DeleteSection(string? Section = null)
        {
            Write(null, null, Section ?? EXE);
        }

        /// <summary>
        /// A key that exists but holds an empty string also reports false, since only the length of
        /// the read value is checked.
        /// </summary>
        public bool KeyExists(string Key, string? Section = null)
        {
            return Read(Key, Section).Length > 0;
        }

        /// <summary>
        /// Returns the stored text, or an empty string when the key, section or file is missing.
        /// Any exception from the call is swallowed, and the buffer's content, empty unless filled,
        /// is returned.
        /// </summary>
        public string Read(string Key, string? Section = null)
        {
            var RetVal = new StringBuilder(MAX_PATH);
            try
            {
                GetPrivateProfileString(Section ?? EXE, Key, DEFAULT_VALUE, RetVal, MAX_PATH, ini_path);
            }
            catch (Exception) { }

            return RetVal.ToString();
        }

        /// <summary>
        /// Values are written as given, with no quoting. Exceptions are swallowed and the native
        /// result is not checked, so the method returns the same way whether or not the file
        /// changed.
        /// </summary>
        public void Write(string Key, string? Value, string? Section = null)
        {
            try
            {
                WritePrivateProfileString(Section ?? EXE, Key, Value, ini_path);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Each public UpdateX method only marks its area as pending. The redraw runs later on the
    /// dispatcher, once per area no matter how many times it was requested in between. Nothing is
    /// drawn until SetMainWindowReady has been called.
    /// </summary>
    public static class UI   // Request an update of the current tab or other UI element so that we only do the updates needed and only when needed
    {   // Расширенный класс UI для пакетного обновления

        /// <summary>
        /// One member per redraw target. ProcessPendingUpdates maps each member to exactly one call
        /// on the main window or a page.
        /// </summary>
        private enum UpdateType
        {
            Coords,
            Time,
            ActSpeed,
            FROBlock,
            SPOBlock,
            ActGCodes,
            GCodeTB,
            PCBlock,
            ToolBlock,
            LeftPanel,
            StatusLine,
            MCBlock,
            FileName,
            FROFields,
            SPOFields,
            OffsetsPageAll,
            ToolsPageAll,
            AtRun,
            GrayButtons
        }

        /// <summary>
        /// A set, so repeated requests for the same area before the next tick collapse into one. It
        /// is also the lock object shared by the request path and the timer handler.
        /// </summary>
        static readonly HashSet<UpdateType> pendingUpdates = new();
        /// <summary>
        /// DispatcherTimer binds to the dispatcher of the thread that first touches UI, and its
        /// Tick runs on that thread at Render priority. The redraw calls therefore run on the
        /// thread where the class is first used.
        /// </summary>
        static readonly System.Windows.Threading.DispatcherTimer updateUITimer = new(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16) // 60 FPS
        };
        /// <summary>
        /// Until this is set, ticks return at once and leave requests queued. The timer keeps
        /// ticking every 16 ms, so startup requests are not lost.
        /// </summary>
        static bool isMainWindowReady = false;

        /// <summary>
        /// The handler is attached once per process, since a static constructor runs only once.
        /// </summary>
        static UI()
        {
            // Инициализация таймера
            updateUITimer.Tick += ProcessPendingUpdates;
        }

        public static void UpdateActGCodes() => RequestUpdate(UpdateType.ActGCodes);
        public static void UpdateCoords() => RequestUpdate(UpdateType.Coords);
        public static void UpdateFROBlock() => RequestUpdate(UpdateType.FROBlock);
        public static void UpdateGCodeTB() => RequestUpdate(UpdateType.GCodeTB);
        public static void UpdateLeftPanel() => RequestUpdate(UpdateType.LeftPanel);
        public static void UpdateMCBlock() => RequestUpdate(UpdateType.MCBlock);
        public static void UpdatePCBlock() => RequestUpdate(UpdateType.PCBlock);
        public static void UpdateSPOBlock() => RequestUpdate(UpdateType.SPOBlock);
        public static void UpdateStatusLine() => RequestUpdate(UpdateType.StatusLine);
        public static void UpdateTime() => RequestUpdate(UpdateType.Time);
        public static void UpdateToolBlock() => RequestUpdate(UpdateType.ToolBlock);
        public static void UpdateFileName() => RequestUpdate(UpdateType.FileName);
        public static void UpdateFROFields() => RequestUpdate(UpdateType.FROFields);
        public static void UpdateSPOFields() => RequestUpdate(UpdateType.SPOFields);
        public static void UpdateActSpeed() => RequestUpdate(UpdateType.ActSpeed);
        public static void OffsetsPageUpdateAll() => RequestUpdate(UpdateType.OffsetsPageAll);
        public static void ToolsPageUpdateAll() => RequestUpdate(UpdateType.ToolsPageAll);
        public static void UpdateGrayButtons() => RequestUpdate(UpdateType.GrayButtons);

        /// <summary>
        /// Called once the main window exists. The timer is started only when requests are already
        /// waiting, so they are drawn on the next tick.
        /// </summary>
        public static void SetMainWindowReady()
        {
            isMainWindowReady = true;
            if (pendingUpdates.Count > 0)
            {
                updateUITimer.Start();
            }
        }
        /// <summary>
        /// Can be called any number of times. The set absorbs duplicates, and the timer is started
        /// only when it is not already running.
        /// </summary>
        static void RequestUpdate(UpdateType type)
        {
            lock (pendingUpdates)
            {
                pendingUpdates.Add(type);
                if (!updateUITimer.IsEnabled)
                {
                    updateUITimer.Start();
                }
            }   
        }

        /// <summary>
        /// Works on a snapshot, so redraw code can request further updates without waiting on the
        /// lock. Requests made during the pass for areas not in the snapshot stay pending for the
        /// next tick.
        /// </summary>
        public static void ProcessPendingUpdates(object? sender, EventArgs e)
        {
            if (!isMainWindowReady)
                return;

            HashSet<UpdateType> updatesToProcess;
            lock (pendingUpdates)
            {
                // The copy is taken under the lock, and the set is not held during the redraw
                // calls.
                updatesToProcess = new HashSet<UpdateType>(pendingUpdates);
            }

            // With no main window yet, the requests stay pending and are retried on the next tick.
            if (MainWindow.mw_singleton == null) return;

            // Calls follow the set's enumeration order, not the order of requests, so the order in
            // which areas redraw is not guaranteed.
            foreach (var updateType in updatesToProcess)
            {
                switch (updateType)
                {
                    case UpdateType.ActGCodes: MainWindow.mw_singleton.UpdateActGCodes(); break;
                    case UpdateType.Coords: MainWindow.mw_singleton.UpdateCoords(); break;
                    case UpdateType.FROBlock: MainWindow.mw_singleton.UpdateFROBlock(); break;
                    case UpdateType.GCodeTB: MainWindow.mw_singleton.UpdateGCodeTB(); break;
                    case UpdateType.LeftPanel: MainWindow.mw_singleton.UpdateLeftPanel(); break;
                    case UpdateType.MCBlock: MainWindow.mw_singleton.UpdateMCBlock(); break;
                    case UpdateType.PCBlock: MainWindow.mw_singleton.UpdatePCBlock(); break;
                    case UpdateType.SPOBlock: MainWindow.mw_singleton.UpdateSPOBlock(); break;
                    case UpdateType.StatusLine: MainWindow.mw_singleton.UpdateStatusLine(); break;
                    case UpdateType.Time: MainWindow.mw_singleton.UpdateTime(); break;
                    case UpdateType.ToolBlock: MainWindow.mw_singleton.UpdateToolBlock(); break;
                    case UpdateType.FileName: MainWindow.mw_singleton.Update_FileName(); break;
                    // The feed and spindle override values are read at redraw time, so the fields
                    // show the latest value rather than the one current at the request.
                    case UpdateType.FROFields: MainWindow.mw_singleton.Update_FROFields(MainWindow.machine.FeedrateOverride); break;
                    case UpdateType.SPOFields: MainWindow.mw_singleton.Update_SPOFields(MainWindow.machine.SpindleOverride); break;
                    case UpdateType.ActSpeed: MainWindow.mw_singleton.Update_ActSpeed(); break;
                    // When the page does not exist, the call is skipped, but the request is still
                    // cleared below.
                    case UpdateType.OffsetsPageAll: MainWindow.offsets_page?.UpdateAll(); break;
                    case UpdateType.ToolsPageAll: MainWindow.tools_page?.UpdateAll(); break;
                    case UpdateType.GrayButtons: MainWindow.mw_singleton.UpdateGrayButtons(); break;
                }
            }

            // Only the processed areas are removed. When nothing is left the timer stops, and the
            // next RequestUpdate starts it again.
            lock (pendingUpdates)
            {
                pendingUpdates.ExceptWith(updatesToProcess);
                if (pendingUpdates.Count == 0)
                {
                    updateUITimer.Stop();
                }
            }
        }
    }

    /// <summary>
    /// One registered value. Name is the INI key, Section the INI section, and Type the runtime
    /// type of the default, which LoadSettings uses to choose a parser.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; } = string.Empty;
        public object? Value { get; set; }
        public Type? Type { get; set; }
        public string Section { get; set; } = string.Empty;
    }
    /// <summary>
    /// Marks a public static field of MachineSettings for storage, with the INI key and section.
    /// Names must be unique across all sections, because the manager keys its dictionary by name
    /// alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SettingAttribute(string name, string section) : Attribute
    {
        public string Name { get; set; } = name;
        public string Section { get; set; } = section;
    }

    /// <summary>
    /// Holds the current value of every setting in memory. The file is read only by LoadSettings
    /// and written only by SaveSettings.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Keyed by setting name with the default case-sensitive string comparison.
        /// </summary>
        private readonly Dictionary<string, Setting> _settings;
        private readonly IniFile _ini_file;

        public SettingsManager(string ini_path)
        {
            _settings = [];
            _ini_file = new IniFile(ini_path);
        }

        /// <summary>
        /// A null default is skipped, so that name is never loaded or saved and GetSetting returns
        /// default for it. Registering a name again replaces the earlier entry and its type.
        /// </summary>
        public void RegisterSetting(string name, object? defaultValue, string section)
        {
            if (defaultValue == null)
            {
                return;
            }
            _settings[name] = new Setting
            {
                Name = name,
                Value = defaultValue,
                Type = defaultValue.GetType(),
                Section = section
            };
        }

        // Загрузка настроек из INI-файла
        public void LoadSettings()
        {
            // Each setting is parsed on its own. A missing or empty key keeps the current value. A
            // parse failure is caught, so only that setting keeps its value while the rest still
            // load.
            foreach (var setting in _settings.Values)
            {
                try
                {
                    string iniValue = _ini_file.Read(setting.Name, setting.Section);
                    if (!string.IsNullOrEmpty(iniValue))
                    {
                        if (setting.Type == typeof(float) || setting.Type == typeof(double) || setting.Type == typeof(decimal))
                        {
                            // Either decimal separator is accepted: "2,5" becomes "2.5" and parses
                            // as 2.5. A value such as "1,000.5" becomes "1.000.5", fails to parse,
                            // and the setting keeps its current value.
                            iniValue = iniValue.Replace(',', '.');
                            setting.Value = Convert.ChangeType(iniValue, setting.Type, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (setting.Type?.IsEnum ?? false)
                        {
                            // Matches a member name or its number, case-sensitively.
                            setting.Value = Enum.Parse(setting.Type, iniValue);
                        }
                        else if (setting.Type == typeof(MainWindow.Point6))
                        {
                            // Point6 and Point6F use their own text format through their Parse
                            // methods. Those methods must accept what ToString produces in
                            // SaveSettings.
                            setting.Value = MainWindow.Point6.Parse(iniValue);
                        }
                        else if (setting.Type == typeof(MainWindow.Point6F))
                        {
                            setting.Value = MainWindow.Point6F.Parse(iniValue);
                        }
                        else if (setting.Type != null)
                        {
                            // Other types, such as int, bool and string, go through
                            // Convert.ChangeType with the current culture. For bool, "True" and
                            // "False" as written by SaveSettings parse back.
                            setting.Value = Convert.ChangeType(iniValue, setting.Type);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Сохранение настроек в INI-файл
        public void SaveSettings()
        {
            foreach (var setting in _settings.Values)
            {
                // A null value is skipped, leaving whatever the file already holds for that key.
                if (setting.Value != null)
                {
                    // Floating and decimal values are written with the invariant culture, so 0.01
                    // is stored as "0.01" on every system and reads back through the invariant
                    // parse in LoadSettings. Other values use their own ToString.
                    string value = (setting.Value is float || setting.Value is double || setting.Value is decimal)
                        ? Convert.ToString(setting.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                        : setting.Value.ToString() ?? string.Empty;

                    _ini_file.Write(setting.Name, value, setting.Section);
                }
            }
        }


        // Получение значения настройки
        public T? GetSetting<T>(string name)
        {
            // The cast unboxes the stored value, so T must be the stored runtime type or object. A
            // different T, such as int for a double setting, throws InvalidCastException. An
            // unknown name or a null value gives default(T).
            if (_settings.TryGetValue(name, out var setting) && setting.Value != null)
            {
                return (T)setting.Value;
            }
            return default;
        }

        // Изменение значения настройки
        public void SetSetting<T>(string name, T value)
        {
            // The name must already be registered, or the indexer throws KeyNotFoundException. The
            // value's type is not checked against the recorded Type.
            _settings[name].Value = value;
        }
    }
    /// <summary>
    /// The public static fields with SettingAttribute are the live settings. Their initializers are
    /// the defaults used when the file has no value for a key.
    /// </summary>
    public class MachineSettings // settings to be stored and loaded from file
    {
        /// <summary>
        /// Created and filled in the static constructor, which runs after all static field
        /// initializers, so it records each field's initial value as its default.
        /// </summary>
        private static readonly SettingsManager _settingsManager;

        /// <summary>
        /// Has no SettingAttribute, so the path itself is not stored in the INI file.
        /// </summary>
        public static string sf_name = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PathMaster CNC", "Settings.ini");

        /// <summary>
        /// The window and panel sizes keep their initial -1 until a saved value is loaded.
        /// </summary>
        [SettingAttribute("Window_State", "Window")]
        public static int window_state_value = 0;
        [SettingAttribute("Window_Left", "Window")]
        public static double window_left = -1;
        [SettingAttribute("Window_Top", "Window")]
        public static double window_top = -1;
        [SettingAttribute("Window_Width", "Window")]
        public static double window_width = -1;
        [SettingAttribute("Window_Height", "Window")]
        public static double window_height = -1;
        [SettingAttribute("Left_Panel", "Panels")]
        public static double panel_left_width = -1;    // Левая и правая панели всегда имеют одинаковую заданную ширину
        [SettingAttribute("Center_Panel", "Panels")]   // Ширина центральной панели динамическая
        public static double panel_center_width = -1;  // Но может задаваться из настроек вручную
        [SettingAttribute("Right_Panel", "Panels")]
        public static double panel_right_width = -1;
        [SettingAttribute("Top_Panel", "Panels")]
        public static double panel_top_height = -1;
        [SettingAttribute("Main_Panel", "Panels")]
        public static double panel_main_height = -1;
        [SettingAttribute("Buttons_Panel", "Panels")]
        public static double panel_buttons_height = -1;
        [SettingAttribute("Last_Folder", "Files")]
        public static string last_folder = string.Empty;
        /// <summary>
        /// A semicolon list without dots. GetFileFilter and IsFileExtensionAllowed split this
        /// string, and SetExtensionsFromString rewrites it in the same form.
        /// </summary>
        [SettingAttribute("File_Extensions", "Files")]
        public static string file_extensions = "nc;cnc;ngc;gcode;tap;mpf;spf;fnc;eia;iso;prg;mcd;plt;sbp;hpp;h;ncd;dnc;ncf;min;rol";
        [SettingAttribute("Show_All_Files", "Files")]
        public static bool show_all_files = false;
        [SettingAttribute("External_Editor", "Files")]
        public static string external_editor = "notepad.exe";
        
        /// <summary>
        /// Each Point6 or Point6F field is stored as one INI value holding six numbers, written by
        /// its ToString and read by its Parse.
        /// </summary>
        [SettingAttribute("Pulses", "Machine Settings")]
        public static MainWindow.Point6 ms_pulses = new(1280, 1280, 1280, 1280, 12800, 12800);
        [SettingAttribute("Motor_Inversion", "Machine Settings")]
        public static MainWindow.Point6 ms_dir_inv = new(1, 1, 1, 1, 1, 1);
        [SettingAttribute("Max_Speed", "Machine Settings")]
        public static MainWindow.Point6 ms_speed = new(6000, 6000, 6000, 6000, 90, 90);
        [SettingAttribute("Acceleration", "Machine Settings")]
        public static MainWindow.Point6 ms_acc = new(500, 500, 500, 500, 10, 10);
        [SettingAttribute("Axis_Assignments", "Machine Settings")]
        public static MainWindow.Point6 ms_axis_assignments = new(1, 2, 3, 4, 5, 6); //X, Y, Z, A, B, C
        [SettingAttribute("Soft_Min", "Machine Settings")]
        public static MainWindow.Point6 ms_soft_min = new(0, 0, -200, 0, 0, 0);
        [SettingAttribute("Soft_Max", "Machine Settings")]
        public static MainWindow.Point6 ms_soft_max = new(1000, 500, 0, 1000, 360, 360);
        [SettingAttribute("Enable_Backlash_Compensation", "Machine Settings")]
        public static bool enable_backlash_compensation = false;
        [SettingAttribute("Backlash", "Machine Settings")]
        public static MainWindow.Point6F ms_backlash = new();  // not used by the backlash disabled firmware

        [SettingAttribute("Sensors_Pos", "Machine Settings")]
        public static MainWindow.Point6 ms_sensors_pos = new();   // not used by the homing disabled and final homing firmware
        [SettingAttribute("Sensors_Active_Level", "Machine Settings")]
        public static MainWindow.Point6 ms_sensors_act_level = new();   // not used by the homing disabled and final homing firmware
        [SettingAttribute("Sensors_Search_Dir", "Machine Settings")]
        public static MainWindow.Point6 ms_search_dir = new(-1, -1, 1, 0, 0, 0); // машина всегда ищет дом вдоль оси по направлению за пределы рабочей зоны  // not used by the homing disabled and final homing firmware   
        [SettingAttribute("First_Search_Speed", "Machine Settings")]
        public static MainWindow.Point6 ms_first_search_percent = new(0.1); // not used by the homing disabled and final homing firmware   
        [SettingAttribute("Second_Search_Speed", "Machine Settings")]
        public static MainWindow.Point6 ms_second_search_speed = new(100);
        [SettingAttribute("G28_Coords", "Machine Settings")]
        public static MainWindow.Point6 ms_g28 = new();
        [SettingAttribute("G30_Coords", "Machine Settings")]
        public static MainWindow.Point6 ms_g30 = new();
        [SettingAttribute("G92_Offset", "Machine Settings")]
        public static MainWindow.Point6 ms_g92_offset = new();
        [SettingAttribute("Home_Search_Sequence", "Machine Settings")]
        public static int home_search_sequence = 1;  // 1 = Z -> XY, 2 = XY -> Z
        [SettingAttribute("Home_After_Power_On", "Machine Settings")]
        public static bool home_after_power_on = false;
        [SettingAttribute("G17-G19", "Default Settings")]
        public static int def_g17_19 = 17; // Default plain
        [SettingAttribute("G20-G21", "Default Settings")]
        public static int def_g20_21 = 21; // Default metric
        [SettingAttribute("G54-G59", "Default Settings")]
        public static int def_offset = 54; // Default offset
        [SettingAttribute("G90-G91", "Default Settings")]
        public static int def_g90_91 = 90; // Default absolute mode
        [SettingAttribute("G90.1-G91.1_IJK", "Default Settings")]
        public static int def_g901_911_ijk = 911; // Default IJK mode
        [SettingAttribute("Set_def_F_val", "Default Settings")]
        public static bool set_def_f_val = true; // Enable Default Feedrate Value
        [SettingAttribute("Def_F_val", "Default Settings")]
        public static double def_f_val = 3000; // Default Feedrate Value
        [SettingAttribute("Set_100%_FRO", "Default Settings")]
        public static bool set_100_fro = true; // Set 100% Feedrate Override
        [SettingAttribute("Set_def_S_val", "Default Settings")]
        public static bool set_def_s_val = true; // Enable Default Spindle Value
        [SettingAttribute("Def_S_val", "Default Settings")]
        public static double def_s_val = 24000; // Default Spindle Value
        [SettingAttribute("Set_100%_SRO", "Default Settings")]
        public static bool set_100_sro = true; // Set 100% Spindle Override

        [SettingAttribute("Pause_Action", "Safe Z Settings")]
        public static int pause_action = 3; // none; reset on G0 in z; on G0 and G1 in z; on feedhold 
        [SettingAttribute("Safe_Z_Sourcce", "Safe Z Settings")]
        public static int safe_z_sourcce = 3; // none; machine coords; Go to work coords Z in machine z; Work Z relative to current Work Z in active orders
        [SettingAttribute("Safe_Z_in_Machine_Coords", "Safe Z Settings")]
        public static double safe_z_mc = -50;
        [SettingAttribute("Safe_Z_in_Work_Coords", "Safe Z Settings")]
        public static double safe_z_wc = 25;
        [SettingAttribute("Safe_Z_Above_the_Pause_Point", "Safe Z Settings")]
        public static double safe_z_app = 10;
        [SettingAttribute("Safe_Z_Max", "Safe Z Settings")]
        public static double safe_z_max = 0;   // not used by the z probe disabled firmware

        [SettingAttribute("Z_Sensor_Search_Speed", "Z Sensor Settings")]
        public static double z_sensor_search_speed = 100;  // not used by the z probe disabled firmware
        [SettingAttribute("Z_Sensor_Thickness", "Z Sensor Settings")]
        public static double z_sensor_thickness = 1.5;  // not used by the z probe disabled firmware
        [SettingAttribute("Z_Sensor_Search_Distance", "Z Sensor Settings")]
        public static double z_sensor_search_dist = 50;  // not used by the z probe disabled firmware
        [SettingAttribute("Z_Sensor_Lift_to", "Z Sensor Settings")]
        public static double z_sensor_lift_to = 10;  // not used by the z probe disabled firmware
        
        [SettingAttribute("Tool_Sensor_Z_Height", "Tool Sensor Settings")]
        public static double tool_sensor_z_height = 0; // not used by the w probe disabled firmware
        [SettingAttribute("Tool_Sensor_Search_Speed", "Tool Sensor Settings")]
        public static double tool_sensor_search_speed = 1000;  // not used by the w probe disabled firmware
        [SettingAttribute("Tool_Sensor_Position", "Tool Sensor Settings")]
        public static MainWindow.Point6F tool_sensor_position = new MainWindow.Point6F (50, 450, -150, 0, 0, 0);  // not used by the w probe disabled firmware
        [SettingAttribute("Tool_Sensor_Show_In_3D", "Tool Sensor Settings")]
        public static bool tool_sensor_show_in_3d = false;
        [SettingAttribute("Tool_Sensor_Measure_After_M6", "Tool Sensor Settings")]
        public static bool tool_sensor_measure_after_m6 = false;

        [SettingAttribute("Spindle_Max_RPM", "Spindle Settings")]
        public static double spindle_max_rpm = 24000;
        [SettingAttribute("Spindle_Acceleration_Time", "Spindle Settings")]
        public static double spindle_start_time = 5;
        [SettingAttribute("Spindle_Stopping_Time", "Spindle Settings")]
        public static double spindle_stop_time = 5;
        [SettingAttribute("Turn_On_Spindle", "Spindle Settings")]  // not used in firmware
        public static bool start_spindle = false;

        [SettingAttribute("Selected_Tool_Number", "Tool Settings")] // not used in firmware
        public static int selected_tool_number = 1;
        [SettingAttribute("Active_Tool_Number", "Tool Settings")] // not used in firmware
        public static int active_tool_number = 1;
        [SettingAttribute("Active_Tool_Length_Compensation", "Tool Settings")] // not used in firmware
        public static MainWindow.Point6F active_tool_length_compensation = new();

        [SettingAttribute("Main_Enable_Inversion", "Outputs Settings")] // XYZABC
        public static int enable_xyzabc_inversion = -100;  //-100: +1 0                        (xyzaxcen is replaced with a control bit included with the coordinates and speeds in a move block)
        [SettingAttribute("Enable_1_Output", "Outputs Settings")]
        public static int enable_1_output = 0;  //-100: +100
        [SettingAttribute("Enable_2_Output", "Outputs Settings")]
        public static int enable_2_output = 0; //-100: +101
        [SettingAttribute("Enable_3_Output", "Outputs Settings")]
        public static int enable_3_output = 0; //-100: +102
        [SettingAttribute("M03_Output", "Outputs Settings")]
        public static int m03_output = 0;  //-100: 0 1 2 3  (the bit combination turns the spindle CW)
        [SettingAttribute("M04_Output", "Outputs Settings")]
        public static int m04_output = 0;  //-100: 0 1 2 3  (the bit combination turns the spindle CCW)
        [SettingAttribute("M04_M05_Output", "Outputs Settings")]
        public static int m03_m04_output = 10;  //-100: +10
        [SettingAttribute("M07_Output", "Outputs Settings")]
        public static int m07_output = 11;  //-100: +11
        [SettingAttribute("M08_Output", "Outputs Settings")]
        public static int m08_output = 12;  //-100: +12

        [SettingAttribute("Home_X_Input", "Inputs Settings")] // Use negative input numbers to use inverted inputs
        public static int home_x_input = -1;
        [SettingAttribute("Home_Y_Input", "Inputs Settings")]
        public static int home_y_input = -2;
        [SettingAttribute("Home_Z_Input", "Inputs Settings")]
        public static int home_z_input = -3;
        [SettingAttribute("Home_A_Input", "Inputs Settings")]
        public static int home_a_input = -4;
        [SettingAttribute("Home_B_Input", "Inputs Settings")]
        public static int home_b_input = -5;
        [SettingAttribute("Home_C_Input", "Inputs Settings")]
        public static int home_c_input = -6;
        [SettingAttribute("Z_Sensor_1_Input", "Inputs Settings")]
        public static int z_sensor_1_input = -7;
        [SettingAttribute("Z_Sensor_2_Input", "Inputs Settings")]
        public static int z_sensor_2_input = 0;
        [SettingAttribute("Centerfinder_Input", "Inputs Settings")]
        public static int centerfinder_input = 0;  //not used in the firmware
        [SettingAttribute("EStop_1_Input", "Inputs Settings")]
        public static int estop_1_input = -8;
        [SettingAttribute("EStop_2_Input", "Inputs Settings")]
        public static int estop_2_input = 0; 
        [SettingAttribute("EStop_3_Input", "Inputs Settings")]
        public static int estop_3_input = 0;

        /// <summary>
        /// Private, so the reflection loops, which read only public fields, never register it.
        /// </summary>
        private static readonly char[] separator = [',', ';', ' '];  // file exentions can be sepated with space for reading; always output semicolons for compatibility with avalonEdit and other utilities
        /// <summary>
        /// With the default list starting "nc;cnc", the filter reads "G-code files |*.nc; *.cnc;
        /// ..." followed by an "All files" entry with *.*, in the pipe-separated form used by file
        /// dialogs.
        /// </summary>
        public static string GetFileFilter()
        {
            return $"G-code files |*.{file_extensions.Replace(";", "; *.")}|All files |*.*";
        }
        /// <summary>
        /// When show_all_files is set, every name passes. Otherwise "part.NC" gives "NC", which is
        /// matched against the list ignoring case and passes. Only semicolons split the list here,
        /// matching the separator SetExtensionsFromString writes.
        /// </summary>
        public static bool IsFileExtensionAllowed(string fileName)
        {
            if (show_all_files)
            {
                return true;
            }
            string fileExtension = Path.GetExtension(fileName).TrimStart('.');
            string[] allowedExtensions = file_extensions.Split(';');
            return allowedExtensions.Contains(fileExtension, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Accepts comma, semicolon or space as separators and drops empty pieces, so "nc;cnc;tap"
        /// shows as "nc, cnc, tap".
        /// </summary>
        public static string GetFormattedExtensions()
        {
            var extensions = file_extensions.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(", ", extensions);
        }
        /// <summary>
        /// Example: " .NC, nc;tap" splits into ".NC", "nc" and "tap", and the dots are removed. The
        /// second "nc" is dropped as a case-insensitive repeat of "NC", giving "NC;tap". Empty
        /// input leaves an empty list.
        /// </summary>
        public static void SetExtensionsFromString(string input)
        {
            var extensions = input.Split(separator, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(ext => ext.TrimStart('.'))
                                  .Distinct(StringComparer.OrdinalIgnoreCase);
            file_extensions = string.Join(";", extensions);
        }
        [SettingAttribute("MPG_Enabled", "MPG Settings")]
        public static bool mpg_enabled = false;
        [SettingAttribute("MPG_Reset_Enabled", "MPG Settings")]
        public static bool reset_enabled = false;
        [SettingAttribute("MPG_Reset_Inverted", "MPG Settings")]
        public static bool reset_inverted = false;
        [SettingAttribute("MPG_Encoder_Inverted", "MPG Settings")]
        public static bool mpg_inverted = false;

        [SettingAttribute("MPG_5th_Axis_Enabled", "MPG Settings")]
        public static bool axis_5_enabled = false;
        [SettingAttribute("MPG_6th_Axis_Enabled", "MPG Settings")]
        public static bool axis_6_enabled = false;
        /// <summary>
        /// These are floats, so LoadSettings reads them with the invariant parse and SaveSettings
        /// writes them in the invariant format.
        /// </summary>
        [SettingAttribute("MPG_X1_Step", "MPG Settings")]
        public static float x1_step = 0.01f;
        [SettingAttribute("MPG_X10_Step", "MPG Settings")]
        public static float x10_step = 0.1f;
        [SettingAttribute("MPG_X100_Step", "MPG Settings")]
        public static float x100_step = 1.0f;

        [SettingAttribute("Last_Firmware_Name", "Firmware")]
        public static string last_firmware_name = string.Empty;
        [SettingAttribute("Last_Firmware_File_Hash", "Firmware")]
        public static string last_firmware_file_hash = string.Empty;  // if we have no hash, do not have file name and extension specified, or the file does not exists, use the remote file name
        [SettingAttribute("Last_Program_Version", "Firmware")]
        public static string last_program_version = string.Empty; // to use with the program update
        [SettingAttribute("Auto_Update_Enabled", "Firmware")]
        public static bool auto_update_enabled = true;

        /// <summary>
        /// All static field initializers have run by now, so registration reads the default of
        /// every field. The INI file is created empty here if missing, but nothing is read until
        /// LoadMachineSettings is called.
        /// </summary>
        static MachineSettings()
        {
            _settingsManager = new SettingsManager(sf_name);
            RegisterMachineSettings();
        }

        // Метод для регистрации всех настроек
        public static void RegisterMachineSettings()
        {
            // Reflection reads only public static fields, and fields without the attribute are
            // ignored. Calling this again registers the current field values as new defaults and
            // types.
            foreach (var field in typeof(MachineSettings).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                var attribute = field.GetCustomAttribute<SettingAttribute>();
                if (attribute != null)
                {
                    var value = field.GetValue(null);
                    if (value != null)
                    {
                        _settingsManager.RegisterSetting(attribute.Name, value, attribute.Section);
                    }
                }
            }
        }

        // Загрузка настроек
        public static void LoadMachineSettings()
        {
            // The file is parsed into the manager first; then every setting that has a value is
            // copied back into its field.
            _settingsManager.LoadSettings();
            // Обновление значений в классе->полях
            foreach (var field in typeof(MachineSettings).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                var attribute = field.GetCustomAttribute<SettingAttribute>();
                if (attribute != null)
                {
                    var setting = _settingsManager.GetSetting<object>(attribute.Name);
                    if (setting != null)
                    {
                        // The recorded type came from the field's own initial value, so the types
                        // match and ChangeType passes the value through. Exceptions here are not
                        // caught.
                        field.SetValue(null, Convert.ChangeType(setting, field.FieldType));
                    }
                }
            }
        }

        // Сохранение настроек
        public static void SaveMachineSettings()
        {
            // Field values, including ones changed at run time, are copied into the manager first,
            // so the file receives the current values.
            foreach (var field in typeof(MachineSettings).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                var attribute = field.GetCustomAttribute<SettingAttribute>();
                if (attribute != null)
                {
                    var value = field.GetValue(null);
                    if (value != null)
                    {
                        _settingsManager.SetSetting(attribute.Name, value);
                    }
                }
            }
            // Writes every registered setting, so keys missing from the file are added with their
            // current values.
            _settingsManager.SaveSettings();
        }
    }
}
