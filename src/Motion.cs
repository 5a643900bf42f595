/*
 * Value types of the motion list: one G-code word, one controller entry and one work-offset change
 * recorded against a preview vertex.
 */
namespace PathMaster
{
    /// <summary>
    /// One word of a G-code line, e.g. is letter 'X' with value -12.5.
    /// </summary>
    public struct G_Cmnd
    {
        public char letter;
        public float value;

        public G_Cmnd(char letter, float value)
        {
            this.letter = letter;
            this.value = value;
        }
    }

    /// <summary>
    /// One entry of motion_data. With service 0 it is a move to Coords (machine coordinates) at
    /// feedrate (units per second, infinite for a rapid), limited by max_speed and
    /// max_acceleration and ending at end_point_speed; MotionPlanning fills length, angle and the
    /// speeds. With any other service code it is a command (see GCodes.cs) carried out where the
    /// machine stands, with service_val as its value.
    /// </summary>
    public struct Motion
    {
        public int line_num;
        public MainWindow.Point6F Coords;
        public float feedrate;
        public float max_speed;
        public float end_point_speed;
        public float max_acceleration;
        public float length;
        public float angle;
        public int service;
        public float service_val;

        public Motion(int line_num, MainWindow.Point6F coords, float feedrate, float max_speed, int service)
        {
            this.line_num = line_num;
            Coords = coords;
            this.feedrate = feedrate;
            this.max_speed = max_speed;
            this.service = service;
        }
    }

    /// <summary>
    /// A work offset that takes effect at preview vertex vertex_index; use_act_offs means the
    /// offset active in the machine rather than offset_num.
    /// </summary>
    public struct OffsetChange
    {
        public int vertex_index;
        public int offset_num;
        public uint axis_changes;
        public int segments;
        public bool use_act_offs;

        public OffsetChange(int vertex_index, int offset_num, uint axis_changes, int segments, bool use_act_offs)
        {
            this.vertex_index = vertex_index;
            this.offset_num = offset_num;
            this.axis_changes = axis_changes;
            this.segments = segments;
            this.use_act_offs = use_act_offs;
        }
    }
}
