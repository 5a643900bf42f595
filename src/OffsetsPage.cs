/*
 * Builds an editable table of the stored work offsets in code: one row per offset, with a
 * clickable label followed by six text boxes, one per Point6F element. Row r always stands for
 * offset number r + 54, and each box finds its offset and element from its Grid row and column, so
 * no other mapping is kept. Clicking a label selects that offset on MainWindow.machine, and
 * editing a box writes one element back to Offsets when focus leaves or Return is pressed.
 * HighlightActiveOffsetLine marks the selected row, or the separate G53 header label for the zero
 * offset.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PathMaster
{
	public partial class OffsetsPage : Page
	{
		public OffsetsPage()
		{
			InitializeComponent();
		}

		private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			Thumb thumb = e.OriginalSource as Thumb;
			if (thumb == null)
			{
				return;
			}
			ScrollBar scrollBar = thumb.TemplatedParent as ScrollBar;
			if (scrollBar != null)
			{
				// Moves the scroll bar by the drag distance, clamped so the value stays between
				// Minimum and Maximum.
				scrollBar.Value = Math.Max(scrollBar.Minimum, Math.Min(scrollBar.Maximum, scrollBar.Value + e.VerticalChange));
			}
		}

		public void UpdateAll()
		{
			UpdateFields();
			HighlightActiveOffsetLine();
		}

		private void Add_Lines(int first = 0, int last = Offsets.MAX_OFFSETS - 1)
		{
			// All 107 row definitions are created on the first call, so rows built later by the
			// deferred call already have their place in the grid.
			while (OffsetsGrid.RowDefinitions.Count < Offsets.MAX_OFFSETS)
			{
				OffsetsGrid.RowDefinitions.Add(new RowDefinition
				{
					MinHeight = 40.0
				});
			}
			for (int row = first; row <= last; row++)
			{
				int offset_num = row - 6;
				Label label = new Label();
				label.Foreground = new SolidColorBrush(Colors.Silver);
				label.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
				label.Margin = new Thickness(0.0, 1.0, 1.0, 1.0);
				label.Padding = new Thickness(10.0, 5.0, 5.0, 5.0);
				label.VerticalContentAlignment = VerticalAlignment.Center;
				label.Content = "G54 P" + offset_num;
				Color color = ((row % 2 == 0) ? Color.FromArgb(64, 0, 0, 0) : Color.FromArgb(92, 0, 0, 0));
				label.Background = new SolidColorBrush(color);
				// Rows 0 to 5 read G54 to G59; from row 6 on the label reads G54 P plus the row
				// minus 6, e.g. row 10 shows G54 P4 while its values come from offset 64.
				if (row <= 5)
				{
					offset_num = Offsets.OFFSET_START + row;
					label.Content = "G" + offset_num;
				}
				label.SetValue(Grid.RowProperty, row);
				label.MouseDown += Labels_MouseDown;
				OffsetsGrid.Children.Add(label);
				for (int i = 0; i < 6; i++)
				{
					TextBox textBox = new TextBox();
					textBox.Foreground = new SolidColorBrush(Colors.White);
					textBox.CaretBrush = new SolidColorBrush(Colors.White);
					textBox.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
					textBox.Margin = new Thickness(1.0, 1.0, 1.0, 1.0);
					textBox.Padding = new Thickness(5.0, 5.0, 10.0, 5.0);
					textBox.VerticalContentAlignment = VerticalAlignment.Center;
					textBox.HorizontalContentAlignment = HorizontalAlignment.Right;
					textBox.SelectionBrush = new SolidColorBrush(Colors.White);
					textBox.SelectionOpacity = 0.25;
					// Column 1 holds element 0, since the label takes column 0; "0.000###" shows
					// three to six decimals, e.g. 1.5 becomes 1.500.
					double datum = Offsets.Get(row + Offsets.OFFSET_START)[i];
					textBox.Text = datum.ToString("0.000###", ic);
					color = ((row % 2 == 0) ? Color.FromArgb(64, 0, 0, 0) : Color.FromArgb(92, 0, 0, 0));
					textBox.Background = new SolidColorBrush(color);
					textBox.SetValue(Grid.RowProperty, row);
					textBox.SetValue(Grid.ColumnProperty, i + 1);
					textBox.SetValue(ScrollViewer.PanningModeProperty, PanningMode.None);
					textBox.TextChanged += TB_TextChanged;
					textBox.LostFocus += TB_LostFocus;
					textBox.MouseDoubleClick += TB_DoubleClick;
					textBox.KeyDown += TB_KeyDown;
					OffsetsGrid.Children.Add(textBox);
				}
			}
		}

		public void HighlightActiveOffsetLine()
		{
			foreach (Label item in OffsetsGrid.Children.OfType<Label>())
			{
				int row = (int)item.GetValue(Grid.RowProperty);
				Color color = ((row % 2 == 0) ? Color.FromArgb(64, 0, 0, 0) : Color.FromArgb(92, 0, 0, 0));
				item.Background = new SolidColorBrush(color);
				item.Foreground = new SolidColorBrush(Colors.Silver);
				// Only the row whose number plus 54 equals the selected offset is lit; with 53
				// selected no row matches, and the G53 label below is lit instead.
				if (row + Offsets.OFFSET_START == MainWindow.machine.OffsetNum)
				{
					item.Background = new SolidColorBrush(Color.FromRgb(7, 140, 230));
					item.Foreground = new SolidColorBrush(Colors.White);
					SelOffsLabel.Content = item.Content?.ToString() + " selected";
				}
			}
			G53Label.Background = new SolidColorBrush(Colors.Transparent);
			G53Label.Foreground = new SolidColorBrush(Colors.Silver);
			if (MainWindow.machine.OffsetNum == Offsets.ZERO_OFFSET)
			{
				G53Label.Background = new SolidColorBrush(Color.FromRgb(7, 140, 230));
				G53Label.Foreground = new SolidColorBrush(Colors.White);
				SelOffsLabel.Content = "G53 — Zero offset";
			}
		}

		private void Labels_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is Label label))
			{
				return;
			}
			int offset_num = (int)label.GetValue(Grid.RowProperty);
			// G53Label sits in the header grid, where its row reads 0, so it is found by name and
			// given -1 to reach offset 53.
			if (label.Name == "G53Label")
			{
				offset_num = -1;
			}
			MainWindow.machine.OffsetNum = offset_num + Offsets.OFFSET_START;
			UI.UpdateCoords();
			UI.UpdateActGCodes();
			MainWindow.Update3D();
		}

		private void OfsetsPage_Initialized(object sender, EventArgs e)
		{
			// Only the first 12 rows are built during initialisation; the other 95 are added later
			// at Background dispatcher priority, then highlighted and filled from Offsets.
			Add_Lines(0, 11);
			HighlightActiveOffsetLine();
			Dispatcher.BeginInvoke(() => {
								Add_Lines(12, Offsets.MAX_OFFSETS - 1);
								HighlightActiveOffsetLine();
								UpdateFields();
			}, System.Windows.Threading.DispatcherPriority.Background);
		}

		private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				textBox.SelectAll();
			}
		}

		private void TB_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!(sender is TextBox textBox))
			{
				return;
			}
			int row = (int)textBox.GetValue(Grid.RowProperty);
			int elm_pos = (int)textBox.GetValue(Grid.ColumnProperty) - 1;
			// The offset is stored only when the cleaned text parses with the invariant culture;
			// the box then shows the stored value either way.
			if (float.TryParse(Formatter.Clean_FPText(textBox.Text), NumberStyles.Float, ic, out var result))
			{
				Offsets.SetElm(row + Offsets.OFFSET_START, elm_pos, result);
			}
			textBox.Text = Offsets.GetElm(row + Offsets.OFFSET_START, elm_pos).ToString("0.000###", ic);
			UI.UpdateCoords();
			UI.UpdateActGCodes();
			MainWindow.Update3D();
		}

		private void TB_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The focus check lets UpdateFields set text on unfocused boxes without the cleaning
			// step.
			if (sender is TextBox textBox && textBox.IsFocused)
			{
				string text = Formatter.Clean_FPText(textBox.Text);
				// The caret moves by the change in length, e.g. with the caret at 5 and one
				// character removed it lands on 4, never below 0.
				int caret = textBox.CaretIndex + (text.Length - textBox.Text.Length);
				textBox.Text = text;
				textBox.CaretIndex = Math.Max(0, caret);
			}
		}

		private void UpdateFields()
		{
			foreach (TextBox item in OffsetsGrid.Children.OfType<TextBox>())
			{
				int row = (int)item.GetValue(Grid.RowProperty);
				int elm_pos = (int)item.GetValue(Grid.ColumnProperty) - 1;
				// Focused boxes are skipped so an edit in progress is not overwritten.
				if (!item.IsFocused)
				{
					double datum = Offsets.Get(row + Offsets.OFFSET_START)[elm_pos];
					item.Text = datum.ToString("0.000###", ic);
				}
			}
		}

		private void TB_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Return commits the value through the same path as losing focus, then selects the
				// text for the next entry.
				TB_LostFocus(sender, e);
				if (sender is TextBox textBox)
				{
					textBox.SelectAll();
				}
			}
		}

		private void Border_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
		}

		private readonly CultureInfo ic = CultureInfo.InvariantCulture;
	}
}
