/*
 * Handles the main window's input events and pushes the results into the machine state, the
 * controller and the screen. Splitter drags only start drag_compl_timer, while
 * Splitters_Refinement snaps MainGrid's panel columns so a splitter edge lands on a header or
 * button. Numeric text boxes are cleaned on every keystroke and committed to the machine on focus
 * loss. Reset and halve buttons either send absolute coordinates to active_controller or rewrite
 * the active work offset. Spindle override changes are clamped to 0–2 and passed to
 * Update_SPOFields. Most handlers end by moving focus to focus_rect and refreshing UI blocks,
 * coordinates and the 3D view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;


namespace PathMaster
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Utility Functions

		private void SplitterL_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			// Both splitters start the same drag_compl_timer rather than changing column widths
			// here.
			drag_compl_timer.Start();
		}


		private void SplitterR_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			drag_compl_timer.Start();
		}

		//function that snaps the panels of the main grid together when splitter gets close to them
		//allows to optimize window structure specific for each user
		private void Splitters_Refinement()
		{
			// Each entry is the X of LS's right edge in a target element's coordinates, so a value
			// near zero means that edge lines up with the element's left edge.
			List<double> margin_shifts = [];
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), PC_Header).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), FR_Header).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), SC_Header).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), Tool_Header).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), MC_Header).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), B_Plus_Btn).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), X_Minus_Btn).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), Y_Minus_Btn).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(LS.ActualWidth, 0), X_Plus_Btn).X);
			margin_shifts.Add(LS.TranslatePoint(new Point(-Start_Btn.ActualWidth, 0), Start_Btn).X);
			List<double> margin_shifts_right = [];
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), FR_Header).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), SC_Header).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), Tool_Header).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), MC_Header).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), B_Plus_Btn).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), X_Minus_Btn).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), Y_Minus_Btn).X);
			margin_shifts_right.Add(RS.TranslatePoint(new Point(RS.ActualWidth, 0), X_Plus_Btn).X);
			// The right list measures splitter RS in the same way, and the last entry uses an
			// offset point built from MC_Header's width.
			margin_shifts_right.Add(RS.TranslatePoint(new Point(-MC_Header.ActualWidth, 0), MC_Header).X);

			foreach (double shift in margin_shifts)
			{
				// Only gaps under 15 device-independent pixels snap, and the sign of the shift
				// says which way the splitter moves.
				if (Math.Abs(shift) < 15)
				{
					// Width moves from column 0 to column 2 and is clamped at zero; with actual
					// widths 300 and 500 and a shift of 8 they become 292 and 508 stars.
					// ActualWidth does not change until the next layout pass, so with several
					// matches each one is computed from the same base and the last one wins.
					MainGrid.ColumnDefinitions[0].Width = new GridLength(Math.Max(0, MainGrid.ColumnDefinitions[0].ActualWidth - shift), GridUnitType.Star);
					MainGrid.ColumnDefinitions[2].Width = new GridLength(Math.Max(0, MainGrid.ColumnDefinitions[2].ActualWidth + shift), GridUnitType.Star);
					// Column 4 is rewritten as a star equal to its pixel width so all three stars
					// share one unit and keep their proportions.
					MainGrid.ColumnDefinitions[4].Width = new GridLength(MainGrid.ColumnDefinitions[4].ActualWidth, GridUnitType.Star);
				}
			}

			foreach (double shift in margin_shifts_right)
			{
				if (Math.Abs(shift) < 15)
				{
					// Works on the stored star values rather than ActualWidth, so any adjustment
					// made by the left loop is carried into the right one.
					MainGrid.ColumnDefinitions[2].Width = new GridLength(Math.Max(0, MainGrid.ColumnDefinitions[2].Width.Value - shift), GridUnitType.Star);
					MainGrid.ColumnDefinitions[4].Width = new GridLength(Math.Max(0, MainGrid.ColumnDefinitions[4].Width.Value + shift), GridUnitType.Star);
				}
			}
		}


		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Moving focus away raises LostFocus, which commits the typed value.
			if (e.Key == Key.Enter)
				focus_rect.Focus();
		}


		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (sender is not TextBox text_box)
				return;
			// The result of TryParse is discarded, so text that does not parse commits 0; it is
			// parsed with the ic culture after cleaning.
			_ = float.TryParse(Formatter.Clean_FPText(text_box.Text), NumberStyles.Float, ic, out float val);

			if (text_box == FR_Override_TBox)
				Update_FROFields(val / 100f);
			if (text_box == SP_Override_TBox)
				Update_SPOFields(val / 100f);
			if (text_box == FR_F_TBox)
			{
				machine.FeedrateVal = val;
				UI.UpdateFROBlock();
			}
			if (text_box == SP_S_TBox)
			{
				machine.SpindleVal = val;
				UI.UpdateSPOBlock();
			}
			if (text_box == T_ToolN_TBox)
			{
				// The cast truncates the parsed value, and tool length compensation is switched
				// before the tool and tools-page views read it.
				machine.ActiveToolNumber = (int)val;
				machine.ActivateToolLengthCompensation();
				UI.UpdateToolBlock();
				UI.ToolsPageUpdateAll();
			}

			// The coordinate boxes assign nothing here; they only trigger a refresh of coordinates
			// and offsets.
			if (text_box == X_Coord || text_box == Y_Coord || text_box == Z_Coord || text_box == A_Coord || text_box == B_Coord || text_box == C_Coord)
			{
				UI.UpdateCoords();
				UI.OffsetsPageUpdateAll();
			}

			// Clears the select-all left by a double-click.
			text_box.SelectionLength = 0;
			Update3D();
		}


		private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (sender is TextBox text_box)
				text_box.SelectAll();
		}


		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tbox = (TextBox)sender;
			// Only reformats while the user is editing, so text set in code is left alone; setting
			// Text re-raises TextChanged, and that second pass changes nothing because the text is
			// already clean.
			if (tbox.IsFocused)
			{
				int pos = tbox.CaretIndex;
				string newText = Formatter.Clean_FPText(tbox.Text);
				// The percent and integer cleaners work on the raw text and replace the
				// floating-point result.
				if (tbox.Name == "SP_Override_TBox" || tbox.Name == "FR_Override_TBox")
					newText = Formatter.Clean_PercentText(tbox.Text);
				if (tbox.Name == "T_ToolN_TBox")
					newText = Formatter.Clean_IntText(tbox.Text);
				// The caret moves back by the number of removed characters: "12a3" with the caret
				// at 3 becomes "123" with the caret at 2.
				pos += newText.Length - tbox.Text.Length;
				tbox.Text = newText;
				tbox.CaretIndex = Math.Max(0, pos);
			}
		}

		private void ToolBlock_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UI.UpdateToolBlock();
		}

		//Fast open tab code
		private void FastOpen_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Events with no vertical movement, such as horizontal changes, are ignored.
			if (e.VerticalChange == 0)
				return;
			// Buttons stop taking hits while the list scrolls, so a swipe cannot press one.
			if (!is_scrolling)
			{
				is_scrolling = true;
				SetButtonsHitTestVisible(false);
			}
			// Restarting the timer on every scroll event means the buttons come back only after
			// scrolling has been idle for one full interval.
			scroll_timer.Stop();
			scroll_timer.Start();
		}


		private void ScrollTimer_Tick(object? sender, EventArgs e)
		{
			scroll_timer.Stop();
			is_scrolling = false;
			SetButtonsHitTestVisible(true);
		}


		private void SetButtonsHitTestVisible(bool is_visible)
		{
			foreach (var child in FastOpen_StackPanel.Children.OfType<Button>())
			{
				child.IsHitTestVisible = is_visible;
			}
		}
        #endregion

        #region ManualControls
        private void Reset_BtnClick(object sender, RoutedEventArgs e)
		{
			focus_rect.Focus();
			// In absolute mode or with offset 53 the controller is told the new machine position;
			// every axis except the chosen one is NaN.
			if (abs_coords || machine.OffsetNum == Offsets.ZERO_OFFSET)
			{
				switch (((Button)sender).Name)
				{
					case "ResetX":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { X = 0 });
						break;
					case "ResetY":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { Y = 0 });
						break;
					case "ResetZ":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { Z = 0 });
						break;
					case "ResetA":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { A = 0 });
						break;
					case "ResetB":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { B = 0 });
						break;
					case "ResetC":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { C = 0 });
						break;
					case "ResetAll":
						// ResetAll sends a default Point6F instead of one filled with NaN.
						active_controller.SendAbsCoords(new Point6F());
						break;
					default:
						break;
				}
			}
			else
			{
				switch (((Button)sender).Name)
				{
					case "ResetX":
						// The chosen offset axis is set to the absolute position minus tool
						// compensation; with abs X 120 and compensation 0 the X offset becomes
						// 120.
						machine.SetActOffsElm(0, (abs - machine.ActiveToolCompensation).X);
						break;
					case "ResetY":
						machine.SetActOffsElm(1, (abs - machine.ActiveToolCompensation).Y);
						break;
					case "ResetZ":
						machine.SetActOffsElm(2, (abs - machine.ActiveToolCompensation).Z);
						break;
					case "ResetA":
						machine.SetActOffsElm(3, (abs - machine.ActiveToolCompensation).A);
						break;
					case "ResetB":
						machine.SetActOffsElm(4, (abs - machine.ActiveToolCompensation).B);
						break;
					case "ResetC":
						machine.SetActOffsElm(5, (abs - machine.ActiveToolCompensation).C);
						break;
					case "ResetAll":
						machine.ActOffs = abs - machine.ActiveToolCompensation;
						break;
					default:
						break;
				}
			}

			UI.UpdateCoords();
			Update3D();
			UI.OffsetsPageUpdateAll();
		}


		private void SetDiv2_BtnClick(object sender, RoutedEventArgs e)
		{
			focus_rect.Focus();
			if (abs_coords || machine.OffsetNum == Offsets.ZERO_OFFSET)
			{
				switch (((Button)sender).Name)
				{
					case "SetXDiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { X = abs.X / 2 });
						break;
					case "SetYDiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { Y = abs.Y / 2 });
						break;
					case "SetZDiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { Z = abs.Z / 2 });
						break;
					case "SetADiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { A = abs.A / 2 });
						break;
					case "SetBDiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { B = abs.B / 2 });
						break;
					case "SetCDiv2":
						active_controller.SendAbsCoords(new Point6F(float.NaN) { C = abs.C / 2 });
						break;
					case "SetAllDiv2":
						// Halves every axis of the absolute position in one command.
						active_controller.SendAbsCoords(abs / 2);
						break;
					default:
						break;
				}
			}
			else 
			{

				switch (((Button)sender).Name)
				{
					case "SetXDiv2":
						// The new offset is the midpoint of the current position and the old
						// offset, less compensation: abs 100, offset 40 and compensation 0 give
						// 70.
						machine.SetActOffsElm(0, (abs + machine.ActOffs - machine.ActiveToolCompensation).X / 2);
						break;
					case "SetYDiv2":
						machine.SetActOffsElm(1, (abs + machine.ActOffs - machine.ActiveToolCompensation).Y / 2);
						break;
					case "SetZDiv2":
						machine.SetActOffsElm(2, (abs + machine.ActOffs - machine.ActiveToolCompensation).Z / 2);
						break;
					case "SetADiv2":
						machine.SetActOffsElm(3, (abs + machine.ActOffs - machine.ActiveToolCompensation).A / 2);
						break;
					case "SetBDiv2":
						machine.SetActOffsElm(4, (abs + machine.ActOffs - machine.ActiveToolCompensation).B / 2);
						break;
					case "SetCDiv2":
						machine.SetActOffsElm(5, (abs + machine.ActOffs - machine.ActiveToolCompensation).C / 2);
						break;
					case "SetAllDiv2":
						machine.ActOffs = (abs + machine.ActOffs - machine.ActiveToolCompensation) / 2;
						break;
					default:
						break;
				}
			}
			UI.UpdateCoords();
			Update3D();
			UI.OffsetsPageUpdateAll();
		}
        #endregion

        #region SPFR_EventHandlers
        //These are spindle and feedrate override buttons event handlers and behaviors, expect some grid manipulations
        private void SP_100Percent_BtnClick(object sender, RoutedEventArgs e)
		{
			// A factor of 1 is 100 percent.
			Update_SPOFields(1);
			focus_rect.Focus();
		}


		private void SP_Mist_BtnClick(object sender, RoutedEventArgs e)
		{
			// Mist and flood toggle independently of each other.
			machine.M07 = !machine.M07;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}


		private void SP_Flood_BtnClick(object sender, RoutedEventArgs e)
		{
			machine.M08 = !machine.M08;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}

		private void SP_Mist_Flood_Off()
		{
			// Switches both coolant outputs off through a single mode value.
			machine.CoolantMode = CoolantMode.Off;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}


		private void SP_Bar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Middle)
			{
				Update_SPOFields(1);
			}
			// A press is passed straight to the move handler, so a click sets the override at once
			// and a middle click is then overwritten if the left button is also held.
			SP_Bar_MouseMove(sender, e);
			focus_rect.Focus();
		}

		private void SP_Bar_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed || SpindleBarGrid.ActualHeight < 0.1)
				return;
			// The top of the bar maps to 2 and the bottom to 0; with a height of 200, Y = 50 gives
			// (1 − 0.25) × 2 = 1.5.
			float ovr = (1 - (float)e.GetPosition(SpindleBarGrid).Y / (float)SpindleBarGrid.ActualHeight)*2;
			float ovr_rounded = Math.Min(2, Math.Max(0, (MathF.Round(ovr, 1))));
			Update_SPOFields(ovr_rounded);
		}


		private void SP_Bar_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			// One standard wheel notch, a Delta of 120, changes the override by 0.1.
			float ovr = machine.SpindleOverride + (float)e.Delta / 1200;
			ovr = Math.Min(2, Math.Max(0, (MathF.Round(ovr, 1))));
			Update_SPOFields(ovr);
			focus_rect.Focus();
		}


		private void SP_M03_BtnClick(object sender, RoutedEventArgs e)
		{
			// Any running mode, counter-clockwise included, goes to Stopped; only a stopped
			// spindle starts clockwise.
			if (machine.SpindleMode == SpindleMode.Stopped)
				machine.SpindleMode = SpindleMode.Clockwise;
			else
				machine.SpindleMode = SpindleMode.Stopped;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}


		private void SP_Minus_BtnClick(object sender, RoutedEventArgs e)
		{
			float ovr = machine.SpindleOverride - 0.1f;
			ovr = Math.Min(2, Math.Max(0, (MathF.Round(ovr, 1))));
			Update_SPOFields(ovr);
			focus_rect.Focus();
		}


		private void SP_Plus_BtnClick(object sender, RoutedEventArgs e)
		{
			float ovr = machine.SpindleOverride + 0.1f;
			ovr = Math.Min(2, Math.Max(0, (MathF.Round(ovr, 1))));
			Update_SPOFields(ovr);
			focus_rect.Focus();
		}


		private void SP_Rev_BtnClick(object sender, RoutedEventArgs e)
		{
			// A clockwise spindle switches straight to counter-clockwise, and only a
			// counter-clockwise one stops.
			if (machine.SpindleMode == SpindleMode.CounterClockwise)
				machine.SpindleMode = SpindleMode.Stopped;
			else
				machine.SpindleMode = SpindleMode.CounterClockwise;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}


		private void SP_Stop()
		{
			machine.SpindleMode = SpindleMode.Stopped;
			focus_rect.Focus();
			UI.UpdateSPOBlock();
			UI.UpdateActGCodes();
		}


		private void GCode_Grid_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			// The scrollbar counts text lines, so the pixel translation is divided by the line
			// height; dragging down lowers Value.
			double shift = e.DeltaManipulation.Translation.Y / text_line_height;
			GCode_ScrollBar.Value -= shift;
		}

		private void GCode_Grid_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
		{
			// Velocity is scaled by 50, and the duration is a hundredth of that, capped at 1.5 s;
			// a final velocity of 1 gives velY 50, 0.5 s and a target 25 lines back.
			double velY = e.FinalVelocities.LinearVelocity.Y * 50;
			double duration = Math.Min(1.5d, Math.Abs(velY / 100));
			// Flicks with a scaled speed of 15 or less stop without inertia.
			if (Math.Abs(velY) > 15)
			{
				double targetValue = GCode_ScrollBar.Value - duration * velY;
				targetValue = Math.Max(GCode_ScrollBar.Minimum, Math.Min(GCode_ScrollBar.Maximum, targetValue));

				DoubleAnimation inertiaAnimation = new DoubleAnimation
				{
					From = GCode_ScrollBar.Value,
					To = targetValue,
					Duration = TimeSpan.FromSeconds(duration),
					EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
				};
				// Removing the animation on completion releases ValueProperty, so later drags and
				// direct Value assignments take effect; the final value is written back first.
				inertiaAnimation.Completed += (_, _) =>
				{
					GCode_ScrollBar.BeginAnimation(ScrollBar.ValueProperty, null);
					GCode_ScrollBar.Value = targetValue;
				};

				// Starting a new animation replaces any inertia that is still running.
				GCode_ScrollBar.BeginAnimation(ScrollBar.ValueProperty, inertiaAnimation);
			}
		}
        #endregion

    }
}
