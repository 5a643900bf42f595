/*
 * Codes shared by the G-code readers, the planner and the controller. A Motion entry's service
 * code is 1000 plus an M number (1003 spindle clockwise ... 1009 coolant off, 1006 tool change,
 * 1030 program end), 2000 plus a G number (2004 dwell), or 1043 for a tool length. SpindleMode and
 * CoolantMode hold the M number itself, so a cast of the word gives the mode and 1000 plus the
 * mode gives the service code.
 */
namespace PathMaster
{
    public enum SpindleMode
    {
        Clockwise = 3,          // M03
        CounterClockwise = 4,   // M04
        Stopped = 5,            // M05
    }

    public enum CoolantMode
    {
        Mist = 7,               // M07
        Flood = 8,              // M08
        Off = 9,                // M09
        MistAndFlood = 10,      // M07 and M08 together
    }

    /// <summary>
    /// Service codes of G-code commands. The planner stops the motion at the end of each of them.
    /// </summary>
    public static class GCode
    {
        public static class CMD
        {
            public enum Code
            {
                Stop = 1000,        // M00, ends a block of typed commands
                CircleCW = 2002,    // G02
                DwellTime = 2004,   // G04
                CirclePC = 2012,    // G12, circular pocket clockwise
                CirclePAC = 2013,   // G13, circular pocket anticlockwise
            }
        }
    }

    /// <summary>
    /// Service codes of M commands.
    /// </summary>
    public static class MCode
    {
        public static class CMD
        {
            public enum Code
            {
                STcwPause = 1003,   // M03: the spindle starts, so the motion stops while it runs up
            }
        }
    }

    /// <summary>
    /// The G codes GCodeCommand2 applies, each equal to its number.
    /// </summary>
    public enum GCodesEnum2
    {
        G00 = 0, G01 = 1, G02 = 2, G03 = 3,
        G17 = 17, G18 = 18, G19 = 19,
        G20 = 20, G21 = 21,
        G54 = 54, G55 = 55, G56 = 56, G57 = 57, G58 = 58, G59 = 59,
        G90 = 90, G91 = 91,
    }

    /// <summary>
    /// The M codes GCodeCommand2 applies, each equal to its number.
    /// </summary>
    public enum MCodesEnum2
    {
        M03 = 3, M04 = 4, M05 = 5, M07 = 7, M08 = 8, M09 = 9,
    }
}
