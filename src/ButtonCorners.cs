/*
 * Declares an attached CornerRadius property, Corners, that XAML can set on any element as
 * ButtonCorners.Corners; the static Get/Set pair is the accessor form WPF expects for attached
 * properties, and the default is zero radius on every corner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.ConstrainedExecution;
using System.Data;
using static System.Net.Mime.MediaTypeNames;

namespace PathMaster 
{
public class ButtonCorners
{
    public static readonly DependencyProperty CornersProperty =
        DependencyProperty.RegisterAttached("Corners", typeof(CornerRadius), typeof(ButtonCorners), new PropertyMetadata(new CornerRadius(0)));

    public static void SetCorners(UIElement element, CornerRadius value)
    {
        element.SetValue(CornersProperty, value);
    }

    public static CornerRadius GetCorners(UIElement element)
    {
        return (CornerRadius)(element.GetValue(CornersProperty));
    }
}
}
