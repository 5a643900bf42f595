/*
 * Holds the modal state of one machine, or of a simulated copy of it: tool length compensation,
 * feed and spindle values with their overrides, spindle and coolant flags, unit, distance and arc
 * modes, and the selected work offset. The public setters update their backing field and, only
 * when real_machine is true, push the new value to MainWindow.active_controller and refresh the
 * UI. The Quiet setters change the field without sending anything. Work offset values live in the
 * static Offsets table and are reached through the selected offset number, so every copy shares
 * them.
 */
using System;
using OpenTK.Mathematics;

namespace PathMaster
{
	public class MachineState
	{
		/// <summary>
		/// Compensation of the tool chosen through ActiveToolNumber, which recomputes it from the
		/// tool table; it takes effect only when ActivateToolLengthCompensation() copies it into
		/// ActiveToolCompensation.
		/// </summary>
		public MainWindow.Point6F CurrentToolCompensation
		{
			get
			{
				return _current_tool_compensation;
			}
			private set
			{
				_current_tool_compensation = value;
			}
		}

		public MainWindow.Point6F ActiveToolCompensation
		{
			get
			{
				return _active_tool_compensation;
			}
			// Every assignment raises active_tool_compensation_changed, even for an unchanged
			// value; only Z is sent to the controller, and the refresh and 3D redraw happen only
			// on the real machine.
			set
			{
				_active_tool_compensation = value;
				active_tool_compensation_changed = true;
				if (real_machine)
				{
					MainWindow.active_controller.SendToolCompensation(value.Z);
					UI.UpdateActGCodes();
					UI.UpdateCoords();
					MainWindow.Update3D();
					UI.UpdateToolBlock();
				}
			}
		}

		/// <summary>
		/// Sets the active Z length without raising active_tool_compensation_changed or sending to
		/// the controller, yet still refreshes the UI whatever real_machine holds.
		/// </summary>
		public void QuietSetToolLength(float length)
		{
			_active_tool_compensation = new MainWindow.Point6F(0f, 0f, length, 0f, 0f, 0f);
			UI.UpdateActGCodes();
			UI.UpdateCoords();
			MainWindow.Update3D();
			UI.UpdateToolBlock();
		}

		public int ActiveToolNumber
		{
			get
			{
				return _active_tool_number;
			}
			// Only the current tool's compensation is recomputed here; the active compensation
			// stays as it was until one of the Activate methods runs.
			set
			{
				_active_tool_number = value;
				Tool tool = Tools.GetTool(_active_tool_number);
				// The length is the sum of the two table entries, e.g. h_length 100 and h_plus 0.5
				// give a Z of 100.5.
				float tool_length = tool.h_length + tool.h_plus;
				_current_tool_compensation = new MainWindow.Point6F(0f, 0f, tool_length, 0f, 0f, 0f);
				if (real_machine)
				{
					MainWindow.tools_page?.HighlightLine(MainWindow.machine.ActiveToolNumber);
					MainWindow.active_controller.SendToolNumber(_active_tool_number);
				}
			}
		}

		public void ActivateToolLengthCompensation()
		{
			ActiveToolCompensation = _current_tool_compensation;
		}

		public void ActivateToolLengthCompensation(int tool_number)
		{
			Tool tool = Tools.GetTool(tool_number);
			float tool_length = tool.h_length + tool.h_plus;
			ActiveToolCompensation = new MainWindow.Point6F(0f, 0f, tool_length, 0f, 0f, 0f);
		}

		public void CancelToolLengthCompensation()
		{
			ActiveToolCompensation = new MainWindow.Point6F();
		}

		public void SetDynamicToolLengthCompensation(float length)
		{
			ActiveToolCompensation = new MainWindow.Point6F(0f, 0f, length, 0f, 0f, 0f);
		}

