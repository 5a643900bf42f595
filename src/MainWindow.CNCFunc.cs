/*
 * Turns a G-code file into motion data. ParseFile reads the file line by line, and ParseGCodeLine
 * splits each line into letter/value words. ProcessGCodeCommands applies the words to a
 * MachineState in two passes: first the G, F, S, M and T words, then the axis, arc, P and R words.
 * AddMotion then emits points for the 3D preview and, when requested, for the controller's motion
 * list. While indexing, the reader position is recorded every BLOCK_SIZE lines, and the progress
 * fields and preview are refreshed periodically. Change flags raised during parsing are cleared
 * once AddPointFor3DVis or AddPointForController has emitted them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

// ReSharper disable InconsistentNaming
// ReSharper disable once CheckNamespace

namespace PathMaster;

public partial class MainWindow
{
    /// <summary>
    /// Runs the whole parse on the calling thread. need_stop_loading_3d, when set elsewhere, ends
    /// the read loop before the next line. file_loading stays true until the final Update3D has
    /// been requested.
    /// </summary>
    private static void ParseFile(MachineState? machine_state, bool for_controller, bool do_indexing)
    {
        need_stop_loading_3d = false;
        file_loading = true;

        Stopwatch update_sw = Stopwatch.StartNew(); // "Update" = full render for 3D view & progress parse visualization refresh
        Stopwatch rp_sw = Stopwatch.StartNew(); // "RP" = red points' partial update interval

        // Indexing starts over: entry 0 is the start of the file, and each later entry is added in
        // the loop below.
        if (do_indexing) // create/update block indexes
        {
            lines_pos_list.Clear();
            lines_pos_list.Add(0L);
            file_lines_count = 0;
        }

        // Parsing runs on the state returned by Copy, taken from machine_state when one is given
        // and from machine otherwise.
        MachineState ms = machine_state?.Copy(false) ?? machine.Copy(true);

        PrepareParsing(for_controller, ms);

        using (StreamReader stream_reader = new StreamReader(file_name))
        {
            int line_number = 0;

            while (stream_reader.ReadLine() is { } line)
            {
                if (need_stop_loading_3d)
                    break;

                // The check runs after ReadLine has already consumed line line_number, so at line
                // BLOCK_SIZE − 1 the position is the start of line BLOCK_SIZE. Entry k of
                // lines_pos_list therefore marks the start of line k × BLOCK_SIZE.
                if ((do_indexing) && (line_number % BLOCK_SIZE == BLOCK_SIZE - 1))
                {
                    long actual_position = GetActualPosition(stream_reader);

                    lines_pos_list.Add(actual_position);

                    // Progress is shown only for preview loads, at most about every 48 ms; the
                    // controller pass touches no UI.
                    if (!for_controller && update_sw.ElapsedMilliseconds > 48L)
                    {
                        update_sw.Restart();

                        scan_percent = (double)stream_reader.BaseStream.Position / stream_reader.BaseStream.Length * 100;

                        // The text fields belong to the UI thread, so they are set through Invoke,
                        // which blocks the parse until they are written.
                        mw_singleton?.Dispatcher.Invoke(() =>
                        {
                            mw_singleton.PC_Total_Lines_TB.Text = line_number.ToString("n0");
                            mw_singleton.PC_Percent.Text = scan_percent.ToString("f1", ic) + "%";
                            mw_singleton.PC_Status.Text = "Loading:";
                        });

                        // The partial preview refresh backs off with render cost. The interval is
                        // five times last_render_time but never under 32 ms, so a 10 ms render
                        // waits at least 50 ms between refreshes.
                        if (rp_sw.ElapsedMilliseconds > Math.Max(32L, last_render_time * 5))
                        {
                            rp_sw.Restart();

                            red_points.Clear();
                            need_fts = true;
                            Update3D();
                        }
                    }
                }

                // Each line is applied to ms first. AddMotion then emits preview points from it
                // and, for the controller, runs a second time to fill motion_data.
                ProcessGCodeCommands(ParseGCodeLine(line), ms);
                AddMotion(ms, false);
                if (for_controller)
                {
                    AddMotion(ms, true);
                }

                // The line's end point and offset become the start of the next line; incremental
                // coordinates and IJK centres read prev_coord.
                ms.prev_coord = ms.new_coord;

                ms.prev_offset = ms.offset;

                // ms.line_num is the zero-based value stored in line_indexes and Motion.line_num,
                // so it must advance once per physical line, empty ones included.
                ms.line_num++;
                line_number++;
            }

            if (do_indexing)
            {
                file_lines_count = line_number;
            }
        }

        if (do_indexing)
        {
            red_points.Clear();
            need_fts = true;
        }

        Update3D();

        file_loading = false;
        need_stop_loading_3d = false;
    }

    /// <summary>
    /// Sets the start state of a parse. The offset begins as saved_abs minus the active tool
    /// compensation. Backlash tracking starts at the current absolute position with no direction.
    /// Preview buffers and bounds are emptied, and the controller list gets its first point at that
    /// offset.
    /// </summary>
    private static void PrepareParsing(bool for_controller, MachineState ms)
    {
        ms.offset = ms.saved_abs - ms.ActiveToolCompensation;
        ms.prev_offset = ms.offset;
        // Axes that the file has not named yet stay at that position, whatever a typed command
        // left in the state.
        ms.new_coord = new Point6F();
        ms.prev_coord = ms.new_coord;

        ms.previous_uncompensated_point = abs;
        ms.previous_sign = new Point6F();

        ClearArrays();

        red_points.Clear();

        if (for_controller)
        {
            ms.has_motion_commands = true;
            AddPointForController(ms.offset, ms);
        }

        bounding_box = new Borders6f();

        ms.axis_changes = 0;
        // offset_changed forces the first preview point to record an OffsetChange.
        ms.offset_changed = true;
        ms.use_act_offs = true;

        ms.line_num = 0;

        // With start_spindle set, the parse begins with the spindle running clockwise before any M
        // word is seen.
        if (MachineSettings.start_spindle)
            ms.SpindleMode = SpindleMode.Clockwise;
    }

    // ReSharper disable once InconsistentNaming
    private static List<G_Cmnd> ParseGCodeLine(string line)
    {
        List<G_Cmnd> res = new(16);

        // Cleaning happens only when a comment or delete character is present, so plain lines
        // avoid extra string copies.
        if (line.IndexOfAny(['/', ';', '%', '(', ')']) >= 0)
            line = CleanGCodeLine(line);

        int length = line.Length;
        int i = 0;

        while (i < length)
        {
            // Find next letter efficiently
            while (i < length && !char.IsLetter(line[i])) i++;
            if (i >= length) break;

            char cur_char = line[i];
            // ToUpper is skipped below 'a', where ASCII letters are already uppercase.
            if (cur_char >= 'a')
                cur_char = char.ToUpper(cur_char);

            i++;

            float value = FastFloatParser.ParseFloat(line, ref i);

            res.Add(new(cur_char, value));
        }

        return res;
    }

    /// <summary>
    /// Everything from the first '/', ';' or '%' is dropped, then each parenthesized comment is
    /// removed; an unclosed '(' cuts the rest of the line. For example, "G1 (move) X5 ; end"
    /// becomes "G1  X5 ".
    /// </summary>
    private static string CleanGCodeLine(string line)
    {
        int comment_idx = line.IndexOfAny(['/', ';', '%']);
        if (comment_idx >= 0)
            line = line[..comment_idx];

        while (line.IndexOf('(') is var open and >= 0)
        {
            if (line.IndexOf(')', open) is var close and >= 0)
                line = line.Remove(open, close - open + 1);
            else
            {
                line = line[..open];   // broken block → stop here
                break;
            }
        }

        return line;
    }

    /// <summary>
    /// Applies one line's words in two passes. The first pass handles G, F, S, M and T. G43–G49 may
    /// consume a following H or Z word, and G54–G59 a following P word, by advancing i. The second
    /// pass handles axis, I, J, K, P and R words after every G word on the line has been seen.
    /// has_motion_commands ends true only if an axis word was present.
    /// </summary>
    private static void ProcessGCodeCommands(List<G_Cmnd> g_code_commands, MachineState ms)
    {
        ms.has_motion_commands = false;

        int i;
        for (i = 0; i < g_code_commands.Count; i++)
        {
            G_Cmnd command = g_code_commands[i];
            switch (command.letter)
            {
                case 'G':
                {
                    if (command.value is >= 43 and <= 49)
                    {
                        i = Process_G43_49(g_code_commands, ms, i, command);
                    }
                    else if (command.value is >= 53 and <= 59)
                    {
                        i = Process_G53_59(g_code_commands, ms, i, command);
                    }
                    else
                    {
                        ProcessGCommand(command.value, ms);
                    }

                    break;
                }
                case 'F':
                {
                    // F is scaled by unit_scale like coordinates and arc values.
                    ms.FeedrateVal = command.value * ms.unit_scale;
                    break;
                }
                case 'S':
                {
                    ms.SpindleVal = command.value;
                    break;
                }
                case 'M':
                {
                    // Modes are stored by casting the M number, so the stored value equals it: M8
                    // gives 8, later sent as service 1008.
                    if (command.value is 03 or 04 or 05)
                    {
                        ms.SpindleMode = (SpindleMode)(int)command.value;
                    }

                    if (command.value is 07 or 08 or 09)
                    {
                        ms.CoolantMode = (CoolantMode)(int)command.value;
                    }

                    // M6 makes the tool chosen by the last T word active and flags the change for
                    // the controller list.
                    if (command.value == 6)
                    {
                        ms.active_tool_number_changed = true;
                        ms.ActiveToolNumber = ms.selected_tool_number;
                    }

                    break;
                }
                case 'T':
                {
                    int tool_num = (int)command.value;
                    // T outside 0–100 is ignored; continue moves to the next word just as break
                    // would.
                    if (tool_num is < 0 or > Tools.MAX_TOOLS) continue;
                    ms.selected_tool_number = tool_num;
                    break;
                }
            }
        }

        // In arc modes, incremental IJK first defaults the centre to the start point, so an axis
        // not named keeps it. Any I, J or K word sets arc_r_val to NaN. An R word on the same
        // line, applied in the second pass, still replaces that NaN.
        if (ms.motion_mode is 2 or 3)
        {
            // Update arc center defaults if incremental mode is enabled
            if (ms.ijk_incremental)
            {
                ms.arc_center_i = ms.prev_coord.X;
                ms.arc_center_j = ms.prev_coord.Y;
                ms.arc_center_k = ms.prev_coord.Z;
            }

            foreach (G_Cmnd cmd in g_code_commands)
            {
                switch (cmd.letter)
                {
                    case 'I' or 'J' or 'K':
                        ms.arc_r_val = float.NaN;
                        break;
                }
            }
        }

        // p_val lasts for one line only, so a G4 without a P word sends a dwell value of 0.
        ms.p_val = 0;

        foreach (G_Cmnd command in g_code_commands)
        {
            switch (command.letter)
            {
                case 'A' or 'B' or 'C' or 'X' or 'Y' or 'Z':
                {
                    ms.has_motion_commands = true;
                    ProcessCoordinate(command.letter, command.value, ms);
                    break;
                }
                case 'I':
                {
                    // With incremental IJK the centre is the start point plus the scaled offset:
                    // start X 10 and I 5 with unit_scale 1 give a centre X of 15.
                    ms.arc_center_i = command.value * ms.unit_scale;
                    if (ms.ijk_incremental)
                        ms.arc_center_i += ms.prev_coord.X;
                    break;
                }
                case 'J':
                {
                    ms.arc_center_j = command.value * ms.unit_scale;
                    if (ms.ijk_incremental)
                        ms.arc_center_j += ms.prev_coord.Y;
                    break;
                }
                case 'K':
                {
                    ms.arc_center_k = command.value * ms.unit_scale;
                    if (ms.ijk_incremental)
                        ms.arc_center_k += ms.prev_coord.Z;
                    break;
                }
                case 'P':
                {
                    ms.p_val = (int)command.value;
                    break;
                }
                case 'R':
                {
                    ms.arc_r_val = command.value * ms.unit_scale;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Maps G54–G59 plus an optional next P word to an offset number: G54 P2 gives 56. A P outside
    /// 0–106 is still consumed but not added; G53 never takes P. Clearing axis_changes and
    /// use_act_offs makes the next preview point record an OffsetChange. Each axis then adopts the
    /// new offset only when an absolute word names it.
    /// </summary>
    private static int Process_G53_59(List<G_Cmnd> g_code_commands, MachineState ms, int i, G_Cmnd command)
    {
        int os_number = (int)command.value;
        if (i + 1 < g_code_commands.Count)
        {
            if (g_code_commands[i + 1].letter == 'P' && command.value >= Offsets.OFFSET_START)
            {
                int p_value = (int)g_code_commands[i + 1].value;
                if (p_value is >= 0 and < Offsets.MAX_OFFSETS)
                {
                    os_number += p_value;
                }

                i++;
            }
        }

        ms.OffsetNum = os_number;
        ms.offset_changed = true;
        ms.use_act_offs = false;
        ms.axis_changes = 0;
        return i;
    }

    /// <summary>
    /// Handles tool length words. G43 with H0–H100 uses that tool and consumes the H; G43 without H
    /// calls the overload that takes no tool number. G43.1 takes the first Z word on the line as a
    /// dynamic value and removes it, so the second pass reads no Z move from it. G43.2 with H adds
    /// a tool, and G49 cancels. Returning i past a consumed word keeps the outer loop from reading
    /// it again; G44–G48 change nothing here.
    /// </summary>
    private static int Process_G43_49(List<G_Cmnd> g_code_commands, MachineState ms, int i, G_Cmnd command)
    {
        float value = command.value;
        if (value == 43)
        {
            // Let's see if there is an H-code
            // If there is, use it's value, otherwise use previously selected value
            if (i + 1 < g_code_commands.Count && g_code_commands[i + 1].letter == 'H')
            {
                int tool_num = (int)g_code_commands[i + 1].value;
                if (tool_num is >= 0 and <= Tools.MAX_TOOLS)
                {
                    ms.ActivateToolLengthCompensation(tool_num);
                    i++;
                }
            }
            else
            {
                ms.ActivateToolLengthCompensation();
            }
        }
        else if (value == 43.1f)
        {
            // Find the first Z-code (at least 1 is required)
            for (int j = i + 1; j < g_code_commands.Count; j++)
            {
                if (g_code_commands[j].letter == 'Z')
                {
                    ms.SetDynamicToolLengthCompensation(g_code_commands[j].value);
                    g_code_commands.RemoveAt(j);
                    break;
                }
            }
        }
        else if (value == 43.20f)
        {
            if (i + 1 < g_code_commands.Count && g_code_commands[i + 1].letter == 'H')
            {
                int tool_num = (int)g_code_commands[i + 1].value;
                if (tool_num is >= 0 and <= Tools.MAX_TOOLS)
                {
                    ms.AddToolLengthCompensation(tool_num);
                    i++;
                }
            }
        }
        else if (value == 49)
        {
            ms.CancelToolLengthCompensation();
        }

        return i;
    }

    /// <summary>
    /// Stores modal G state. G0–G3 set motion_mode, which later selects the motion calculation and
    /// the preview colour. G4 only raises dwell_requested for the controller list; unlisted values
    /// leave ms unchanged.
    /// </summary>
    private static void ProcessGCommand(float value, MachineState ms)
    {
        switch (value)
        {
            case 0 or 1: // G00, G01
            case 2 or 3: // G02, G03
            {
                ms.motion_mode = (int)value;
                break;
            }
            case 4: // G04
            {
                ms.dwell_requested = true;
                break;
            }
            case 17 or 18 or 19: // G17, G18, G19
            {
                ms.plane = (int)value;
                break;
            }
            case 20:
            {
                ms.G2021 = 20;
                break;
            }
            case 21:
            {
                ms.G2021 = 21;
                break;
            }
            case 90:
            {
                ms.G9091 = 90;
                break;
            }
            case 90.1f:
            {
                ms.G901_G911 = 901;
                break;
            }
            case 91:
            {
                ms.G9091 = 91;
                break;
            }
            case 91.1f:
            {
                ms.G901_G911 = 911;
                break;
            }
        }
    }

    /// <summary>
    /// Writes one axis into new_coord. In incremental mode the scaled value is added to the
    /// previous coordinate (previous X 10 plus X5 gives 15); in absolute mode it replaces it. Only
    /// absolute words set the axis bit in axis_changes and copy that axis of ActOffs into offset.
    /// </summary>
    private static void ProcessCoordinate(char axis, float value, MachineState ms)
    {
        // Both local helpers throw for any other letter; the caller passes only A, B, C, X, Y or
        // Z.
        static uint GetAxisMask(char axis) =>
            axis switch
            {
                'X' => 1 << 0,
                'Y' => 1 << 1,
                'Z' => 1 << 2,
                'A' => 1 << 3,
                'B' => 1 << 4,
                'C' => 1 << 5,
                _ => throw new ArgumentException($"Invalid axis: {axis}")
            };
        static int GetAxisIndex(char axis) =>
            axis switch
            {
                'X' => 0,
                'Y' => 1,
                'Z' => 2,
                'A' => 3,
                'B' => 4,
                'C' => 5,
                _ => throw new ArgumentException($"Invalid axis: {axis}")
            };

        int index = GetAxisIndex(axis);
        float scaled_value = value * ms.unit_scale;

        if (ms.incremental)
        {
            ms.new_coord[index] = ms.prev_coord[index] + scaled_value;
        }
        else
        {
            ms.new_coord[index] = scaled_value;
        }

        if (!ms.incremental)
        {
            ms.axis_changes |= GetAxisMask(axis);
            ms.offset[index] = ms.ActOffs[index];
        }
    }

    /// <summary>
    /// Only motion modes 0–3 produce points; the for_controller flag selects the target list.
    /// </summary>
    private static void AddMotion(MachineState ms, bool for_controller)
    {
        switch (ms.motion_mode)
        {
            case 0 or 1:
            {
                Calc_G00_G01(ms, for_controller);
                break;
            }
            case 2 or 3:
            {
                Calc_G02_G03(ms, for_controller);
                break;
            }
        }
    }

    /// <summary>
    /// A straight move ends at the line's coordinates in the work offset of each axis. Lines
    /// without axis words still pass their service entries on to the controller.
    /// </summary>
    private static void Calc_G00_G01(MachineState ms, bool for_controller)
    {
        Point6F point = ms.offset + ms.new_coord;
        if (for_controller)
            AddPointForController(point, ms);
        else
            AddPointFor3DVis(point, ms);
    }

    /// <summary>
    /// Cuts a G2 (clockwise) or G3 arc into straight segments no more than ARC_TOLERANCE off the
    /// arc, in the plane of G17 (XY), G18 (ZX) or G19 (YZ); the third axis and A, B, C move
    /// linearly along it (helix). The centre comes from I/J/K (already absolute here) or, when an
    /// R word is active, from the radius: a positive R takes the shorter arc, a negative one the
    /// longer. An arc that ends where it starts is a full circle. The radius runs linearly from
    /// the start radius to the end radius.
    /// </summary>
    private static void Calc_G02_G03(MachineState ms, bool for_controller)
    {
        if (!ms.has_motion_commands)
        {
            Calc_G00_G01(ms, for_controller);
            return;
        }

        // a and b span the plane; (ca, cb) is the centre in it.
        (int a, int b, float ca, float cb) = ms.plane switch
        {
            18 => (2, 0, ms.arc_center_k, ms.arc_center_i),
            19 => (1, 2, ms.arc_center_j, ms.arc_center_k),
            _ => (0, 1, ms.arc_center_i, ms.arc_center_j),
        };
        // The start point, and an incremental centre built from it, belong to the previous line's
        // offset: both are moved into this line's offset.
        Point6F shift = ms.prev_offset - ms.offset;
        Point6F start = ms.prev_coord + shift;
        Point6F end = ms.new_coord;
        bool clockwise = ms.motion_mode == 2;
        if (ms.ijk_incremental)
        {
            ca += shift[a];
            cb += shift[b];
        }

        if (!float.IsNaN(ms.arc_r_val))
        {
            float da = end[a] - start[a], db = end[b] - start[b];
            float chord = MathF.Sqrt(da * da + db * db);
            if (chord < 1e-6f)
            {
                Calc_G00_G01(ms, for_controller);
                return;
            }
            float h = MathF.Sqrt(MathF.Max(0, ms.arc_r_val * ms.arc_r_val - chord * chord / 4));
            float side = (clockwise ? -1 : 1) * MathF.Sign(ms.arc_r_val);
            ca = (start[a] + end[a]) / 2 - side * h * db / chord;
            cb = (start[b] + end[b]) / 2 + side * h * da / chord;
        }

        float r0 = MathF.Sqrt((start[a] - ca) * (start[a] - ca) + (start[b] - cb) * (start[b] - cb));
        float r1 = MathF.Sqrt((end[a] - ca) * (end[a] - ca) + (end[b] - cb) * (end[b] - cb));
        float a0 = MathF.Atan2(start[b] - cb, start[a] - ca);
        float a1 = MathF.Atan2(end[b] - cb, end[a] - ca);
        float sweep = clockwise ? a0 - a1 : a1 - a0;
        while (sweep <= 1e-6f)
            sweep += 2 * MathF.PI;

        float r_max = MathF.Max(r0, r1);
        float step = r_max > ARC_TOLERANCE ? 2 * MathF.Acos(1 - ARC_TOLERANCE / r_max) : sweep;
        int segments = Math.Clamp((int)MathF.Ceiling(sweep / step), 1, 3600);

        for (int i = 1; i <= segments; i++)
        {
            Point6F point = end;
            if (i < segments)
            {
                float t = (float)i / segments;
                float angle = a0 + (clockwise ? -t : t) * sweep;
                float r = r0 + (r1 - r0) * t;
                point = start + (end - start) * t;
                point[a] = ca + r * MathF.Cos(angle);
                point[b] = cb + r * MathF.Sin(angle);
            }
            if (for_controller)
                AddPointForController(ms.offset + point, ms);
            else
                AddPointFor3DVis(ms.offset + point, ms, segments);
        }
    }

    /// <summary>
    /// Largest distance, in machine units, between an arc and the segments that stand for it.
    /// </summary>
    private const float ARC_TOLERANCE = 0.005f;

    /// <summary>
    /// Appends one preview vertex with a colour chosen by motion mode, plus its 1-based source line
    /// in line_indexes. Lines without axis words add nothing. When the offset or axis mask has
    /// changed since the last record, an OffsetChange is tied to this vertex's index and the flags
    /// are reset, so each change is recorded once.
    /// </summary>
    private static void AddPointFor3DVis(Point6F p, MachineState ms, int segments = 1)
    {
        if (!ms.has_motion_commands)
            return;

        uint color = ms.motion_mode switch
        {
            0 => 0xFF_40_C9_FF,
            1 => 0xFF_FF_FF_FF,
            2 => 0xFF_FF_C4_F8,
            3 => 0xFF_D8_FF_40,
            _ => 0xFF_FF_B1_40
        };

        path3d_colors.Add(color);
        path3d.Add(p.X);
        path3d.Add(p.Y);
        path3d.Add(p.Z);

        line_indexes.Add((uint)(ms.line_num + 1));

        if (ms.offset_changed || ms.axis_changes != ms.saved_axis_changes)
        {
            offset_changes.Add(new OffsetChange(
                line_indexes.Count - 1, // -1 to set it on Motion this is applied to
                ms.OffsetNum,
                ms.axis_changes,
                segments,
                ms.use_act_offs
            ));
            ms.saved_axis_changes = ms.axis_changes;
            ms.offset_changed = false;
        }
    }

    /// <summary>
    /// Builds controller entries for one target point; the feed is infinite for G0 and FeedrateVal
    /// / 60 otherwise. Service entries go in a fixed order before the move: tool (1006), dwell
    /// (2004 with p_val), spindle (1000 + mode), coolant (1000 + mode) and tool length (1043). Each
    /// entry clears its flag so it is sent once.
    /// </summary>
    private static void AddPointForController(Point6F p, MachineState ms)
    {
        float feedrate = ms.motion_mode == 0
            ? float.PositiveInfinity
            : ms.FeedrateVal / 60;

        // Tool compensation is added to the target before backlash is applied.
        Point6F uncompensated_point = p + ms.ActiveToolCompensation;
        Point6F compensated_point = uncompensated_point;

        // Backlash is applied as half the setting per axis in the direction of travel: with
        // ms_backlash 0.1, an axis moving up gets +0.05. When any axis reverses, an extra entry
        // goes to the previous point with the new −0.05 offset, moving 0.1 in place to take up the
        // play before the real move.
        if (MachineSettings.enable_backlash_compensation)
        {
            Point6F sign = (uncompensated_point - ms.previous_uncompensated_point).Sign;
            Point6F compensation = sign * (MachineSettings.ms_backlash / 2f);

            if (sign.NotSame(ms.previous_sign))
            {
                motion_data.Add(new Motion(ms.line_num, ms.previous_uncompensated_point + compensation, feedrate, float.PositiveInfinity, 0));
            }

            ms.previous_uncompensated_point = uncompensated_point;
            ms.previous_sign = sign;
            compensated_point += compensation;
        }

        // Service entries start from the last motion in the list, or from the current point when
        // the list is empty, and get the service code, value and current line.
        Motion CreateMotion(int service, float service_val)
        {
            // Use last existing motion or create initial one
            Motion motion = motion_data.Count > 0
                ? motion_data[^1]
                : new(ms.line_num, compensated_point, feedrate, float.PositiveInfinity, 0);

            motion.service = service;
            motion.service_val = service_val;
            motion.line_num = ms.line_num;

            return motion;
        }

        // Created before the service entries but added after them, and only when the line had axis
        // words.
        Motion linear_motion = new(ms.line_num, compensated_point, feedrate, float.PositiveInfinity, 0);

        // Process all service messages first
        if (ms.active_tool_number_changed)
        {
            motion_data.Add(CreateMotion(1006, ms.ActiveToolNumber));
            ms.active_tool_number_changed = false;
        }

        if (ms.dwell_requested)
        {
            motion_data.Add(CreateMotion((int)GCode.CMD.Code.DwellTime, ms.p_val));
            ms.dwell_requested = false;
        }

        if (ms.spindle_val_changed || ms.spindle_mode_changed)
        {
            motion_data.Add(CreateMotion(1000 + (int)ms.SpindleMode, ms.SpindleVal));
            ms.spindle_val_changed = false;
            ms.spindle_mode_changed = false;
        }

        if (ms.colant_mode_changed)
        {
            motion_data.Add(CreateMotion(1000 + (int)ms.CoolantMode, 0));
            ms.colant_mode_changed = false;
        }

        if (ms.active_tool_compensation_changed)
        {
            motion_data.Add(CreateMotion(1043, ms.ActiveToolCompensation.Z));
            ms.active_tool_compensation_changed = false;
        }

        // Then add the actual motion data
        if (ms.has_motion_commands)
        {
            motion_data.Add(linear_motion);
        }
    }
}
