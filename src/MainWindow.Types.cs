/*
 * Defines the value types the main window uses for six-axis motion: connection states, a double
 * and a float six-coordinate point, a keyboard jog controller, a bounds accumulator and a native
 * display-mode record. Point6F carries most of the math: component-wise arithmetic, closeness
 * tests, per-axis limit ratios, and a space- or semicolon-separated text form that ToString writes
 * and FromString reads back. Each Axis_Control setter updates one direction flag and the static
 * to_point target, then SendMoveCommand picks speed jogging or a move to to_point from the lighted
 * row. The lighted row combines the static selected row with the live Shift and Ctrl state.
 * Borders6f widens Min and Max point by point and refreshes Size and Middle after each one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using OpenTK.Mathematics;
using Jace.Tokenizer;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Globalization;
using System.Xaml.Permissions;


namespace PathMaster
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {   
        /// <summary>
        /// Each state carries an explicit number, so inserting or reordering members does not
        /// change the integer value of an existing state.
        /// </summary>
        public enum ConnectionStatus
        {
            NotConnected = 0,
            Connected = 1,
            LossOfConnection = 2,
            Reconnected = 3,
            IsBusy = 4,
            NpcapNotInstalled = 5,
            Updating = 6,
        }

        //  Представляет сустав робоота: шесть координат x,y,z,a,b,c в double
        //  7/1/2016
        public partial struct Point6
        {
            public double X, Y, Z, A, B, C;

            public Point6() : this(0.0) { }

            public Point6(double v) : this(v, v, v, v, v, v) { }

            public Point6(double x, double y, double z, double a, double b, double c)
            {
                X = x; Y = y; Z = z;
                A = a; B = b; C = c;
            }

            public Point6(Point6F source) : this(source.X, source.Y, source.Z, source.A, source.B, source.C) { }

            /// <summary>
            /// Narrowed to float, e.g. for the planner and the controller.
            /// </summary>
            public readonly Point6F ToFloat => new(this);

            public readonly double GetElm(int index) => this[index];

            public void SetVal(double val, int index) => this[index] = val;

            /// <summary>
            /// Component-wise product, as Point6F's.
            /// </summary>
            public static Point6 operator *(Point6 c1, Point6 c2) => new(c1.X * c2.X, c1.Y * c2.Y, c1.Z * c2.Z, c1.A * c2.A, c1.B * c2.B, c1.C * c2.C);
            public static Point6 operator /(Point6 c1, double d) => new(c1.X / d, c1.Y / d, c1.Z / d, c1.A / d, c1.B / d, c1.C / d);

            /// <summary>
            /// Reads the layout ToString writes: six invariant-culture numbers split on spaces and
            /// semicolons. Any other count of numbers, or a number that does not parse, throws.
            /// </summary>
            public static Point6 Parse(string s)
            {
                string[] split = s.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 6)
                {
                    throw new FormatException($"Six values expected in `{s}`");
                }
                Point6 p = new();
                for (int i = 0; i < 6; i++)
                {
                    p[i] = double.Parse(split[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                return p;
            }

            public void SetZero()
            {
                X = Y = Z = A = B = C = 0;
            }    

            /// <summary>
            /// Maps index 0 to 5 onto X, Y, Z, A, B, C, the same order the text form uses; any
            /// other index throws IndexOutOfRangeException for both get and set.
            /// </summary>
            public double this[int index]
            {
                readonly get
                {
                    return index switch
                    {
                        0 => X,
                        1 => Y,
                        2 => Z,
                        3 => A,
                        4 => B,
                        5 => C,
                        _ => throw new IndexOutOfRangeException($"Index {index} is out of range for Point6"),
                    };
                }

                set
                {
                    switch (index)
                    {
                        case 0: X = value; break;
                        case 1: Y = value; break;
                        case 2: Z = value; break;
                        case 3: A = value; break;
                        case 4: B = value; break;
                        case 5: C = value; break;
                        default: throw new IndexOutOfRangeException($"Index {index} is out of range for Point6");
                    }
                }
            }

            /// <summary>
            /// Writes the six values in invariant culture, separated by single spaces, with at
            /// least three and up to twelve decimals, e.g. 1.5 becomes "1.500"; Point6F.FromString
            /// reads this layout, though it narrows the values to float.
            /// </summary>
            public override readonly string ToString()
            {
                var inv = CultureInfo.InvariantCulture;
                return $"{X.ToString("0.000#########", inv)} {Y.ToString("0.000#########", inv)} {Z.ToString("0.000#########", inv)} {A.ToString("0.000#########", inv)} {B.ToString("0.000#########", inv)} {C.ToString("0.000#########", inv)}";
            }

            /// <summary>
            /// Clamps each coordinate into the band from -range to +range of the matching axis,
            /// e.g. with range.X = 10 an X of 12 becomes 10 and -15 becomes -10; values already
            /// inside are left as they are.
            /// </summary>
            public void Trim(Point6 range)
            {
                if (X > range.X) X = range.X; if (X < -range.X) X = -range.X;
                if (Y > range.Y) Y = range.Y; if (Y < -range.Y) Y = -range.Y;
                if (Z > range.Z) Z = range.Z; if (Z < -range.Z) Z = -range.Z;
                if (A > range.A) A = range.A; if (A < -range.A) A = -range.A;
                if (B > range.B) B = range.B; if (B < -range.B) B = -range.B;
                if (C > range.C) C = range.C; if (C < -range.C) C = -range.C;
            }

            private static readonly char[] separator = [' ', ';'];
        }

        // 7/1/2016
        public struct Point6F : IEquatable<Point6F>
        {
            /// <summary>
            /// Backing fields for X through C in the same order; Equals and GetHashCode read these
            /// fields directly rather than the properties.
            /// </summary>
            private float _x;
            private float _y;
            private float _z;
            private float _a;
            private float _b;
            private float _c;

            public float X { readonly get => _x; set => _x = value; }
            public float Y { readonly get => _y; set => _y = value; }
            public float Z { readonly get => _z; set => _z = value; }
            public float A { readonly get => _a; set => _a = value; }
            public float B { readonly get => _b; set => _b = value; }
            public float C { readonly get => _c; set => _c = value; }

            /// <summary>
            /// Chains to the single-value constructor, so new Point6F() is the all-zero point, the
            /// same value as default(Point6F) and new array elements.
            /// </summary>
            public Point6F() : this(0.0f) { }

            public Point6F(float v) : this(v, v, v, v, v, v) { }

            public Point6F(float x, float y, float z, float a, float b, float c)
            {
                X = x; Y = y; Z = z;
                A = a; B = b; C = c;
            }

            public Point6F(Point6F source) : this(source.X, source.Y, source.Z, source.A, source.B, source.C) { }

            /// <summary>
            /// Each double is narrowed to float, so digits beyond float precision are lost and
            /// magnitudes past float.MaxValue become infinity.
            /// </summary>
            public Point6F(Point6 source) : this((float)source.X, (float)source.Y, (float)source.Z, (float)source.A, (float)source.B, (float)source.C) { }
           
            /// <summary>
            /// Exact comparison: -0 counts as zero, while NaN or any tiny nonzero residue does not;
            /// AreClose gives a tolerance instead.
            /// </summary>
            public readonly bool IsZero => X == 0 && Y == 0 && Z == 0 && A == 0 && B == 0 && C == 0;

            /// <summary>
            /// Same mapping as the indexer, but an out-of-range position throws
            /// ArgumentOutOfRangeException instead of IndexOutOfRangeException, so a handler for
            /// one will not catch the other.
            /// </summary>
            public readonly float Element(int pos)
            {
                return pos switch
                {
                    0 => X,
                    1 => Y,
                    2 => Z,
                    3 => A,
                    4 => B,
                    5 => C,
                    _ => throw new ArgumentOutOfRangeException("pos"),
                };
            }

            /// <summary>
            /// Returns a new point with one component replaced and leaves this one unchanged, so
            /// the result must be assigned, e.g. p = p.SetElm(2, 5f) sets Z to 5.
            /// </summary>
            public Point6F SetElm(int pos, float val)
            {
                return pos switch
                {
                    0 => new Point6F(this) { X = val },
                    1 => new Point6F(this) { Y = val },
                    2 => new Point6F(this) { Z = val },
                    3 => new Point6F(this) { A= val },
                    4 => new Point6F(this) { B = val },
                    5 => new Point6F(this) { C = val },
                    _ => throw new ArgumentOutOfRangeException("pos"),
                };
            }

            public float this[int index]
            {
                readonly get
                {
                    return index switch
                    {
                        0 => X,
                        1 => Y,
                        2 => Z,
                        3 => A,
                        4 => B,
                        5 => C,
                        _ => throw new IndexOutOfRangeException($"Index {index} is out of range for Point6F"),
                    };
                }

                set
                {
                    switch (index)
                    {
                        case 0: X = value; break;
                        case 1: Y = value; break;
                        case 2: Z = value; break;
                        case 3: A = value; break;
                        case 4: B = value; break;
                        case 5: C = value; break;
                        default: throw new IndexOutOfRangeException($"Index {index} is out of range for Point6F");
                    }
                }
            }

            /// <summary>
            /// True only when every axis differs by strictly less than range; with the default
            /// 0.001, a difference of exactly 0.001 on a single axis makes the points not close,
            /// and a NaN on either side never counts as close.
            /// </summary>
            public readonly bool AreClose(Point6F p, float range = 0.001f)
            {
                return Math.Abs(p.X - X) < range && Math.Abs(p.Y - Y) < range && Math.Abs(p.Z - Z) < range &&
                    Math.Abs(p.A - A) < range && Math.Abs(p.B - B) < range && Math.Abs(p.C - C) < range;
            }

            public readonly bool NotClose(Point6F p, float range = 0.001f)
            {
                return !AreClose(p, range);
            }

            /// <summary>
            /// Compares with float !=, so unlike Equals a NaN component always reports not same,
            /// even against itself.
            /// </summary>
            public readonly bool NotSame(Point6F comp_val)
            {
                return X != comp_val.X || Y != comp_val.Y || Z != comp_val.Z || A != comp_val.A || B != comp_val.B || C != comp_val.C;
            }

            /// <summary>
            /// These operators return a new point and leave both operands unchanged.
            /// </summary>
            public static Point6F operator -(Point6F c1, Point6F c2) => new (c1.X - c2.X, c1.Y - c2.Y, c1.Z - c2.Z, c1.A - c2.A, c1.B - c2.B, c1.C - c2.C);
            public static Point6F operator +(Point6F c1, Point6F c2) => new (c1.X + c2.X, c1.Y + c2.Y, c1.Z + c2.Z, c1.A + c2.A, c1.B + c2.B, c1.C + c2.C);
            /// <summary>
            /// Component-wise product, not a dot product; Dot gives the scalar.
            /// </summary>
            public static Point6F operator *(Point6F c1, Point6F c2) => new (c1.X * c2.X, c1.Y * c2.Y, c1.Z * c2.Z, c1.A * c2.A, c1.B * c2.B, c1.C * c2.C);
            public static Point6F operator *(Point6F c1, float f) => new (c1.X * f, c1.Y * f, c1.Z * f, c1.A * f, c1.B * f, c1.C * f);
            /// <summary>
            /// A divisor of 0 gives infinities, or NaN where the component is also 0, as float
            /// division does, rather than an exception.
            /// </summary>
            public static Point6F operator /(Point6F c1, float f) => new (c1.X / f, c1.Y / f, c1.Z / f, c1.A / f, c1.B / f, c1.C / f);

            /// <summary>
            /// vec is a copy of the caller's value, so dividing its fields in place does not touch
            /// the argument; a zero divisor component yields infinity, or NaN when the numerator is
            /// also zero.
            /// </summary>
            public static Point6F operator /(Point6F vec, Point6F scale)
            {
                vec.X /= scale.X;
                vec.Y /= scale.Y;
                vec.Z /= scale.Z;
                vec.A /= scale.A;
                vec.B /= scale.B;
                vec.C /= scale.C;
                return vec;
            }

            public readonly Point6F Abs => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z), Math.Abs(A), Math.Abs(B), Math.Abs(C));

            /// <summary>
            /// Each component becomes -1, 0 or 1; Math.Sign throws ArithmeticException if any
            /// component is NaN.
            /// </summary>
            public readonly Point6F Sign => new(Math.Sign(X), Math.Sign(Y), Math.Sign(Z), Math.Sign(A), Math.Sign(B), Math.Sign(C));

            /// <summary>
            /// Raises every component to at least float.Epsilon, the smallest positive float;
            /// negative values also become float.Epsilon, so sign and magnitude are both dropped
            /// for them.
            /// </summary>
            public readonly Point6F SafeVal => new(Math.Max(X, float.Epsilon), Math.Max(Y, float.Epsilon), Math.Max(Z, float.Epsilon), Math.Max(A, float.Epsilon), Math.Max(B, float.Epsilon), Math.Max(C, float.Epsilon));

            public readonly float Length => MathF.Sqrt(X * X + Y * Y + Z * Z + A * A + B * B + C * C);

            public static float Dot(Point6F left, Point6F right)
            {
                return left.X * right.X + left.Y * right.Y + left.Z * right.Z + left.A * right.A + left.B * right.B + left.C * right.C;
            }

            /// <summary>
            /// Returns the angle in radians, from 0 to π, between the two six-component vectors.
            /// </summary>
            public static float CalculateAngle(Point6F first, Point6F second)
            {
                CalculateAngle(in first, in second, out var result);
                return result;
            }

            /// <summary>
            /// The cosine is clamped to [-1, 1] because rounding can push it just past 1, where
            /// MathF.Acos would return NaN; if either vector has zero length, dot and divisor are
            /// both 0, the quotient is NaN, Clamp passes it through and the result is NaN.
            /// </summary>
            public static void CalculateAngle(in Point6F first, in Point6F second, out float result)
            {
                var v = Dot(first, second);
                var div = first.Length * second.Length;
                result = MathF.Acos(Math.Clamp(v / div, -1f, 1f));
            }

            /// <summary>
            /// Divides each component of this by the matching limit and returns the largest
            /// magnitude, so the axis with the highest ratio decides, e.g. this = (10, 0, 0, 0, 0,
            /// 5) with limits 5 except C = 1 gives ratios 2 and 5, result 5; a zero limit on an
            /// axis with a nonzero value gives infinity.
            /// </summary>
            public readonly float CalculateMinTime(Point6F maxSpeeds)
            {
                var div = (this / maxSpeeds).Abs;
                return Math.Max(Math.Max(Math.Max(div.X, div.Y), Math.Max(div.Z, div.A)), Math.Max(div.B, div.C));
            }

            /// <summary>
            /// Returns the smallest |maxAccelerations / this| over the axes, the largest factor
            /// this can be multiplied by before any axis reaches its limit, e.g. this = (2, 4, 0,
            /// 0, 0, 0) with limits all 10 gives 5, 2.5 and infinity for the zero axes, so 2.5.
            /// </summary>
            public readonly float CalculateScalingFactor(Point6F maxAccelerations)
            {
                var div = (maxAccelerations / this).Abs;
                return Math.Min(Math.Min(Math.Min(div.X, div.Y), Math.Min(div.Z, div.A)), Math.Min(div.B, div.C));
                
            }

            /// <summary>
            /// Scales this so its tightest axis lands exactly on its limit and returns the length
            /// of the scaled vector, e.g. (1, 0, 0, 0, 0, 0) with limits all 4 gives factor 4 and
            /// result 4; an all-zero point gives factor infinity, 0 times infinity is NaN, and the
            /// result is NaN.
            /// </summary>
            public readonly float CalculateMaxAcceleration(Point6F maxAccelerations)
            {
                var scale = CalculateScalingFactor(maxAccelerations);
                var p = this * scale;
                return p.Length;
            }

            /// <summary>
            /// Invariant culture, space-separated, three to six decimals, e.g. 1.5 prints as
            /// "1.500"; FromString reads this back, with values rounded to six decimals.
            /// </summary>
            public override readonly string ToString()
            {
                return string.Create(CultureInfo.InvariantCulture, $"{X:0.000###} {Y:0.000###} {Z:0.000###} {A:0.000###} {B:0.000###} {C:0.000###}");
            }

            /// <summary>
            /// Only a null, empty or whitespace string throws here; any other text goes to
            /// FromString, which can still return the zero point or throw on a bad number.
            /// </summary>
            public static Point6F Parse(string s)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    throw new ArgumentException("Input string is null or whitespace", "s");
                }
                return FromString(s);                
            }

            /// <summary>
            /// Splits on spaces and semicolons and drops empty entries, so repeated separators are
            /// allowed, e.g. "1;2 3  4;5 6" gives six values.
            /// </summary>
            public static Point6F FromString(ReadOnlySpan<char> s)
            {
                char[] separator = [' ', ';'];
                string[] split = s.Trim().ToString().Split(separator, StringSplitOptions.RemoveEmptyEntries);
                // A count other than six, including input that is only separators, yields the zero
                // point instead of throwing, which looks the same as parsing six zeros.
                if (split.Length != 6)
                {
                    return new Point6F();
                }

                // Invariant culture expects a dot as the decimal mark; a token that is not a
                // number makes float.Parse throw FormatException, so one bad token fails the whole
                // call.
                var X = float.Parse(split[0], CultureInfo.InvariantCulture);
                var Y = float.Parse(split[1], CultureInfo.InvariantCulture);
                var Z = float.Parse(split[2], CultureInfo.InvariantCulture);
                var A = float.Parse(split[3], CultureInfo.InvariantCulture);
                var B = float.Parse(split[4], CultureInfo.InvariantCulture);
                var C = float.Parse(split[5], CultureInfo.InvariantCulture);

                return new Point6F(X, Y, Z, A, B, C);
            }

            /// <summary>
            /// Lists the raw values and then the derived properties; the floats are appended in the
            /// current culture, while the nested points go through ToString and so use invariant
            /// culture.
            /// </summary>
            private readonly bool PrintMembers(StringBuilder builder)
            {
                builder.Append("X = ");
                builder.Append(X);
                builder.Append(", Y = ");
                builder.Append(Y);
                builder.Append(", Z = ");
                builder.Append(Z);
                builder.Append(", A = ");
                builder.Append(A);
                builder.Append(", B = ");
                builder.Append(B);
                builder.Append(", C = ");
                builder.Append(C);
                builder.Append(", IsZero = ");
                builder.Append(IsZero);
                builder.Append(", Abs = ");
                builder.Append(Abs);
                builder.Append(", Sign = ");
                builder.Append(Sign);
                builder.Append(", SafeVal = ");
                builder.Append(SafeVal);
                builder.Append(", Length = ");
                builder.Append(Length);
                return true;
            }

            public static bool operator !=(Point6F left, Point6F right) => !(left == right);
            /// <summary>
            /// Delegates to Equals, so == treats two NaN components as equal, unlike the float
            /// comparison used by NotSame.
            /// </summary>
            public static bool operator ==(Point6F left, Point6F right) => left.Equals(right);

            /// <summary>
            /// Hashes each backing field with float's own GetHashCode, as Equals compares them with
            /// float's Equals, and folds them by repeated multiply-and-add in field order, so equal
            /// points always hash alike and the axis a value sits on affects the hash.
            /// </summary>
            public override readonly int GetHashCode()
            {
                return (((((_x.GetHashCode() * -1521134295 + _y.GetHashCode()) * -1521134295 + _z.GetHashCode()) * -1521134295 + _a.GetHashCode()) * -1521134295 + _b.GetHashCode()) * -1521134295) + _c.GetHashCode();
            }

            /// <summary>
            /// Only a boxed Point6F can be equal; any other type, including null, returns false.
            /// </summary>
            public override readonly bool Equals(object? obj) => obj is Point6F other && Equals(other);

            public readonly bool Equals(Point6F other) => _x.Equals(other._x) && _y.Equals(other._y) && _z.Equals(other._z) && _a.Equals(other._a) && _b.Equals(other._b) && _c.Equals(other._c);
        }

        //  7/1/2016
        #region Axis_Control
        public struct Axis_Control
        {
            /// <summary>
            /// Each flag is 1 while its direction is held and 0 otherwise; plus and minus are kept
            /// apart so releasing one direction does not clear the other.
            /// </summary>
            private int x_plus;
            private int x_minus;
            private int y_plus;
            private int y_minus;
            private int z_plus;
            private int z_minus;
            private int a_plus;
            private int a_minus;
            private int b_plus;
            private int b_minus;
            private int c_plus;
            private int c_minus;

            public Axis_Control()
            {
                x_plus = 0;
                x_minus = 0;
                y_plus = 0;
                y_minus = 0;
                z_plus = 0;
                z_minus = 0;
                a_plus = 0;
                a_minus = 0;
                b_plus = 0;
                b_minus = 0;
                c_plus = 0;
                c_minus = 0;
            }

            /// <summary>
            /// Plus minus minus on each axis, so holding both directions gives 0 there, then scaled
            /// by GetKeyboardMult, e.g. X+ held on row 2 gives X = 0.1.
            /// </summary>
            public readonly Point6F Speed
            {
                get
                {
                    return new Point6F(
                        x_plus - x_minus,
                        y_plus - y_minus,
                        z_plus - z_minus,
                        a_plus - a_minus,
                        b_plus - b_minus,
                        c_plus - c_minus) * GetKeyboardMult();
                }
            }

            /// <summary>
            /// Target used in step mode; it is static, so every Axis_Control value shares it, and
            /// each press moves it by one step.
            /// </summary>
            public static Point6F to_point;

            /// <summary>
            /// Shared by all instances; starts at row 1, which SendMoveCommand treats as a speed
            /// row.
            /// </summary>
            private static int selected_row = 1;

            public static bool Shift_Pressed => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            public static bool Ctrl_Pressed => Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            /// <summary>
            /// After a row change, a speed row with a direction still held resends at once so the
            /// new multiplier takes effect; step rows send nothing here, and the value is stored
            /// unchecked.
            /// </summary>
            public static int SelectedRow
            {
                get => selected_row;
                set
                {
                    selected_row = value;
                    if (GetLightedRow() <= 2)
                    {
                        if (!axis_control.Speed.IsZero)
                        {
                            SendMoveCommand();
                        }
                    }
                }
            }

            /// <summary>
            /// Row 0 gives 1, row 2 gives 0.1 and every other row 0.5; Shift and Ctrl together give
            /// 0.2 on any row. The modifiers are read live, so the value can change between a press
            /// and its release.
            /// </summary>
            private static float GetKeyboardMult()
            {
                float ret = GetLightedRow() switch
                {
                    0 => 1f,
                    2 => 0.1f,
                    _ => 0.5f,
                };

                if (Shift_Pressed && Ctrl_Pressed) ret = 0.2f;

                return ret;
            }

            /// <summary>
            /// Rows 4 to 8 step from 100 down to 0.01 by factors of ten and any other row steps 1;
            /// Shift and Ctrl together halve it, e.g. row 7 gives 0.05.
            /// </summary>
            private static float GetStep()
            {
                float ret = GetLightedRow() switch
                {
                    4 => 100,
                    5 => 10,
                    6 => 1,
                    7 => 0.1f,
                    8 => 0.01f,
                    _ => 1,
                };

                if (Shift_Pressed && Ctrl_Pressed) ret *= 0.5f;

                return ret;
            }

            /// <summary>
            /// Shift lowers the lighted row by one and Ctrl raises it by one; both together cancel
            /// to 0, which is why GetKeyboardMult and GetStep give that combination their own
            /// values.
            /// </summary>
            public static int GetSCAdd()
            {
                var ret = 0;
                if (Shift_Pressed) ret -= 1;
                if (Ctrl_Pressed) ret += 1;
                return ret;
            }

            /// <summary>
            /// Adds the Shift/Ctrl offset to SelectedRow, drops the offset when the sum is 3, then
            /// clamps to 0 to 8, e.g. row 4 with Shift gives 3 and reverts to 4, row 0 with Shift
            /// clamps to 0, row 8 with Ctrl stays 8; a SelectedRow of 3 with no modifier still
            /// returns 3.
            /// </summary>
            public static int GetLightedRow()
            {
                var ret = SelectedRow + GetSCAdd();

                //  Ystepper между X и Y
                //  3 - Ystepper
                if (ret == 3) ret = SelectedRow;

                if (ret < 0) ret = 0;
                if (ret > 8) ret = 8;
                return ret;
            }

            /// <summary>
            /// Resynchronises to_point with abs only while st_move_to_point is false and
            /// actual_speed is 0, so presses during a move add onto the last target, e.g. on row 6
            /// with abs.X = 10, two quick X+ presses give 12. The step is added only when the flag
            /// was 0, so repeated true calls add nothing; release clears the flag and
            /// SendMoveCommand runs again.
            /// </summary>
            public void SetXPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && x_plus == 0) to_point.X += GetStep();
                x_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            /// <summary>
            /// Mirrors SetXPlus with the step subtracted; both X directions share to_point.X, so
            /// one plus and one minus press on the same row return it to where it started.
            /// </summary>
            public void SetXMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && x_minus == 0) to_point.X -= GetStep();
                x_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            /// <summary>
            /// The Y, Z, A, B and C setters repeat the X pattern on their own flag pair and
            /// to_point component.
            /// </summary>
            public void SetYPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && y_plus == 0) to_point.Y += GetStep();
                y_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetYMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && y_minus == 0) to_point.Y -= GetStep();
                y_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetZPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && z_plus == 0) to_point.Z += GetStep();
                z_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetZMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && z_minus == 0) to_point.Z -= GetStep();
                z_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetAPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && a_plus == 0) to_point.A += GetStep();
                a_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetAMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && a_minus == 0) to_point.A -= GetStep();
                a_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetBPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && b_plus == 0) to_point.B += GetStep();
                b_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetBMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && b_minus == 0) to_point.B -= GetStep();
                b_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetCPlus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && c_plus == 0) to_point.C += GetStep();
                c_plus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            public void SetCMinus(bool key_pressed)
            {
                if (!st_move_to_point && actual_speed == 0) to_point = abs;
                if (key_pressed && c_minus == 0) to_point.C -= GetStep();
                c_minus = key_pressed ? 1 : 0;
                SendMoveCommand();
            }

            /// <summary>
            /// Rows 0 to 2 send the held-direction vector times ms_speed.ToFloat divided by 60,
            /// e.g. X+ on row 0 with 600 sends X = 10; rows 4 to 8 send to_point and row 3 sends
            /// nothing. The vector comes from the static axis_control, not from the instance whose
            /// setter ran.
            /// </summary>
            public static void SendMoveCommand()
            {
                if (GetLightedRow() <= 2)
                    active_controller.SendMoveAtSpeed(axis_control.Speed * MachineSettings.ms_speed.ToFloat / 60);

                if (GetLightedRow() > 3)
                    active_controller.SendMoveToPoint(to_point);
            }
        }
        #endregion

        public struct Borders6f
        {
            public Point6F Min;
            public Point6F Max;
            public Point6F Size;
            public Point6F Middle;

            /// <summary>
            /// Min starts at float.MaxValue and Max at float.MinValue, the most negative float, so
            /// the first AddRedPoint sets both to that point; until then Size holds float.MinValue
            /// on every axis and Middle is zero rather than values derived from Min and Max.
            /// </summary>
            public Borders6f()
            {
                Min = new(float.MaxValue);
                Max = new(float.MinValue);
                Size = new(float.MinValue);
                Middle = new();
            }

            /// <summary>
            /// Same limits on all six axes, e.g. (-10, 10) gives Size 20 and Middle 0 everywhere;
            /// the order is not checked, so a reversed pair gives a negative Size.
            /// </summary>
            public Borders6f(float mininmum, float maximum)
            {
                Min = new(mininmum);
                Max = new(maximum);
                Size = Max - Min;
                Middle = (Min + Max) / 2;
            }

            /// <summary>
            /// Widens each axis on its own, e.g. X values 1 then 3 give Min 1, Max 3, Size 2,
            /// Middle 2; a NaN component fails both comparisons and leaves that axis unchanged.
            /// </summary>
            public void AddRedPoint(Point6F p)
            {
                Max.X = p.X > Max.X ? p.X : Max.X;
                Max.Y = p.Y > Max.Y ? p.Y : Max.Y;
                Max.Z = p.Z > Max.Z ? p.Z : Max.Z;
                Max.A = p.A > Max.A ? p.A : Max.A;
                Max.B = p.B > Max.B ? p.B : Max.B;
                Max.C = p.C > Max.C ? p.C : Max.C;

                Min.X = p.X < Min.X ? p.X : Min.X;
                Min.Y = p.Y < Min.Y ? p.Y : Min.Y;
                Min.Z = p.Z < Min.Z ? p.Z : Min.Z;
                Min.A = p.A < Min.A ? p.A : Min.A;
                Min.B = p.B < Min.B ? p.B : Min.B;
                Min.C = p.C < Min.C ? p.C : Min.C;

                Size = Max - Min;
                Middle = (Min + Max) / 2;
            }
        }

        /// <summary>
        /// Managed mirror of the Win32 DEVMODE record for platform calls; a C# struct is laid out
        /// sequentially by default, so field order and widths here set the native layout and must
        /// not change.
        /// </summary>
        public struct DEVMODE
        {
            /// <summary>
            /// Both fixed strings hold 32 characters, and ByValTStr with the default character set
            /// marshals them as single-byte characters, matching the ANSI form of the record.
            /// </summary>
            private const int CCHDEVICENAME = 0x20;
            private const int CCHFORMNAME = 0x20;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            /// <summary>
            /// Holds the record's own marshalled size, which the Win32 functions taking DEVMODE
            /// read to know its length.
            /// </summary>
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;

            /// <summary>
            /// These four fields sit in the display branch of the native union, in the bytes the
            /// printer branch uses for its paper and print fields.
            /// </summary>
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public int dmDisplayFixedOutput;

            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }
    }
}