		/// <summary>
		/// Stacks the tool's length on top of whatever is already active, e.g. an active Z of 50
		/// plus a tool length of 100.5 gives 150.5.
		/// </summary>
		public void AddToolLengthCompensation(int tool_number)
		{
			Tool tool = Tools.GetTool(tool_number);
			float tool_length = tool.h_length + tool.h_plus;
			MainWindow.Point6F activeToolCompensation = _active_tool_compensation;
			activeToolCompensation.Z = _active_tool_compensation.Z + tool_length;
			ActiveToolCompensation = activeToolCompensation;
		}

		/// <summary>
		/// Uses exact float comparisons: a Z of 0 reports G49, a Z equal to the current tool's
		/// length reports G43, and anything else, such as a stacked or dynamic length, reports
		/// G43.1; a tool of length 0 therefore reads as G49 even once activated.
		/// </summary>
		public string ActiveLengthCompensationCode
		{
			get
			{
				if (ActiveToolCompensation.Z == 0f)
				{
					return "G49";
				}
				if (ActiveToolCompensation.Z == _current_tool_compensation.Z)
				{
					return "G43";
				}
				return "G43.1";
			}
		}

		public float FeedrateOverride
		{
			get
			{
				return _feedrate_override;
			}
			set
			{
				// The value is sent only when it changes, so assigning the same override again
				// causes no controller traffic.
				if (_feedrate_override != value)
				{
					_feedrate_override = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendFRO(_feedrate_override);
					}
				}
			}
		}

