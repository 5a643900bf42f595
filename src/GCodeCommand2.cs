/*
 * Holds the words of one parsed G-code line and applies its G and M codes to a MachineState. Each
 * address has a nullable field that stays null unless its letter appeared on the line, and up to
 * ten G and ten M codes are kept in fixed arrays with counts. The parser fills an instance after
 * Clear via SetAxis, SetParameter, AddGCode and AddMCode, and ProcessGCodes2 and ProcessMCodes2
 * then replay the codes in the order they were read.
 */
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace PathMaster 
{
    /// <summary>
    /// G-code command structure
    /// </summary>
    public struct GCodeCommand2
    {
        // Координаты и оси
        public float? X;
        public float? Y;
        public float? Z;
        public float? A;
        public float? B;
        public float? C;
        public float? U;
        public float? V;
        public float? W;
        
        // Параметры подачи
        public float? F;
        public float? S;
        /// <summary>
        /// Tool number kept as an integer; the parsed value is truncated before it is stored.
        /// </summary>
        public int? T;
        
        // Параметры коррекции и циклов
        public float? H;
        public float? I;
        public float? J;
        public float? K;
        public float? L;
        public float? P;
        public float? Q;
        public float? R;
        public float? D;
        
        // Для множественных команд
        private readonly int[] GCodes;
        private readonly int[] MCodes;
        /// <summary>
        /// Only the first GCodeCount and MCodeCount entries are live; entries past them are
        /// leftovers from earlier lines and are never read.
        /// </summary>
        private int GCodeCount;
        private int MCodeCount;
        
        /// <summary>
        /// The arrays exist only when this constructor runs; default(GCodeCommand2) leaves them
        /// null and AddGCode would throw. Copies of the struct share the same arrays.
        /// </summary>
        public GCodeCommand2()
        {
            X = Y = Z = A = B = C = U = V = W = F = S = null;
            T = null;
            H = I = J = K = L = P = Q = R = D = null;
            
            GCodes = new int[10];
            MCodes = new int[10];
            GCodeCount = 0;
            MCodeCount = 0;
        }
        
        /// <summary>
        /// Resets the counts rather than the arrays, so clearing allocates nothing.
        /// </summary>
        public void Clear()
        {
            X = Y = Z = A = B = C = U = V = W = F = S = null;
            T = null;
            H = I = J = K = L = P = Q = R = D = null;
            GCodeCount = 0;
            MCodeCount = 0;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetAxis(char axis, float value)
        {
            switch (axis)
            {
                case 'X': X = value; break;
                case 'Y': Y = value; break;
                case 'Z': Z = value; break;
                case 'A': A = value; break;
                case 'B': B = value; break;
                case 'C': C = value; break;
                case 'U': U = value; break;
                case 'V': V = value; break;
                case 'W': W = value; break;
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetParameter(char param, float value)
        {
            switch (param)
            {
                case 'H': H = value; break;
                case 'I': I = value; break;
                case 'J': J = value; break;
                case 'K': K = value; break;
                case 'L': L = value; break;
                case 'P': P = value; break;
                case 'Q': Q = value; break;
                case 'R': R = value; break;
                case 'D': D = value; break;
                // Игнорируем N, E, O и буквенные команды
                case 'E': case 'F': case 'G': case 'M': 
                case 'N': case 'O': case 'S': case 'T':
                    break;
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddGCode(int code)
        {
            // An eleventh and any later code on the same line are dropped without notice.
            if (GCodeCount < GCodes.Length)
                GCodes[GCodeCount++] = code;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddMCode(int code)
        {
            if (MCodeCount < MCodes.Length)
                MCodes[MCodeCount++] = code;
        }

        /// <summary>
        /// Applies codes in line order, so a later code of the same group wins, e.g. "G90 G91"
        /// leaves G9091 at the G91 value; codes not listed leave the state unchanged, and readonly
        /// keeps the command itself untouched.
        /// </summary>
        public readonly void ProcessGCodes2(MachineState ms)
        {
            for (int gi = 0; gi < GCodeCount; gi++)
            {
                switch (GCodes[gi])
                {
                case (int)GCodesEnum2.G00:
                    // Motion mode is stored as a plain number from 0 to 3, while plane, units,
                    // distance mode and work offset store the enum's integer value.
                    ms.motion_mode = 0;
                break;

                case (int)GCodesEnum2.G01:
                    ms.motion_mode = 1;
                break;

                case (int)GCodesEnum2.G02:
                    ms.motion_mode = 2;
                break;

                case (int)GCodesEnum2.G03:
                    ms.motion_mode = 3;
                break;

                case (int)GCodesEnum2.G17:
                    ms.plane = (int)GCodesEnum2.G17;
                break;

                case (int)GCodesEnum2.G18:
                    ms.plane = (int)GCodesEnum2.G18;
                break;

                case (int)GCodesEnum2.G19:
                    ms.plane = (int)GCodesEnum2.G19;
                break;

                case (int)GCodesEnum2.G20:
                    ms.G2021 = (int)GCodesEnum2.G20;
                break;

                case (int)GCodesEnum2.G21:
                    ms.G2021 = (int)GCodesEnum2.G21;
                break;

                case (int)GCodesEnum2.G90:
                    ms.G9091 = (int)GCodesEnum2.G90;
                break;

                case (int)GCodesEnum2.G91:
                    ms.G9091 = (int)GCodesEnum2.G91;
                break;

                case (int)GCodesEnum2.G54:
                    ms.OffsetNum = (int)GCodesEnum2.G54;
                break;

                case (int)GCodesEnum2.G55:
                    ms.OffsetNum = (int)GCodesEnum2.G55;
                break;

                case (int)GCodesEnum2.G56:
                    ms.OffsetNum = (int)GCodesEnum2.G56;
                break;

                case (int)GCodesEnum2.G57:
                    ms.OffsetNum = (int)GCodesEnum2.G57;
                break;

                case (int)GCodesEnum2.G58:
                    ms.OffsetNum = (int)GCodesEnum2.G58;
                break;

                case (int)GCodesEnum2.G59:
                    ms.OffsetNum = (int)GCodesEnum2.G59;
                break;
                }
            }
        }

        /// <summary>
        /// Spindle codes overwrite one another; M07 and M08 switch on separately and M09 turns both
        /// off, so "M8 M9" ends with both off while "M9 M8" leaves M08 on.
        /// </summary>
        public readonly void ProcessMCodes2(MachineState machineState)
        {
            for (int gi = 0; gi < MCodeCount; gi++)
            {
                switch (MCodes[gi])
                {
                case (int)MCodesEnum2.M03:
                    machineState.SpindleMode = SpindleMode.Clockwise;
                break;

                case (int)MCodesEnum2.M04:
                    machineState.SpindleMode = SpindleMode.CounterClockwise;
                break;

                case (int)MCodesEnum2.M05:
                    machineState.SpindleMode = SpindleMode.Stopped;
                break;

                case (int)MCodesEnum2.M07:
                    machineState.M07 = true;
                break;

                case (int)MCodesEnum2.M08:
                    machineState.M08 = true;
                break;

                case (int)MCodesEnum2.M09:
                    machineState.M07 = false;
                    machineState.M08 = false;
                break;
                }
            }
        }
    }
}
