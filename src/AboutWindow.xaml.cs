/*
 * Fills the About dialog with the program's version, revision, build date and the controller's
 * firmware name, and closes it on Enter, Escape, a click on the text or background, or OK. The
 * constructor attaches one stored handler to the active controller's FirmwareNameReceived event,
 * and the Closed handler removes that same delegate, so the subscription lasts only as long as the
 * window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Reflection;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using OpenTK.Mathematics;
using Jace;

namespace PathMaster 
{
public partial class AboutWindow : Window
{
    /// <summary>
    /// Kept in a field because the unsubscription on close needs this exact delegate instance; a
    /// new lambda there would match nothing.
    /// </summary>
    private readonly EventHandler<string> firmwareNameHandler;

    public AboutWindow()
    {
        InitializeComponent();

        firmwareNameHandler = (s, name) => 
        {
            UpdateFirmwareVersion(name);
        };

        if (MainWindow.active_controller != null)
        {
            MainWindow.active_controller.FirmwareNameReceived += firmwareNameHandler;
            UpdateFirmwareVersion(null);
        }
    }
    
    private void UpdateFirmwareVersion(string version)
    {
        // BeginInvoke queues the work on the window's UI thread, so the event may be raised from
        // any thread; the lambda runs later, not before this call returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (version == null)
            {
                version = MainWindow.active_controller?.GetCurrentFirmwareName();
                if (string.IsNullOrEmpty(version))
                {
                    // No name is known yet, so one is requested and the text keeps its XAML
                    // default until the handler passes a name back into this method.
                    MainWindow.active_controller?.RequestFirmwareName();
                    return;
                }
            }

            if (!string.IsNullOrEmpty(version))
            {
                Firm_TB.Text = $"Firmware: {version}";
            }
        }));
    }   

    private void About_Window_Loaded(object sender, RoutedEventArgs e)
    {
        DateTime now = DateTime.Now;
        // Within a fixed calendar window around the turn of the year another background is used,
        // with white text so it stays readable.
        if (now.Month == 12 && now.Day >= 25 || now.Month == 1 && now.Day <= 13)
        {
            back_image.Source = new BitmapImage(new Uri("/Images/back_2.jpg", UriKind.Relative));
            back_image.Stretch = Stretch.UniformToFill;
            Version_TB.Foreground = Brushes.White;
            Date_TB.Foreground = Brushes.White;
            Rev_TB.Foreground = Brushes.White;
            Firm_TB.Foreground = Brushes.White;
            Copyright_TB.Foreground = Brushes.White;
            Site_TB.Foreground = Brushes.White;
        }

        Main_Grid.LayoutTransform = new ScaleTransform(MainWindow.scale,MainWindow.scale);
        
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        if (v == null) return;
        // Day count between two fixed days; subtracting it from Build makes the shown build number
        // count days from the later one, e.g. Build = ref_date + 42 shows as Major.Minor.42.
        int ref_date = (new DateTime(2025, 01, 01) - new DateTime(2000, 01, 01)).Days;

        #pragma warning disable IDE0017 // Упростите инициализацию объектов
        Version_TB.Text = $"Version: {v.Major}.{v.Minor}.{v.Build - ref_date}";
        Rev_TB.Text = $"Revision: {v.Revision}";
    
        // Build is read as days since the base day and Revision as seconds since midnight halved,
        // as in wildcard assembly versions; Revision 21600 adds 43200 s, i.e. noon.
        DateTime compiled = new DateTime(2000, 01, 01);
        compiled = compiled.AddDays(v.Build);
        compiled = compiled.AddSeconds(v.Revision * 2);
        Date_TB.Text = compiled.ToShortDateString();
        Copyright_TB.Text = "© Иванов И. И. " + compiled.Year;
        #pragma warning restore IDE0017 // Упростите инициализацию объектов
    }

    private void About_Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if(e.Key == Key.Enter || e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Back_Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void Close_BtnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void EMail_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("mailto:author@cnc-software.example") { UseShellExecute = true });        
    }

    private void Site_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.cnc-software.example/") { UseShellExecute = true });        
    }
    private void About_Window_Closed(object sender, EventArgs e)
    {
        if (MainWindow.active_controller != null)
        {
            // Detaching lets the controller drop its reference to this window, so a closed dialog
            // is neither kept alive nor updated by later firmware events.
            MainWindow.active_controller.FirmwareNameReceived -= firmwareNameHandler;
        }
    }
}
}