		public float FeedrateVal
		{
			get
			{
				return _feedrate_val;
			}
			set
			{
				if (_feedrate_val != value)
				{
					_feedrate_val = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendFeedrate(_feedrate_val);
					}
				}
			}
		}

		public int G2021
		{
			get
			{
				return _g20_21;
			}
			set
			{
				_g20_21 = value;
				// Only 20 scales, by 25.4 millimetres per inch; 21 or any other value leaves a
				// scale of 1.
				unit_scale = ((value == 20) ? 25.4f : 1f);
			}
		}

		public int G901_G911
		{
			get
			{
				if (!ijk_incremental)
				{
					return 901;
				}
				return 911;
			}
			set
			{
				// Only exactly 911 selects incremental arc centres; every other value makes the
				// getter report 901.
				ijk_incremental = value == 911;
			}
		}

		public int G9091
		{
			get
			{
				if (!incremental)
				{
					return 90;
				}
				return 91;
			}
			set
			{
				incremental = value == 91;
			}
		}

		public PathMaster.SpindleMode SpindleMode
		{
			get
			{
				if (_m03)
				{
					return PathMaster.SpindleMode.Clockwise;
				}
				if (_m04)
				{
					return PathMaster.SpindleMode.CounterClockwise;
				}
				return PathMaster.SpindleMode.Stopped;
			}
			set
			{
				// Unlike M03 and M04, this setter sends the spindle state on every assignment on
				// the real machine, whether or not the mode changed.
				spindle_mode_changed = true;
				switch (value)
				{
				case PathMaster.SpindleMode.Clockwise:
					_m03 = true;
					_m04 = false;
					break;
				case PathMaster.SpindleMode.CounterClockwise:
					_m03 = false;
					_m04 = true;
					break;
				default:
					_m03 = false;
					_m04 = false;
					break;
				}
				if (real_machine)
				{
					MainWindow.active_controller.SendSpindleState(this);
				}
			}
		}

		public bool M03
		{
			get
			{
				return _m03;
			}
			set
			{
				spindle_mode_changed = true;
				// Switching M03 on clears M04 first, so the two flags never read true together;
				// spindle_mode_changed is raised even when nothing differs.
				if (value)
				{
					_m04 = false;
				}
				if (_m03 != value)
				{
					_m03 = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		public bool M04
		{
			get
			{
				return _m04;
			}
			set
			{
				spindle_mode_changed = true;
				if (value)
				{
					_m03 = false;
				}
				if (_m04 != value)
				{
					_m04 = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		public PathMaster.CoolantMode CoolantMode
		{
			get
			{
				// Both flags together are tested first, so they map to MistAndFlood before the
				// single-flag cases.
				if (_m07 && _m08)
				{
					return PathMaster.CoolantMode.MistAndFlood;
				}
				if (_m07)
				{
					return PathMaster.CoolantMode.Mist;
				}
				if (_m08)
				{
					return PathMaster.CoolantMode.Flood;
				}
				return PathMaster.CoolantMode.Off;
			}
			set
			{
				colant_mode_changed = true;
				switch (value)
				{
				case PathMaster.CoolantMode.Mist:
					_m07 = true;
					break;
				case PathMaster.CoolantMode.Flood:
					_m08 = true;
					break;
				case PathMaster.CoolantMode.MistAndFlood:
					_m07 = true;
					_m08 = true;
					break;
				default:
					_m07 = false;
					_m08 = false;
					break;
				}
				if (real_machine)
				{
					// Coolant changes reach the controller through the same SendSpindleState call
					// as spindle changes, which receives this whole object.
					MainWindow.active_controller.SendSpindleState(this);
				}
			}
		}

		public bool M07
		{
			get
			{
				return _m07;
			}
			set
			{
				// Unlike the CoolantMode setter, this leaves colant_mode_changed untouched and
				// sends only on an actual change.
				if (_m07 != value)
				{
					_m07 = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		public bool M08
		{
			get
			{
				return _m08;
			}
			set
			{
				if (_m08 != value)
				{
					_m08 = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		/// <summary>
		/// Keeps the same M03/M04 exclusivity as the public setters, but raises no flag and never
		/// contacts the controller.
		/// </summary>
		public bool QuietSetM03
		{
			set
			{
				if (value)
				{
					_m04 = false;
				}
				_m03 = value;
			}
		}
		public bool QuietSetM04
		{
			set
			{
				if (value)
				{
					_m03 = false;
				}
				_m04 = value;
			}
		}
		public bool QuietSetM07
		{
			set
			{
				_m07 = value;
			}
		}
		public bool QuietSetM08
		{
			set
			{
				_m08 = value;
			}
		}

		public float SpindleOverride
		{
			get
			{
				return _spindle_override;
			}
			set
			{
				if (_spindle_override != value)
				{
					_spindle_override = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		public float SpindleVal
		{
			get
			{
				return _spindle_val;
			}
			set
			{
				// spindle_val_changed is raised on every assignment, while the controller is
				// contacted only when the value differs.
				spindle_val_changed = true;
				if (_spindle_val != value)
				{
					_spindle_val = value;
					if (real_machine)
					{
						MainWindow.active_controller.SendSpindleState(this);
					}
				}
			}
		}

		public float QuietSetSpindleVal
		{
			set
			{
				// Refreshes the spindle display but neither sends the value nor raises
				// spindle_val_changed.
				_spindle_val = value;
				UI.UpdateSPOBlock();
			}
		}

		public MainWindow.Point6F ActOffs
		{
			get
			{
				// For 53, Offsets.Get falls outside its stored range and returns a zero point;
				// writes to 53 are dropped, so the zero offset cannot be edited.
				return Offsets.Get(_offset_num_selected);
			}
			set
			{
				if (_offset_num_selected != Offsets.ZERO_OFFSET)
				{
					Offsets.Set(_offset_num_selected, value);
				}
			}
		}

		public int OffsetNum
		{
			get
			{
				return _offset_num_selected;
			}
			set
			{
				// Valid numbers run from 53, the zero offset, to 160, because 54 plus the 107
				// stored offsets ends there; anything else throws before the field changes.
				if (value < Offsets.ZERO_OFFSET || value >= Offsets.OFFSET_START + Offsets.MAX_OFFSETS)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_offset_num_selected = value;
				if (real_machine)
				{
					MainWindow.offsets_page?.HighlightActiveOffsetLine();
				}
			}
		}

		public void SetActOffsElm(int elm_pos, float val)
		{
			if (_offset_num_selected != Offsets.ZERO_OFFSET)
			{
				Offsets.SetElm(_offset_num_selected, elm_pos, val);
			}
		}

		public MachineState Copy(bool current_abs = false)
		{
			// MemberwiseClone copies the fields shallowly; clearing real_machine makes every
			// setter gated on it skip the controller calls, and with current_abs the copy also
			// records MainWindow.abs in saved_abs.
			MachineState machineState = (MachineState)MemberwiseClone();
			machineState.real_machine = false;
			if (current_abs)
			{
				machineState.saved_abs = MainWindow.abs;
			}
			return machineState;
		}

		public void SetDefaultState()
		{
			// Goes through the public setters, so on the real machine each change is also sent to
			// the controller; OffsetNum throws if def_offset lies outside 53 to 160, leaving the
			// later defaults unapplied, and the UI refresh runs last to show the finished state.
			SpindleMode = PathMaster.SpindleMode.Stopped;
			CoolantMode = PathMaster.CoolantMode.Off;
			motion_mode = 1;
			OffsetNum = MachineSettings.def_offset;
			plane = MachineSettings.def_g17_19;
			G2021 = MachineSettings.def_g20_21;
			G9091 = MachineSettings.def_g90_91;
			G901_G911 = MachineSettings.def_g901_911_ijk;
			if (MachineSettings.set_def_f_val)
			{
				FeedrateVal = (float)MachineSettings.def_f_val;
			}
			if (MachineSettings.set_100_fro)
			{
				FeedrateOverride = 1f;
			}
			if (MachineSettings.set_def_s_val)
			{
				SpindleVal = (float)MachineSettings.def_s_val;
			}
			if (MachineSettings.set_100_sro)
			{
				SpindleOverride = 1f;
			}
			UI.UpdateActGCodes();
			UI.UpdateCoords();
			UI.UpdateSPOBlock();
			UI.UpdateFROBlock();
			UI.UpdateToolBlock();
			UI.OffsetsPageUpdateAll();
			UI.ToolsPageUpdateAll();
			MainWindow.Update3D();
		}

		/// <summary>
		/// Raised by the ActiveToolCompensation setter; nothing in this class clears it.
		/// </summary>
		public bool active_tool_compensation_changed;

		private float _feedrate_override = 1f;

		private float _feedrate_val = 3000f;

		private float _spindle_override = 1f;

		private float _spindle_val = 24000f;

		private int _active_tool_number = 1;

		private int _g20_21 = 21;

		private int _offset_num_selected = 54;

		private MainWindow.Point6F _active_tool_compensation = new MainWindow.Point6F();

		private MainWindow.Point6F _current_tool_compensation = new MainWindow.Point6F();

		public bool active_tool_number_changed;

		public bool colant_mode_changed;

		public bool dwell_requested;

		public bool has_motion_commands;

		public bool incremental;

		public bool offset_changed;

		public bool ijk_incremental = true;

		public bool real_machine;

		public bool spindle_mode_changed;

		public bool spindle_val_changed;

		private bool _m03;

		private bool _m04;

		private bool _m07;

		private bool _m08;

		public bool use_act_offs = true;

		public float arc_center_i;

		public float arc_center_j;

		public float arc_center_k;

		public float arc_r_val = float.NaN;

		/// <summary>
		/// Starts at 1 to match the G21 default in _g20_21; the G2021 setter keeps it in step after
		/// that.
		/// </summary>
		public float unit_scale = 1f;

		public int line_num;

		public int motion_mode = 1;

		public int p_val;

		public int plane = 17;

		public int selected_tool_number = 1;

		public MainWindow.Point6F new_coord;

		public MainWindow.Point6F offset;

		public MainWindow.Point6F prev_coord;

		public MainWindow.Point6F prev_offset;

		public MainWindow.Point6F saved_abs;

		public uint axis_changes;

		public uint saved_axis_changes;

		public MainWindow.Point6F previous_sign;

		public MainWindow.Point6F previous_uncompensated_point;
	}
}
