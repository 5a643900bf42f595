/*
 * Finds the motion controllers on the Ethernet, holds the link to one of them and speaks its frame
 * protocol through a SharpPcap capture device.
 *
 * Frames use PacketBuilder's layout with type PACKET_TYPE. PacketBuilder writes numbers
 * little-endian, so on the wire the EtherType reads 0x88B5 (IEEE local experimental). The payload
 * is a command byte followed by its arguments, little-endian (BinaryWriter's order): float for
 * coordinates, speeds and values, int32 for segment indices, a "point" is six floats X Y Z A B C.
 *
 * Program to controller:
 *   01 discover (broadcast)            02 connect                  03 disconnect
 *   04 ping                            05 stop                     06 pause
 *   07 run: int32 start segment, int32 segment count
 *   08 motion data: int32 first segment, byte n, n entries of point Coords, float feedrate,
 *      float max_speed, float end_point_speed, float max_acceleration, int32 service,
 *      float service_val (see Motion and GCodes.cs)
 *   09 power: byte on                  0A move to point: point       0B move at speed: point
 *   0C set machine position: point, NaN keeps an axis
 *   0D sensors (home) search: point speed                         0E sensors: point positions,
 *      point active levels             0F probe search: point speed
 *   10 IO settings: int16 × 21, the outputs (XYZABC enable, enable 1-3, M03, M04, M03/M04, M07,
 *      M08) then the inputs (home X-C, Z sensor 1-2, centerfinder, e-stop 1-3)
 *   11 MPG settings: byte flags (enabled, reset enabled, reset inverted, encoder inverted, 5th
 *      axis, 6th axis from bit 0), float × 3 steps
 *   12 spindle: byte SpindleMode, float speed, float override, byte coolant (bit 0 mist, 1 flood)
 *   13 feed override: float           14 feed: float              15 tool number: int32
 *   16 tool length: float             17 request IO states        18 request firmware name
 *   19 machine settings: point pulses, point direction, point max speed, point acceleration,
 *      point axis assignment, point soft min, point soft max, byte backlash on, point backlash,
 *      float spindle max rpm, float spindle start time, float spindle stop time
 *   1A update begin: int32 image size, uint32 Crc32 of the image
 *   1B update data: int32 offset, the bytes      1C update end
 *
 * Controller to program:
 *   81 discover answer: byte busy      82 connect answer: byte accepted
 *   83 data request: int32 first segment, int32 count
 *   84 status: uint32 flags (bit 0 power off, 1 zero speed, 2 running, 3 paused, 4 pause
 *      requested, 5 waiting for data, 6 e-stop, 7 move to point, 8 sensors search, 9 probe
 *      search, 10 homed, 11 spindle up to speed, 12 command complete), point machine position,
 *      float speed, int32 running segment
 *   85 program state: byte SpindleMode, float speed, byte coolant bits, float tool length
 *   86 tool change: int32 tool; the run pauses at a tool change (service 1006) to a tool other
 *      than the one last set by 15, and resumes from that entry once the tool is set
 *   87 probe hit: point machine position
 *   88 IO states: uint16 input bits (see input_states), uint16 output bits (see output_states)
 *   89 firmware name: ASCII           8A update answer: int32 next offset wanted
 *   8B update result: byte ok, ASCII name of the firmware now running
 *
 * Frames are received on the capture thread: the shared state in MainWindow is written there and
 * the window is refreshed through UI's queued updates or its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using SharpPcap;
using static PathMaster.MainWindow;

namespace PathMaster
{
    public class RemoteController
    {
        public const int PACKET_TYPE = 0xB588;
        private const string FILTER = "ether proto 0x88b5";
        private const int ENTRIES_PER_FRAME = 30;
        private const int FIRST_ENTRIES = 300;
        private const int UPDATE_BLOCK = 1024;
        private const int UPDATE_MAX_RETRIES = 50;

        private enum Cmd : byte
        {
            Discover = 0x01, Connect, Disconnect, Ping, Stop, Pause, Run, MotionData, Power,
            MoveToPoint, MoveAtSpeed, AbsCoords, SensorsSearch, SensorsPos, ProbeSearch,
            IOSettings, MPGSettings, SpindleState, FRO, Feedrate, ToolNumber, ToolCompensation,
            RequestIOStates, RequestFirmwareName, MachineSettings, UpdateBegin, UpdateData, UpdateEnd,

            DiscoverAnswer = 0x81, ConnectAnswer, DataRequest, Status, ProgramState, ToolChange,
            ProbeHit, IOStates, FirmwareName, UpdateAnswer, UpdateResult,
        }

        /// <summary>
        /// Input states by function: homes X-C 0-5, e-stops 6-8, Z sensors 9-10, centerfinder 11.
        /// </summary>
        public static bool[] input_states = new bool[12];
        /// <summary>
        /// Output states by channel: 0 is the XYZABC enable, 1-12 the output channels.
        /// </summary>
        public static bool[] output_states = new bool[13];

        /// <summary>
        /// Restarted by every frame from the connected controller.
        /// </summary>
        public Stopwatch last_receive_sw = Stopwatch.StartNew();

        /// <summary>
        /// True while a firmware image is being sent; update_ok tells how the last one ended and
        /// update_progress how much of it the controller has taken (0 to 1).
        /// </summary>
        public bool update;
        public bool update_ok;
        public float update_progress;

        public event EventHandler<string> FirmwareNameReceived;

        private readonly List<RemoteDevice> _devices = [];
        private RemoteDevice? _device;
        private bool _connected;
        private readonly ManualResetEventSlim _connect_answer = new();
        private bool _connect_accepted;
        private string _firmware_name = string.Empty;
        private readonly object _send_lock = new();
        private readonly PacketBuilder _packet = new();
        private static readonly byte[] _broadcast = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

        private byte[] _update_image = [];
        private byte[]? _update_pending;
        private int _update_retries;

        public List<RemoteDevice> DevicesList() => _devices;

        public bool Connected() => _connected;

        public RemoteDevice? ConnectedTo() => _connected ? _device : null;

        public string GetCurrentFirmwareName() => _firmware_name;

        #region Link

        /// <summary>
        /// Broadcasts a discovery frame on every capture device with a hardware address and adds a
        /// RemoteDevice for each controller that answers within wait_ms. Returns the number of
        /// controllers known, or -1 when the capture devices can't be listed.
        /// </summary>
        public int Search(int wait_ms)
        {
            CaptureDeviceList nifs;
            try
            {
                nifs = CaptureDeviceList.Instance;
            }
            catch (Exception)
            {
                return -1;
            }

            foreach (ILiveDevice nif in nifs)
            {
                PhysicalAddress? own_mac = nif.MacAddress;
                if (own_mac == null || own_mac.GetAddressBytes().Length != 6)
                    continue;

                List<(PhysicalAddress mac, bool busy)> answers = [];
                void on_answer(object sender, PacketCapture e)
                {
                    PacketBuilder rx = new();
                    if (Parse(rx, e.GetPacket().Data) == Cmd.DiscoverAnswer && rx.payload_size >= 2)
                        lock (answers) answers.Add((rx.MacSrcGetPhy(), rx.payload_bytes[1] != 0));
                }

                try
                {
                    Open(nif, own_mac);
                    nif.OnPacketArrival += on_answer;
                    nif.StartCapture();
                    SendFrame(nif, _broadcast, [(byte)Cmd.Discover]);
                    Thread.Sleep(wait_ms);
                    nif.StopCapture();
                    nif.OnPacketArrival -= on_answer;
                    nif.Close();
                }
                catch (Exception)
                {
                    nif.OnPacketArrival -= on_answer;
                    if (nif.Started)
                        nif.StopCapture();
                    nif.Close();
                    continue;
                }

                lock (answers)
                {
                    foreach (var (mac, busy) in answers)
                    {
                        if (!_devices.Any(d => d.mac_address.Equals(mac)))
                            _devices.Add(new RemoteDevice(nif, mac, busy));
                    }
                }
            }
            return _devices.Count;
        }

        /// <summary>
        /// Opens the device's interface, asks the controller for the link and waits up to 200 ms
        /// for its answer. Returns 0 when the controller accepted, -1 otherwise.
        /// </summary>
        public int Connect(RemoteDevice device)
        {
            Disconnect();
            try
            {
                ILiveDevice nif = device.network_interface;
                Open(nif, nif.MacAddress, device.mac_address);
                _device = device;
                _connect_answer.Reset();
                _connect_accepted = false;
                nif.OnPacketArrival += OnPacketArrival;
                nif.StartCapture();
                SendFrame(nif, device.mac_address_bytes, [(byte)Cmd.Connect]);
                if (_connect_answer.Wait(200) && _connect_accepted)
                {
                    device.connected = true;
                    _connected = true;
                    last_receive_sw.Restart();
                    // A controller that was just connected has none of the settings yet.
                    need_to_send_settings = true;
                    return 0;
                }
                device.busy = true;
            }
            catch (Exception)
            {
            }
            Disconnect();
            return -1;
        }

        /// <summary>
        /// Releases the controller and closes the interface. The moves and searches whose flags
        /// the controller would have cleared are taken as ended.
        /// </summary>
        public int Disconnect()
        {
            RemoteDevice? device = _device;
            if (device == null)
                return 0;

            int result = 0;
            try
            {
                if (_connected)
                    Send(Cmd.Disconnect);
                device.network_interface.OnPacketArrival -= OnPacketArrival;
                device.network_interface.StopCapture();
                device.network_interface.Close();
            }
            catch (Exception)
            {
                result = -1;
            }
            device.connected = false;
            _device = null;
            _connected = false;
            st_move_to_point = false;
            st_sensors_search = false;
            st_probe_search = false;
            return result;
        }

        private static void Open(ILiveDevice nif, PhysicalAddress own_mac, PhysicalAddress? peer = null)
        {
            nif.Open(new DeviceConfiguration { Mode = DeviceModes.MaxResponsiveness, ReadTimeout = 1, Immediate = true });
            string filter = FILTER + " and ether dst " + MacText(own_mac);
            if (peer != null)
                filter += " and ether src " + MacText(peer);
            nif.Filter = filter;
        }

        private static string MacText(PhysicalAddress mac) => string.Join(":", mac.GetAddressBytes().Select(b => b.ToString("x2")));

        #endregion

        #region Sending

        private void SendFrame(ILiveDevice nif, byte[] dst, byte[] payload)
        {
            lock (_send_lock)
            {
                _packet.Build(dst, nif.MacAddress.GetAddressBytes(), [PACKET_TYPE & 0xFF, PACKET_TYPE >> 8], payload);
                nif.SendPacket(_packet.data, _packet.size);
            }
        }

        /// <summary>
        /// Sends one command to the connected controller; without a link nothing is sent and false
        /// is returned. A failed send is left to the silence check of the connect tick.
        /// </summary>
        private bool Send(Cmd cmd, Action<BinaryWriter>? write = null)
        {
            return _connected && SendPayload(Payload(cmd, write));
        }

        private static byte[] Payload(Cmd cmd, Action<BinaryWriter>? write)
        {
            using MemoryStream ms = new();
            using (BinaryWriter w = new(ms))
            {
                w.Write((byte)cmd);
                write?.Invoke(w);
            }
            return ms.ToArray();
        }

        private bool SendPayload(byte[] payload)
        {
            RemoteDevice? device = _device;
            if (device == null)
                return false;
            try
            {
                SendFrame(device.network_interface, device.mac_address_bytes, payload);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static void Write(BinaryWriter w, Point6F p)
        {
            for (int i = 0; i < 6; i++)
                w.Write(p[i]);
        }

        private static void Write(BinaryWriter w, Point6 p) => Write(w, p.ToFloat);

        public void SendPing() => Send(Cmd.Ping);

        public void SendStop() => Send(Cmd.Stop);

        /// <summary>
        /// The request stays raised until the controller reports the pause.
        /// </summary>
        public void SendPause()
        {
            if (Send(Cmd.Pause))
                st_pause_requested = true;
        }

        /// <summary>
        /// Starts motion_data from start_segment: the run command and the first entries go at once,
        /// the rest when the controller asks for them.
        /// </summary>
        public void SendRun(int start_segment)
        {
            if (!_connected)
                return;
            st_running = true;
            st_command_complete = false;
            Send(Cmd.Run, w => { w.Write(start_segment); w.Write(motion_data.Count); });
            SendMotionData(start_segment, FIRST_ENTRIES);
        }

        private void SendMotionData(int first, int count)
        {
            int end = Math.Min(first + count, motion_data.Count);
            for (int i = Math.Max(0, first); i < end; i += ENTRIES_PER_FRAME)
            {
                int n = Math.Min(ENTRIES_PER_FRAME, end - i);
                Send(Cmd.MotionData, w =>
                {
                    w.Write(i);
                    w.Write((byte)n);
                    for (int k = i; k < i + n; k++)
                    {
                        Motion m = motion_data[k];
                        Write(w, m.Coords);
                        w.Write(m.feedrate);
                        w.Write(m.max_speed);
                        w.Write(m.end_point_speed);
                        w.Write(m.max_acceleration);
                        w.Write(m.service);
                        w.Write(m.service_val);
                    }
                });
            }
        }

        public void SendPowerState(bool power_on) => Send(Cmd.Power, w => w.Write(power_on));

        public void SendMoveToPoint(Point6F point)
        {
            if (Send(Cmd.MoveToPoint, w => Write(w, point)))
                st_move_to_point = true;
        }

        public void SendMoveAtSpeed(Point6F speed) => Send(Cmd.MoveAtSpeed, w => Write(w, speed));

        public void SendAbsCoords(Point6F coords) => Send(Cmd.AbsCoords, w => Write(w, coords));

        public void SendSensorsSearch(Point6F speed)
        {
            if (Send(Cmd.SensorsSearch, w => Write(w, speed)))
            {
                // The flag is set here, so the status frame that starts the search changes
                // nothing: Stop is enabled now.
                st_sensors_search = true;
                UI.UpdatePCBlock();
            }
        }

        public void SendSensorsPos() => Send(Cmd.SensorsPos, w =>
        {
            Write(w, MachineSettings.ms_sensors_pos);
            Write(w, MachineSettings.ms_sensors_act_level);
        });

        public void SendProbeSearch(Point6F speed)
        {
            if (Send(Cmd.ProbeSearch, w => Write(w, speed)))
            {
                // As in SendSensorsSearch.
                st_probe_search = true;
                UI.UpdatePCBlock();
            }
        }

        public void SendIOSettings() => Send(Cmd.IOSettings, w =>
        {
            foreach (int v in new[] {
                MachineSettings.enable_xyzabc_inversion, MachineSettings.enable_1_output, MachineSettings.enable_2_output,
                MachineSettings.enable_3_output, MachineSettings.m03_output, MachineSettings.m04_output,
                MachineSettings.m03_m04_output, MachineSettings.m07_output, MachineSettings.m08_output,
                MachineSettings.home_x_input, MachineSettings.home_y_input, MachineSettings.home_z_input,
                MachineSettings.home_a_input, MachineSettings.home_b_input, MachineSettings.home_c_input,
                MachineSettings.z_sensor_1_input, MachineSettings.z_sensor_2_input, MachineSettings.centerfinder_input,
                MachineSettings.estop_1_input, MachineSettings.estop_2_input, MachineSettings.estop_3_input })
            {
                w.Write((short)v);
            }
        });

        public void SendMPGSettings() => Send(Cmd.MPGSettings, w =>
        {
            bool[] flags = [MachineSettings.mpg_enabled, MachineSettings.reset_enabled, MachineSettings.reset_inverted,
                MachineSettings.mpg_inverted, MachineSettings.axis_5_enabled, MachineSettings.axis_6_enabled];
            w.Write((byte)flags.Select((f, i) => f ? 1 << i : 0).Sum());
            w.Write(MachineSettings.x1_step);
            w.Write(MachineSettings.x10_step);
            w.Write(MachineSettings.x100_step);
        });

        public void SendSpindleState(MachineState ms) => Send(Cmd.SpindleState, w =>
        {
            w.Write((byte)ms.SpindleMode);
            w.Write(ms.SpindleVal);
            w.Write(ms.SpindleOverride);
            w.Write((byte)((ms.M07 ? 1 : 0) | (ms.M08 ? 2 : 0)));
        });

        public void SendFRO(float feedrate_override) => Send(Cmd.FRO, w => w.Write(feedrate_override));

        public void SendFeedrate(float feedrate) => Send(Cmd.Feedrate, w => w.Write(feedrate));

        public void SendToolNumber(int tool_number) => Send(Cmd.ToolNumber, w => w.Write(tool_number));

        public void SendToolCompensation(float length) => Send(Cmd.ToolCompensation, w => w.Write(length));

        public void RequestIOStates() => Send(Cmd.RequestIOStates);

        public void RequestFirmwareName() => Send(Cmd.RequestFirmwareName);

        /// <summary>
        /// Everything the controller keeps from the settings: the machine, IO, MPG and sensor
        /// settings.
        /// </summary>
        public void SendSettings()
        {
            Send(Cmd.MachineSettings, w =>
            {
                Write(w, MachineSettings.ms_pulses);
                Write(w, MachineSettings.ms_dir_inv);
                Write(w, MachineSettings.ms_speed);
                Write(w, MachineSettings.ms_acc);
                Write(w, MachineSettings.ms_axis_assignments);
                Write(w, MachineSettings.ms_soft_min);
                Write(w, MachineSettings.ms_soft_max);
                w.Write(MachineSettings.enable_backlash_compensation);
                Write(w, MachineSettings.ms_backlash);
                w.Write((float)MachineSettings.spindle_max_rpm);
                w.Write((float)MachineSettings.spindle_start_time);
                w.Write((float)MachineSettings.spindle_stop_time);
            });
            SendIOSettings();
            SendMPGSettings();
            SendSensorsPos();
        }

        #endregion

        #region Firmware update

        /// <summary>
        /// Enters update mode and offers the image; the controller then asks for it block by block.
        /// Each command waits for the controller's answer and is sent again by ReSendUpdateCmd.
        /// </summary>
        public void StartUpdate(byte[] image)
        {
            _update_image = image;
            update_progress = 0;
            update_ok = false;
            _update_retries = 0;
            update = true;
            conn_status = ConnectionStatus.Updating;
            SendUpdateCmd(Cmd.UpdateBegin, w => { w.Write(image.Length); w.Write(new Crc32().Hash(image, image.Length)); });
        }

        /// <summary>
        /// Called by the connect tick while updating: sends the unanswered command again, and gives
        /// the update up when the controller stays silent.
        /// </summary>
        public void ReSendUpdateCmd()
        {
            if (++_update_retries > UPDATE_MAX_RETRIES || _update_pending == null)
            {
                EndUpdate(false);
                return;
            }
            SendPayload(_update_pending);
        }

        private void SendUpdateCmd(Cmd cmd, Action<BinaryWriter>? write)
        {
            _update_pending = Payload(cmd, write);
            SendPayload(_update_pending);
        }

        private void OnUpdateAnswer(int next_offset)
        {
            _update_retries = 0;
            update_progress = _update_image.Length == 0 ? 1 : Math.Min(1f, (float)next_offset / _update_image.Length);
            if (next_offset >= _update_image.Length)
            {
                SendUpdateCmd(Cmd.UpdateEnd, null);
                return;
            }
            int n = Math.Min(UPDATE_BLOCK, _update_image.Length - next_offset);
            SendUpdateCmd(Cmd.UpdateData, w => { w.Write(next_offset); w.Write(_update_image, next_offset, n); });
        }

        /// <summary>
        /// The controller restarts after an update, so the link is dropped and the connect tick
        /// finds it again.
        /// </summary>
        private void EndUpdate(bool ok)
        {
            _update_pending = null;
            update_ok = ok;
            _connected = false;
            conn_status = ConnectionStatus.NotConnected;
            update = false;
            UI.UpdateStatusLine();
        }

        #endregion

        #region Receiving

        /// <summary>
        /// Parses a frame into rx and returns its command, or 0 for a frame that is not a valid
        /// frame of this protocol.
        /// </summary>
        private static Cmd Parse(PacketBuilder rx, byte[] frame)
        {
            if (rx.Parse(frame) < 0 || rx.type != PACKET_TYPE || !rx.crc32_ok || rx.payload_size < 1)
                return 0;
            return (Cmd)rx.payload_bytes[0];
        }

        private void OnPacketArrival(object sender, PacketCapture e)
        {
            PacketBuilder rx = new();
            Cmd cmd = Parse(rx, e.GetPacket().Data);
            if (cmd == 0)
                return;
            last_receive_sw.Restart();

            using BinaryReader r = new(new MemoryStream(rx.payload_bytes, 1, rx.payload_size - 1));
            try
            {
                switch (cmd)
                {
                    case Cmd.ConnectAnswer:
                        _connect_accepted = r.ReadBoolean();
                        _connect_answer.Set();
                        break;
                    case Cmd.DataRequest:
                        SendMotionData(r.ReadInt32(), r.ReadInt32());
                        break;
                    case Cmd.Status:
                        OnStatus(r);
                        break;
                    case Cmd.ProgramState:
                        OnProgramState(r);
                        break;
                    case Cmd.ToolChange:
                        int tool = r.ReadInt32();
                        mw_singleton?.Dispatcher.BeginInvoke(() => ShowToolChangeBtnAsync(tool));
                        break;
                    case Cmd.ProbeHit:
                        probe_pos = ReadPoint(r);
                        break;
                    case Cmd.IOStates:
                        OnIOStates(r.ReadUInt16(), r.ReadUInt16());
                        break;
                    case Cmd.FirmwareName:
                        _firmware_name = ReadText(r);
                        FirmwareNameReceived?.Invoke(this, _firmware_name);
                        break;
                    case Cmd.UpdateAnswer:
                        if (update)
                            OnUpdateAnswer(r.ReadInt32());
                        break;
                    case Cmd.UpdateResult:
                        if (update)
                        {
                            bool ok = r.ReadBoolean();
                            _firmware_name = ReadText(r);
                            EndUpdate(ok);
                        }
                        break;
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or ArgumentOutOfRangeException)
            {
                // A frame shorter than its command needs is dropped, as is a request for segments
                // of a motion list that was replaced meanwhile.
            }
        }

        private static Point6F ReadPoint(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static string ReadText(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))).TrimEnd('\0');

        /// <summary>
        /// Takes the controller's state. Entering a pause records where the program stopped (in
        /// work coordinates), the segment to resume from and the spindle and coolant it ran with;
        /// the run time counts only while the program runs.
        /// </summary>
        private static void OnStatus(BinaryReader r)
        {
            uint flags = r.ReadUInt32();
            Point6F new_abs = ReadPoint(r);
            actual_speed = r.ReadSingle();
            int segment = r.ReadInt32();

            bool was_paused = st_paused;
            bool Flag(int bit) => (flags & (1u << bit)) != 0;
            // The flags the panels show; the panels are refreshed when one of them changes.
            bool[] Shown() => [st_power_off, st_running, st_paused, st_pause_requested, st_estop, st_sensors_search, st_probe_search, st_waiting_data, st_home_search_completed];
            bool[] old_flags = Shown();
            st_power_off = Flag(0);
            st_zero_speed = Flag(1);
            st_running = Flag(2);
            st_paused = Flag(3);
            st_pause_requested = Flag(4);
            st_waiting_data = Flag(5);
            st_estop = Flag(6);
            st_move_to_point = Flag(7);
            st_sensors_search = Flag(8);
            st_probe_search = Flag(9);
            st_home_search_completed = Flag(10);
            st_spindle_ok = Flag(11);
            st_command_complete = Flag(12);

            if (new_abs.NotSame(abs))
            {
                abs = new_abs;
                cq.Enqueue(abs - machine.ActiveToolCompensation);
                while (cq.Count > 50)
                    cq.TryDequeue(out _);
                UI.UpdateCoords();
                Update3D();
            }

            if (st_paused && !was_paused)
            {
                pause_point = abs - machine.ActOffs - machine.ActiveToolCompensation;
                pause_segment_num = segment;
                pause_spindle_mode = machine.SpindleMode;
                pause_coolant_mode = machine.CoolantMode;
            }
            else if (!st_running && !st_paused)
            {
                pause_segment_num = -1;
            }

            if (st_running && !st_paused)
                run_time.Start();
            else
                run_time.Stop();

            if (st_running || st_paused)
                mw_singleton?.Dispatcher.BeginInvoke(() => mw_singleton.UpdateAtRun(segment));
            else
                UI.UpdateActSpeed();

            if (!old_flags.SequenceEqual(Shown()))
            {
                UI.UpdatePCBlock();
                UI.UpdateStatusLine();
                UI.UpdateGrayButtons();
                UI.UpdateLeftPanel();
                UI.UpdateFROBlock();
                UI.UpdateSPOBlock();
                UI.UpdateToolBlock();
                UI.UpdateMCBlock();
                UI.UpdateCoords();
                UI.UpdateActGCodes();
            }
        }

        /// <summary>
        /// Spindle, coolant and tool length as the running program set them; the window's machine
        /// takes them without sending them back.
        /// </summary>
        private static void OnProgramState(BinaryReader r)
        {
            SpindleMode mode = (SpindleMode)r.ReadByte();
            float speed = r.ReadSingle();
            byte coolant = r.ReadByte();
            float tool_length = r.ReadSingle();
            machine.QuietSetM03 = mode == SpindleMode.Clockwise;
            machine.QuietSetM04 = mode == SpindleMode.CounterClockwise;
            machine.QuietSetM07 = (coolant & 1) != 0;
            machine.QuietSetM08 = (coolant & 2) != 0;
            machine.QuietSetSpindleVal = speed;
            if (tool_length != machine.ActiveToolCompensation.Z)
                machine.QuietSetToolLength(tool_length);
            UI.UpdateActGCodes();
        }

        private static void OnIOStates(ushort inputs, ushort outputs)
        {
            for (int i = 0; i < input_states.Length; i++)
                input_states[i] = (inputs & (1 << i)) != 0;
            for (int i = 0; i < output_states.Length; i++)
                output_states[i] = (outputs & (1 << i)) != 0;

            mw_singleton?.Dispatcher.BeginInvoke(() =>
            {
                SettingsWindow? settings = mw_singleton.settings_window;
                if (settings?.InputsPage?.IsLoaded == true)
                    settings.InputsPage.UpdateInputStates();
                if (settings?.OutputsPage?.IsLoaded == true)
                    settings.OutputsPage.UpdateOutputStates();
            });
        }

        #endregion
    }
}
