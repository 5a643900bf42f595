/*
 * Shows the tool table as a grid of 100 rows built in code: column 0 is a clickable label with the
 * tool number, and columns 1 to 6 are text boxes for pocket, name, diameter, diameter offset,
 * length and length offset. Each edit is filtered as it is typed, then committed on focus loss or
 * Enter by reading the tool from Tools, changing one field and storing it back with SetTool.
 * Clicking a number label makes that tool active on MainWindow.machine, applies its length
 * compensation and moves the orange highlight. Rows are built in two passes, and the highlight and
 * field texts are refreshed after each pass, since the later rows do not exist at first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PathMaster
{
    /// <summary>
    /// Логика взаимодействия для ToolsPage.xaml
    /// </summary>
    public partial class ToolsPage : Page
    {
        /// <summary>
        /// Grid row (tool number minus 1) that is highlighted now, so HighlightLine can restore its
        /// stripe; it becomes -1 after tool 0 is selected.
        /// </summary>
        private int line_selected;
        private readonly CultureInfo ic = CultureInfo.InvariantCulture;

        public ToolsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the rows from first to last inclusive, 0-based. Each row gets a number label in
        /// column 0 and text boxes in columns 1 to 6, and calling it again for a range already
        /// built adds a second set of controls.
        /// </summary>
        private void Add_Lines(int first = 0, int last = Tools.MAX_TOOLS - 1)
        {
            // All 100 row definitions are made on the first call, whatever range is asked for, so
            // the controls of a later batch have rows to land in.
            while (ToolsGrid.RowDefinitions.Count < Tools.MAX_TOOLS)
            {
                ToolsGrid.RowDefinitions.Add(new RowDefinition
                {
                    MinHeight = 40.0
                });
            }

            for (var i = first; i <= last; i++)
            {
                var label = new Label
                {
                    Foreground = new SolidColorBrush(Colors.Silver),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 1, 1, 1),
                    Padding = new Thickness(10, 5, 10, 5),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Content = (i + 1).ToString()
                };

                // Rows alternate between two shades, with even rows lighter; HighlightLine uses
                // the same pair to restore a row.
                var color = (i % 2 == 0
                    ? Color.FromArgb(0x40, 0x00, 0x00, 0x00)
                    : Color.FromArgb(0x5C, 0x00, 0x00, 0x00));
                label.Background = new SolidColorBrush(color);
                label.SetValue(Grid.RowProperty, i);

                label.MouseDown += Labels_MouseDown;

                ToolsGrid.Children.Add(label);

                for (var j = 1; j <= 6; j++)
                {
                    var tb = new TextBox
                    {
                        Foreground = new SolidColorBrush(Colors.White),
                        Padding = new Thickness(5, 5, 10, 5),
                        Margin = new Thickness(1, 1, 1, 1),
                        BorderThickness = new Thickness(0, 0, 0, 0),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        SelectionBrush = new SolidColorBrush(Colors.White),
                        SelectionOpacity = 0.25
                    };

                    // Columns 3 and 4, diameter and its offset, cannot be edited on this page.
                    if (j == 3 || j == 4)
                    {
                        tb.IsEnabled = false;
                        tb.Background = new SolidColorBrush(Color.FromArgb(0x80, 0x40, 0x40, 0x40));
                    }

                    if (j == 2)
                    {
                        tb.HorizontalContentAlignment = HorizontalAlignment.Left;
                        tb.Padding = new Thickness(10, 5, 5, 5);
                    }
                    if(j == 1)
                    {
                        tb.HorizontalContentAlignment = HorizontalAlignment.Center;
                    }
                        

                    color = (i % 2 == 0
                        ? Color.FromArgb(0x40, 0x00, 0x00, 0x00)
                        : Color.FromArgb(0x5C, 0x00, 0x00, 0x00));
                    tb.Background = new SolidColorBrush(color);
                    tb.SetValue(Grid.RowProperty, i);
                    tb.SetValue(Grid.ColumnProperty, j);
                    tb.SetValue(ScrollViewer.PanningModeProperty, PanningMode.None);

                    // TextChanged filters each change, while LostFocus and Enter commit the value
                    // to the table.
                    tb.TextChanged += TB_Text_Changed;
                    tb.LostFocus += TB_LostFocus;
                    tb.MouseDoubleClick += TB_DoubleClick;
                    tb.KeyDown += TB_KeyDown;

                    ToolsGrid.Children.Add(tb);
                }
            }
        }

        public void HighlightLine(int tool_num)
        {
            // Tool numbers are 1-based and rows 0-based. Tool 0 gives row -1, which matches no
            // label, so nothing is highlighted and the bottom text keeps its old value.
            tool_num--;
            foreach (var child in ToolsGrid.Children.OfType<Label>())
            {
                // The old row goes back to its stripe before the new one is painted, so one label
                // at a time stays orange.
                if ((int)child.GetValue(Grid.RowProperty) == line_selected)
                {
                    if (line_selected % 2 != 0)
                        child.Background = new SolidColorBrush(Color.FromArgb(0x5C, 0x00, 0x00, 0x00));
                    else
                        child.Background = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0x00));

                    child.Foreground = new SolidColorBrush(Colors.Silver);
                }

                if ((int)child.GetValue(Grid.RowProperty) == tool_num)
                {
                    child.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0x76, 0x1E));
                    child.Foreground = new SolidColorBrush(Colors.White);
                    BottomLabel.Content = $"Tool {child.Content?.ToString()} selected";
                }

            }
            line_selected = tool_num;
            UI.UpdateToolBlock();
        }


        private void Labels_MouseDown(object sender, RoutedEventArgs e)
        {
            if (sender is Label label)
            {
                var row = (int)label.GetValue(Grid.RowProperty);
                // Row 4 is tool 5.
                row++;

                // The highlight then follows the machine's active number as read back, not the
                // clicked row itself.
                MainWindow.machine.ActiveToolNumber = row;
                MainWindow.machine.ActivateToolLengthCompensation();
                HighlightLine(MainWindow.machine.ActiveToolNumber);
            }
        }

        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.SelectAll();
            }
        }

        private void TB_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter commits without moving focus. Because the box keeps focus, UpdateField
                // leaves its cleaned text as typed and does not reformat it.
                TB_LostFocus(sender, e);

                if (sender is TextBox tb)
                {
                    tb.SelectAll();
                }
            }
        }

        private void TB_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var row = (int)tb.GetValue(Grid.RowProperty);
                var column = (int)tb.GetValue(Grid.ColumnProperty);

                var t = tb.Text;

                // Columns 3 to 6 go through Formatter.Clean_FPText and column 1 through
                // Formatter.Clean_IntText, while the name in column 2 is kept as typed.
                if (column > 2)
                {
                    t = Formatter.Clean_FPText(t);
                }

                if (column < 2)
                {
                    t = Formatter.Clean_IntText(t);
                }

                // The caret keeps its distance from the end of the text: "12a3" with the caret at
                // 4, cleaned to "123", gives 4 + (3 - 4) = 3, and Math.Max keeps it from going
                // below 0.
                var caret = tb.CaretIndex + (t.Length - tb.Text.Length);

                tb.Text = t;
                tb.CaretIndex = Math.Max(0, caret);

                try
                {
                    // Tool is a struct, so this is a copy; the change below is stored only by the
                    // SetTool call.
                    var tool = Tools.GetTool(row + 1);
                    var d = 0.0f;

                    switch (column)
                    {
                        case 1: // Pocket
                            if (int.TryParse(tb.Text, NumberStyles.Integer, ic, out var pocketValue))
                            {
                                tool.pocket = pocketValue;
                            }
                            else
                            {
                                // An empty or unreadable pocket becomes -1 and is then shown as an
                                // empty cell.
                                tool.pocket = -1;
                            }
                            break;

                        case 2: // Name
                            tool.name = tb.Text.Trim();
                            break;

                        case 3: // Diameter
                            // Float columns keep the old value when parsing fails, and UpdateField
                            // then writes that old value back into the box.
                            if (float.TryParse(tb.Text, NumberStyles.Float, ic, out d))
                            {
                                tool.d_diam = d;
                            }
                            break;

                        case 4: // Diameter precision
                            if (float.TryParse(tb.Text, NumberStyles.Float, ic, out d))
                            {
                                tool.d_plus = d;
                            }
                            break;

                        case 5: // Length
                            if (float.TryParse(tb.Text, NumberStyles.Float, ic, out d))
                            {
                                tool.h_length = d;
                            }
                            break;

                        case 6: // Length precision
                            if (float.TryParse(tb.Text, NumberStyles.Float, ic, out d))
                            {
                                tool.h_plus = d;
                            }
                            break;
                    }

                    Tools.SetTool(row + 1, tool);
                    UpdateField(tb);
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error updating tool: " + exc.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // These refresh calls run on every commit, even when no value changed or the sender
            // was not a text box.
            UI.UpdateToolBlock();
            UI.UpdateCoords();
            MainWindow.Update3D();
        }

        private void TB_Text_Changed(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var column = (int)tb.GetValue(Grid.ColumnProperty);
                var t = tb.Text;

                if (column > 2)
                {
                    t = Formatter.Clean_FPText(t);
                }

                if (column < 2)
                {
                    t = Formatter.Clean_IntText(t);
                }

                // Same caret rule as on commit, applied on every change so the box is cleaned
                // while the user types.
                var caret = tb.CaretIndex + (t.Length - tb.Text.Length);

                tb.Text = t;
                tb.CaretIndex = Math.Max(0, caret);
            }
        }

        private void Tools_Page_Initialized(object sender, EventArgs e)
        {
            // The first 12 rows are built and filled at once. The other 88 are queued at
            // Background priority, which the dispatcher runs after layout and rendering, and the
            // highlight and all fields are then refreshed again to cover the new boxes.
            Add_Lines(0, 11);
            HighlightLine(MainWindow.machine.ActiveToolNumber);
            UpdateAllFields();

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                Add_Lines(12, Tools.MAX_TOOLS - 1);
                HighlightLine(MainWindow.machine.ActiveToolNumber);
                UpdateAllFields();
            }));
        }

        /// <summary>
        /// Redraws the highlight from the machine's active tool and every field from the Tools
        /// table.
        /// </summary>
        public void UpdateAll()
        {
            HighlightLine(MainWindow.machine.ActiveToolNumber);
            UpdateAllFields();
        }

        private void UpdateAllFields()
        {
            foreach (var child in ToolsGrid.Children.OfType<TextBox>())
            {
                UpdateField(child);
            }
        }

        /// <summary>
        /// Reads the tool for the box's row and writes only the field its column names, with
        /// numbers formatted in the invariant culture.
        /// </summary>
        private void UpdateField(object sender)
        {
            if (sender is TextBox tb)
            {
                var row = (int)tb.GetValue(Grid.RowProperty);
                var column = (int)tb.GetValue(Grid.ColumnProperty);

                // A focused box is skipped, so a refresh does not overwrite text that is being
                // edited.
                if (row < Tools.MAX_TOOLS && !tb.IsFocused)
                {
                    try
                    {
                        var tool = Tools.GetTool(row + 1);

                        switch (column)
                        {
                            case 1: // Pocket
                                // A negative pocket shows as empty, matching the -1 that
                                // TB_LostFocus stores for an empty cell.
                                if (tool.pocket >= 0)
                                {
                                    tb.Text = tool.pocket.ToString();
                                }
                                else
                                {
                                    tb.Text = string.Empty;
                                }
                                break;

                            case 2: // Name
                                tb.Text = tool.name;
                                break;

                            case 3: // Diameter
                                tb.Text = tool.d_diam.ToString("0.000###", ic);
                                break;

                            case 4: // Diameter precision
                                // Offsets always carry a sign: 0.05 shows as +0.050, -0.1 as
                                // -0.100, and zero as +0.000 through the third section.
                                tb.Text = tool.d_plus.ToString("+0.000###;-0.000###;+0.000###", ic);
                                break;

                            case 5: // Length
                                tb.Text = tool.h_length.ToString("0.000###", ic);
                                break;

                            case 6: // Length precision
                                tb.Text = tool.h_plus.ToString("+0.000###;-0.000###;+0.000###", ic);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error updating field: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
