/*
 * Hosts the settings pages in one frame and switches among them from a column of buttons, each
 * calling LoadPage with an index from 0 to 9. Pages are created on first use and kept in static
 * fields, so every later window reuses the same instances. When the frame finishes navigating,
 * UpdateButtonHighlight marks the matching button and stores the index in the static page_to_load.
 * Window_Loaded uses that index to reopen the last page shown. Closing the window refreshes the
 * main window's display, queues a settings save and flags the settings for sending.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;



namespace PathMaster
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Both properties return null until their page has been visited once in this process,
        /// because only LoadPage fills the fields.
        /// </summary>
        public SettingsInputs InputsPage => inputs_settings_page;
        public SettingsOutputs OutputsPage => outputs_settings_page;

        public SettingsWindow()
        {
            // This handler runs at SourceInitialized because the native window handle exists from
            // that point, before the window is shown.
            SourceInitialized += (x, y) => { this.HideMinimizeButton(); };
            InitializeComponent();
        }


        #region Standard



        private void Settings_Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Fix for a LabelSlider losing focus when another
            // part of the ui that accepts focus is clicked.
            Close_Btn.Focus();
        }

        /// <summary>
        /// Closing also unloads the current page, and the tool-sensor page's Unloaded handler
        /// queues the same save and sets the same flag. A single close can therefore queue the save
        /// twice.
        /// </summary>
        private void Settings_Window_Closed(object sender, EventArgs e)
        {
            UI.UpdateCoords();
            UI.UpdateActGCodes();
            MainWindow.Update3D();

            // There seems to be a race condition here.
            // The window can close before it finishes saving.
            // Trying to delay it a little bit.
            Dispatcher.BeginInvoke((Action)MachineSettings.SaveMachineSettings);
            MainWindow.need_to_send_settings = true;
            MainWindow.mw_singleton?.Activate();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // DwmSetWindowAttribute's result is ignored, so a failed call just leaves the default
            // caption.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int v = 0x232323;    // caption color
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref v, sizeof(int));
            // Because page_to_load is static, this reopens the page last shown in any settings
            // window; on the first opening it is 0.
            LoadPage(page_to_load);
        }
        internal const int DWMWA_CAPTION_COLOR = 35;
        [DllImport("dwmapi.dll")]
        internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private void Settings_Window_Preview_Key_Down(object sender, KeyEventArgs e)
        {
            // Escape
            if (e.Key == Key.Escape)
            {
                // PreviewKeyDown handles keyboard events before controls with
                // focus get the event.
                e.Handled = true;
                // Close raises Closed, so Escape goes through the same refresh-and-save path as
                // the Close button.
                this.Close();
            }
        }

        private void Settings_Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new ScaleTransform built from MainWindow.scale is applied on every size change, so
            // the buttons and the frame scale together.
            Settings_Main_Grid.LayoutTransform = new ScaleTransform(MainWindow.scale, MainWindow.scale);
        }

        #endregion Standard

        #region Page Loader

        /// <summary>
        /// Static, so the choice survives between window instances. Both LoadPage and
        /// UpdateButtonHighlight write it.
        /// </summary>
        private static int page_to_load = 0;

        /// <summary>
        /// Each page is built the first time its index is requested and reused afterwards.
        /// Settings_Frame is null only before InitializeComponent. Navigate completes later, and
        /// Settings_Frame_Navigated then updates the highlight. An index outside 0 to 9 navigates
        /// nowhere but is still stored: LoadPage(12) leaves page_to_load at 12, so the next window
        /// opens with an empty frame.
        /// </summary>
        public void LoadPage(int page)
        {
            switch (page)
            {
                case 0:
                    default_settings_page ??= new SettingsDefault();

                    Settings_Frame?.Navigate(default_settings_page);

                    break;
                case 1:
                    machine_settings_page ??= new SettingsMachine();

                    Settings_Frame?.Navigate(machine_settings_page);

                    break;
                case 2:
                    homing_settings_page ??= new SettingsHoming();

                    Settings_Frame?.Navigate(homing_settings_page);

                    break;
                case 3:
                    inputs_settings_page ??= new SettingsInputs();

                    Settings_Frame?.Navigate(inputs_settings_page);

                    break;
                case 4:
                    outputs_settings_page ??= new SettingsOutputs();

                    Settings_Frame?.Navigate(outputs_settings_page);

                    break;
                case 5:
                    safe_z_settings_page ??= new SettingsSafeZ();

                    Settings_Frame?.Navigate(safe_z_settings_page);

                    break;
                case 6:
                    spindle_settings_page ??= new SettingsSpindle();

                    Settings_Frame?.Navigate(spindle_settings_page);

                    break;
                case 7:
                    tool_sensors_settings_page ??= new SettingsToolSensors();

                    Settings_Frame?.Navigate(tool_sensors_settings_page);

                    break;
                case 8:
                    mpg_settings_page ??= new SettingsMPG();

                    Settings_Frame?.Navigate(mpg_settings_page);

                    break;
                case 9:
                    other_settings_page ??= new SettingsOther();

                    Settings_Frame?.Navigate(other_settings_page);

                    break;
            }
            page_to_load = page;
        }

        private void Default_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(0);
        }
        private void Machine_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(1);
        }
        private void Homing_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(2);
        }
        private void Inputs_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(3);
        }
        private void Outputs_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(4);
        }
        private void SafeZ_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(5);
        }
        private void Spindle_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(6);
        }
        private void ZSensor_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(7);
        }
        private void MPG_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(8);
        }
        private void Other_BtnClick(object sender, RoutedEventArgs e)
        {
            LoadPage(9);
        }
        private void Close_BtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Settings_Frame_Navigated(object sender, NavigationEventArgs e)
        {
            UpdateButtonHighlight();
        }

        /// <summary>
        /// Resets every button, then highlights the one matching the type of the frame's actual
        /// content and resyncs page_to_load to it. This keeps the index correct even for navigation
        /// that did not come through LoadPage. If the content matches no listed type, every button
        /// stays normal and page_to_load keeps its old value.
        /// </summary>
        private void UpdateButtonHighlight()
        {
            //  bkgnd colors
            SolidColorBrush norml = new(Color.FromRgb(69, 93, 115));
            SolidColorBrush selec = new(Color.FromRgb(7, 140, 230));
            //  set all to normal
            Default_Btn.Background = norml;
            Machine_Btn.Background = norml;
            Homing_Btn.Background = norml;
            Inputs_Btn.Background = norml;
            Outputs_Btn.Background = norml;
            SafeZ_Btn.Background = norml;
            Spindle_Btn.Background = norml;
            ToolsSensors_Btn.Background = norml;
            MPG_Btn.Background = norml;
            Other_Btn.Background = norml;
            //  and highlight the current page...
            if (Settings_Frame.Content is SettingsDefault)
            {
                Default_Btn.Background = selec;
                page_to_load = 0;
            }
            else if (Settings_Frame.Content is SettingsMachine)
            {
                Machine_Btn.Background = selec;
                page_to_load = 1;
            }
            else if (Settings_Frame.Content is SettingsHoming)
            {
                Homing_Btn.Background = selec;
                page_to_load = 2;
            }
            else if (Settings_Frame.Content is SettingsInputs)
            {
                Inputs_Btn.Background = selec;
                page_to_load = 3;
            }
            else if (Settings_Frame.Content is SettingsOutputs)
            {
                Outputs_Btn.Background = selec;
                page_to_load = 4;
            }
            else if (Settings_Frame.Content is SettingsSafeZ)
            {
                SafeZ_Btn.Background = selec;
                page_to_load = 5;
            }
            else if (Settings_Frame.Content is SettingsSpindle)
            {
                Spindle_Btn.Background = selec;
                page_to_load = 6;
            }
            else if (Settings_Frame.Content is SettingsToolSensors)
            {
                ToolsSensors_Btn.Background = selec;
                page_to_load = 7;
            }
            else if (Settings_Frame.Content is SettingsMPG)
            {
                MPG_Btn.Background = selec;
                page_to_load = 8;
            }
            else if (Settings_Frame.Content is SettingsOther)
            {
                Other_Btn.Background = selec;
                page_to_load = 9;
            }
        }

        #endregion Page Loader

        #region Pages
        /// <summary>
        /// Once created, these pages live for the whole process and are shared by every
        /// SettingsWindow. Each page therefore has to refresh itself from the settings in its
        /// Loaded handler.
        /// </summary>
        private static SettingsDefault? default_settings_page;
        private static SettingsMachine? machine_settings_page;
        private static SettingsHoming? homing_settings_page;
        private static SettingsInputs? inputs_settings_page;
        private static SettingsOutputs? outputs_settings_page;
        private static SettingsSafeZ? safe_z_settings_page;
        private static SettingsSpindle? spindle_settings_page;
        private static SettingsToolSensors? tool_sensors_settings_page;
        private static SettingsMPG? mpg_settings_page;
        private static SettingsOther? other_settings_page;

        #endregion Pages

    }
}
