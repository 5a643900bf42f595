/*
 * Renders and steers the 3D toolpath view, turning mouse, wheel and touch input into changes to
 * the legacy OpenGL modelview and projection matrices. Input handlers convert WPF positions to
 * viewport pixels and store them in the shared mouse state, then call HandleMouseInput, which
 * refreshes the cursor's 3D point, the camera axes and the pan and rotate coefficients before
 * applying pan, rotation or zoom. Most helpers read the static projection, modelview and viewport
 * arrays, so UpdateMatrices or UpdateCameraVectors must run first. Preset views and fit-to-screen
 * rebuild both matrices and clear their request flags, and a click triggers a colour read-back
 * that maps the pixel under the cursor to a program line.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Wpf;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;

using System.Runtime.InteropServices;
using static PathMaster.UI;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Media.Animation;
using System.Web;
using System.Windows.Input.Manipulations;
using ScreenOrientation = System.Windows.Forms.ScreenOrientation;

namespace PathMaster
{
    /// <summary>
    /// Managed mirror of the Win32 display-mode record; fields are marshalled sequentially, so
    /// their order and sizes must match the native layout, and the two strings are fixed
    /// 32-character buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DEVMODE
    {
        private const int CCHDEVICENAME = 0x20;
        private const int CCHFORMNAME = 0x20;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
        public string dm_device_name;
        public short dm_spec_version;
        public short dm_driver_version;
        public short dm_size;
        public short dm_driver_extra;
        public int dm_fields;
        public int dm_position_x;
        public int dm_position_y;
        public ScreenOrientation dm_display_orientation;
        public int dm_display_fixed_output;
        public short dm_color;
        public short dm_duplex;
        public short dm_y_resolution;
        public short dm_tt_option;
        public short dm_collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
        public string dm_form_name;
        public short dm_log_pixels;
        [MarshalAs(UnmanagedType.U4)]
        public int dm_bits_per_Pixel;
        [MarshalAs(UnmanagedType.U4)]
        public int dm_pels_width;
        [MarshalAs(UnmanagedType.U4)]
        public int dm_pels_height;
        public int dm_displayFlags;
        public int dmDisplayFrequency;
        public int dm_icm_method;
        public int dm_icm_intent;
        public int dm_media_type;
        public int dm_dither_type;
        public int dm_reserved1;
        public int dm_reserved2;
        public int dm_panning_width;
        public int dm_panning_height;
    }


    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Derives camera axes in world space by unprojecting the viewport centre at depths 0 and
        /// 1, plus the bottom-centre and left-centre points at depth 1. The camera position is the
        /// centre at depth 0. Because window y grows upward, pos1 - pos2 points up the screen and
        /// pos1 - pos3 points right.
        /// </summary>
        private static void UpdateCameraVectors()
        {
            UpdateMatrices();
            float x2 = (viewport[2] - viewport[0]) / 2.0f, y2 = (viewport[3] - viewport[1]) / 2.0f;
            camera_position = UnProject(x2, y2, 0);
            var pos1 = UnProject(x2, y2, 1);
            var pos2 = UnProject(x2, 0, 1);
            var pos3 = UnProject(0, y2, 1);

            camera_direction = (pos1 - camera_position).Normalized();
            vertical_direction = (pos1 - pos2).Normalized();
            horizontal_direction = (pos1 - pos3).Normalized();
        }

        /// <summary>
        /// Projects every red point to window pixels and returns the larger of width/viewport-width
        /// and height/viewport-height; for an 800x300 px drawing in a 1000x600 viewport that is
        /// max(0.8, 0.5) = 0.8. size gets the same value capped at 1, and the two averages receive
        /// the pixel centre of the projected rectangle.
        /// </summary>
        private static float CalcSizeIn2D(ref float size, ref float averageX, ref float averageY)
        {
            UpdateMatrices();

            float min_x = float.MaxValue, max_x = float.MinValue, min_y = float.MaxValue, max_y = float.MinValue;
            double[] x_array = new double[1], y_array = new double[1], z_array = new double[1];
            foreach (var p in red_points)
            {
                gluProject(p.X, p.Y, p.Z, modelview, projection, viewport, x_array, y_array, z_array);
                min_x = Math.Min(min_x, (float)x_array[0]);
                max_x = Math.Max(max_x, (float)x_array[0]);
                min_y = Math.Min(min_y, (float)y_array[0]);
                max_y = Math.Max(max_y, (float)y_array[0]);
            }

            float diff_x = max_x - min_x, diff_y = max_y - min_y;
            float diff_div_viewport_x = diff_x / (float)(viewport[2] - viewport[0]),
                diff_div_viewport_y = diff_y / (float)(viewport[3] - viewport[1]);
            float res = Math.Max(diff_div_viewport_x, diff_div_viewport_y);
            size = Math.Min(1, res);

            averageX = (min_x + max_x) / 2f;
            averageY = (min_y + max_y) / 2f;
            return res;
        }

        /// <summary>
        /// Places the bounding-box middle in front of the camera at a distance equal to the sum of
        /// the box's extents, then shifts it so its projected centre lands at the viewport centre.
        /// Last, it divides the scale entries at indices 0 and 9 by needed; needed is the measured
        /// ratio over 0.95, so a drawing filling 0.475 of the viewport gets needed 0.5, its scale
        /// doubles and it ends up filling 95%.
        /// </summary>
        private static void FitToScreen2D()
        {
            GL.MatrixMode(MatrixMode.Modelview);

            float mxyz_sum = bounding_box.Size.X + bounding_box.Size.Y + bounding_box.Size.Z;
            var middle = new Vector3(bounding_box.Middle.X, bounding_box.Middle.Y, bounding_box.Middle.Z);

            UpdateCameraVectors();
            GL.Translate(camera_position + (camera_direction * mxyz_sum) - middle);

            float res_x = 0, res_y = 0, res_z = 0;
            // res_y and res_z receive the averageX and averageY pixel centre, not sizes.
            var needed = CalcSizeIn2D(ref res_x, ref res_y, ref res_z) / 0.95f;

            // Converts pixels into world units for the current projection scale, the same factor
            // used for orthographic panning.
            float movement_coefFactor = 2.0f / (float)(projection[9] * (viewport[3] - viewport[1]));
            var move_vec =
                ((horizontal_direction * ((viewport[2] - viewport[0]) / 2.0f - res_y)) +
                vertical_direction * ((viewport[3] - viewport[1]) / 2.0f - res_z)) * movement_coefFactor;
            GL.Translate(move_vec);

            // Reads the projection back before scaling, since only the entries at indices 0 and 9
            // are changed.
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            projection[0] /= needed;
            projection[9] /= needed;
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(projection);

            need_fts = false;
        }

        /// <summary>
        /// Fills a DEVMODE through EnumDisplaySettings and returns its refresh rate, falling back
        /// to 60 whenever the reported value is outside 24 to 240 Hz.
        /// </summary>
        private static int GetMonitorFreq()
        {
            DEVMODE dm = new DEVMODE();
            // dmSize must be set before the call so the native side knows the record size.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            EnumDisplaySettings(null, -1, ref dm);

            int displayFrequency = dm.dmDisplayFrequency;
            if ((displayFrequency >= 24) && (displayFrequency <= 240))
                {
                return displayFrequency;
            }
            return 60;
        }

        /// <summary>
        /// EnumDisplaySettings: with mode -1 it fills dm with the display's current settings.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsA")]
        private static extern bool EnumDisplaySettings(string? device_name, int mode_num, ref DEVMODE dm);

        /// <summary>
        /// GLU helpers bound from Glu32.dll; they work on the caller's column-major double arrays
        /// and the viewport as {x, y, width, height}.
        /// </summary>
        [LibraryImport("Glu32.dll", SetLastError = true)]
        private static partial void gluLookAt(double eyex, double eyey, double eyez, double centerx, double centery, double centerz, double upx, double upy, double upz);
        [LibraryImport("Glu32.dll", SetLastError = true)]
        private static partial void gluPerspective(double fovy, double aspect, double zNear, double zFar);
        [LibraryImport("Glu32.dll", SetLastError = true)]
        private static partial void gluProject(double objx, double objy, double objz, double[] modelMatrix, double[] projMatrix, int[] viewport, double[] winx, double[] winy, double[] winz);

        [LibraryImport("Glu32.dll", SetLastError = true)]
        private static partial int gluUnProject(double winx, double winy, double winz, double[] modelMatrix, double[] projMatrix, int[] viewport,
            ref double objx, ref double objy, ref double objz);

        /// <summary>
        /// The recompute block runs before the handlers because pan, rotation and zoom all depend
        /// on the cursor point, scene centre, camera axes and coefficients it refreshes.
        /// previous_position is set last so the next call's movement delta starts from this
        /// position.
        /// </summary>
        private static void HandleMouseInput()
        {
            if (mouse.HasStateChanged)
            {
                // Обновляем позиции
                cursor_position_3d = GetCursor3DPosition(mouse.pressed_position);
                scene_center_3d = CalculateSceneCenter3D();
                UpdateCameraVectors();
                UpdateMovementAndRotationCoefficients();
                mouse.ResetChanged(); // Сбрасываем флаг
            }

            // Правая кнопка мыши: перемещение
            if (mouse.right_button_pressed)
            {
                HandleRightButton();
            }

            // Левая кнопка мыши: вращение
            if (mouse.left_button_pressed)
            {
                HandleLeftButton();
            }

            // Колёсико мыши: масштабирование
            if (mouse.zoom_change != 0)
            {
                HandleZoom();
            }

            // Сохраняем текущую позицию мыши для следующего кадра
            mouse.previous_position = mouse.current_position;
        }

        /// <summary>
        /// Orthographic: world units per pixel come straight from the projection scale.
        /// Perspective: the step grows with the camera's distance to the cursor point, so panning
        /// keeps pace with the cursor at any depth. Rotation is 100 degrees per viewport height; at
        /// 500 px that is 0.2 degrees per pixel.
        /// </summary>
        private static void UpdateMovementAndRotationCoefficients()
        {
            if (is_ortho_mode)
            {
                // Для ортографической проекции
                movement_coef = 2.0f / (float)(projection[9] * (viewport[3] - viewport[1]));
            }
            else
            {
                // Для перспективной проекции
                zoom_factor = (cursor_position_3d - camera_position).Length / (viewport[3] - viewport[1]);
                movement_coef = 0.795f * zoom_factor;
            }


            // Коэффициент вращения
            rotation_coef = 100.0f / (viewport[3] - viewport[1]);
        }

        /// <summary>
        /// Pans by translating the modelview along the screen axes, scaled by movement_coef.
        /// </summary>
        private static void HandleRightButton()
        {
            GL.Translate(movement_coef * horizontal_direction * mouse.Diff.X
                        + movement_coef * vertical_direction * mouse.Diff.Y);
        }

        /// <summary>
        /// Blends turn and roll by where the cursor sits: relative_x and relative_y run from -1 at
        /// one edge to 1 at the other. At the centre a horizontal drag turns about the vertical
        /// axis and a vertical drag about the horizontal one; at the top or bottom edge (relative_y
        /// = ±1) the horizontal drag turns entirely into roll about the view direction.
        /// </summary>
        private static void HandleLeftButton()
        {
            double angle_x = rotation_coef * mouse.Diff.X;
            double angle_y = rotation_coef * mouse.Diff.Y;
            // Нормализация координат относительно viewport
            double relative_x = Math.Max(Math.Min((2.0 * mouse.current_position.X - (viewport[2] - viewport[0]))
                                               / (double)(viewport[2] - viewport[0]),
                                               1.0),
                                               -1.0);
            double relative_y = Math.Max(Math.Min((2.0 * mouse.current_position.Y - (viewport[3] - viewport[1]))
                                               / (double)(viewport[3] - viewport[1]),
                                               1.0),
                                               -1.0);

            // Вращение
            double angle_y_f = angle_x * (1 - Math.Abs(relative_y));
            double angle_x_f = angle_y * (Math.Abs(relative_x) - 1);
            double angle_z_f = angle_x * relative_y - angle_y * relative_x;

            // Translating to scene_center_3d, rotating, then translating back makes the scene spin
            // about that point instead of the origin.
            GL.Translate(scene_center_3d);
            GL.Rotate((float)angle_y_f, vertical_direction);
            GL.Rotate((float)angle_x_f, horizontal_direction);
            GL.Rotate((float)angle_z_f, camera_direction);
            GL.Translate(-scene_center_3d);
        }

        /// <summary>
        /// Perspective zoom moves the scene along the line from the cursor's 3D point to the camera
        /// by zoom_change of that distance; one wheel notch (0.15) covers 15%. zoom_change is reset
        /// to 0 so each step is applied only once.
        /// </summary>
        private static void HandleZoom()
        {
            if (is_ortho_mode)
            {
                ScaleOrthoProjection();
            }
            else
            {
                cursor_position_3d = GetCursor3DPosition(mouse.current_position);
                UpdateCameraVectors();
                var moveVector = mouse.zoom_change * (camera_position - cursor_position_3d);
                GL.Translate(new Vector3(moveVector));
            }
            mouse.zoom_change = 0;
        }

        /// <summary>
        /// Multiplies the orthographic scale entries by 1 + zoom_change, so 0.15 gives ×1.15, and
        /// shifts the modelview by the cursor's pixel offset from the viewport centre converted
        /// with the new scale, so the area under the cursor stays in place.
        /// </summary>
        private static void ScaleOrthoProjection()
        {
            float scale_factor = 1.0f / ((float)projection[9] * (1.0f + mouse.zoom_change));

            var translateVector =
                (new Vector3(horizontal_direction * ((viewport[2] - viewport[0]) / 2.0f - mouse.current_position.X)) +
                vertical_direction * ((viewport[3] - viewport[1]) / 2.0f - mouse.current_position.Y))
                * (mouse.zoom_change * 2.0f * scale_factor / (viewport[3] - viewport[1]));

            GL.MatrixMode(MatrixMode.Modelview);
            GL.Translate(translateVector);
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            projection[0] *= 1.0 + mouse.zoom_change;
            projection[9] *= 1.0 + mouse.zoom_change;
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(projection);
        }

        #region Touchscreen
        /// <summary>
        /// Handles only two-finger gestures with a known centre. A pinch turns the average scale
        /// delta into zoom_change, for example 1.1 becomes 0.1; a drag is converted from WPF units
        /// to viewport pixels and panned, with y subtracted because WPF y grows downward and
        /// viewport y grows upward.
        /// </summary>
        private void GLW_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (mouse.TouchCount != 2 || mouse.TouchCenter is null)
                return;
            if (e.DeltaManipulation.Scale.X != 1 || e.DeltaManipulation.Scale.Y != 1)
                mouse.zoom_change = (float)(e.DeltaManipulation.Scale.X + e.DeltaManipulation.Scale.Y) / 2 - 1;
            if (e.DeltaManipulation.Translation.X != 0 || e.DeltaManipulation.Translation.Y != 0)
            {
                float x_diff = (float)(e.DeltaManipulation.Translation.X * (viewport[2] - viewport[0])
                    / GLW.ActualWidth);
                float y_diff = (float)(e.DeltaManipulation.Translation.Y * (viewport[3] - viewport[1])
                    / GLW.ActualHeight);
                var diff = new Vector2(x_diff, y_diff);

                // Orthographic panning recomputes the coefficient here because the projection
                // scale may have changed since the last press.
                if (is_ortho_mode)
                {
                    movement_coef = 2.0f / (float)(projection[9] * (viewport[3] - viewport[1]));
                }
                GL.Translate(movement_coef * (horizontal_direction * diff.X - vertical_direction * diff.Y));
            }
            // Twist rotation is applied only in perspective, in degrees about the view direction,
            // pivoting on the touched model point when set and otherwise on the scene centre.
            if (!is_ortho_mode && e.DeltaManipulation.Rotation != 0)
            {
                var pivot = mouse.TouchModelPoint ?? scene_center_3d;
                GL.Translate(pivot);
                GL.Rotate((float)e.DeltaManipulation.Rotation, camera_direction);
                GL.Translate(-pivot);
            }

            // Applies the zoom_change set above, then redraws.
            HandleMouseInput();
            Update3D();
        }

        /// <summary>
        /// Registers the finger and sets current, previous and pressed positions all to the touch
        /// centre, so the next movement delta starts at zero and does not jump.
        /// </summary>
        private void GLW_TouchDown(object sender, TouchEventArgs e)
        {
            var touchPointInControl = e.GetTouchPoint(GLW).Position;
            Vector2 viewportPoint = ConvertToViewportCoordinates(touchPointInControl);
            mouse.AddTouchPoint(e.TouchDevice.Id, viewportPoint);

            mouse.SetTouchActive(true);
            if (mouse.TouchCenter.HasValue)
            {
                mouse.current_position = (Vector2)mouse.TouchCenter;
                mouse.previous_position = (Vector2)mouse.TouchCenter;
                mouse.pressed_position = (Vector2)mouse.TouchCenter;
            }

            HandleMouseInput();
            focus_rect.Focus();
            Update3D();
        }

        private void GLW_TouchEnter(object sender, TouchEventArgs e)
        {
            GLW_TouchDown(sender, e);
        }

        /// <summary>
        /// A single finger drives the cursor position directly; with two fingers the manipulation
        /// handler moves the view instead.
        /// </summary>
        private void GLW_TouchMove(object sender, TouchEventArgs e)
        {
            var touchPointInControl = e.GetTouchPoint(GLW).Position;
            var viewportPoint = ConvertToViewportCoordinates(touchPointInControl);
            mouse.UpdateTouchPoint(e.TouchDevice.Id, viewportPoint);

            if (mouse.TouchCount == 1)
                mouse.current_position = viewportPoint;
            HandleMouseInput();
            if (mouse.ButtonPressed)
                Update3D();
        }

        /// <summary>
        /// When the last finger lifts, a movement of at most √32 ≈ 5.7 px from the press point
        /// counts as a tap and asks for selection. When one finger remains, positions reset to it
        /// so dragging continues without a jump.
        /// </summary>
        private void GLW_TouchUp(object sender, TouchEventArgs e)
        {
            mouse.RemoveTouchPoint(e.TouchDevice.Id);
            if (mouse.TouchCount == 0)
            {
                mouse.SetTouchActive(false);
                mouse.TouchModelPoint = null;
                if ((mouse.pressed_position - mouse.current_position).LengthSquared <= 32) // упрощённая проверка клика
                    need_select = true;
            }
            else if (mouse.TouchCount == 1)
            {
                var remainingTouchPoint = mouse.GetRemainingTouchPoint();
                mouse.current_position = remainingTouchPoint;
                mouse.previous_position = remainingTouchPoint;
                mouse.TouchModelPoint = null;
            }

            HandleMouseInput();
            focus_rect.Focus();
            Update3D();
        }

        /// <summary>
        /// Scales WPF units to viewport pixels and flips y; in a 500-unit-high control over a 1000
        /// px viewport, y = 100 becomes 1000 - 200 = 800.
        /// </summary>
        private Vector2 ConvertToViewportCoordinates(System.Windows.Point position)
        {
            int viewWidth = viewport[2] - viewport[0];
            int viewHeight = viewport[3] - viewport[1];
            return new Vector2(
                (float)position.X * viewWidth / (float)GLW.ActualWidth,
                viewHeight - (float)position.Y * viewHeight / (float)GLW.ActualHeight
            );
        }
        #endregion

        #region Mouse

        /// <summary>
        /// Mouse handlers follow the same order: update the position, update button state, run
        /// HandleMouseInput, then request a redraw.
        /// </summary>
        private void GLW_MouseDown(object sender, MouseButtonEventArgs e)
        {
            GetMousePosition(e);
            HandleMouseButtonEvent(e);
            HandleMouseInput();
            GLW?.InvalidateVisual();
            focus_rect.Focus();
        }

        private void GLW_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            GetMousePosition(e);
            HandleMouseInput();
            if (mouse.ButtonPressed)
                GLW?.InvalidateVisual();
        }

        private void GLW_MouseUp(object sender, MouseButtonEventArgs e)
        {
            GetMousePosition(e);
            HandleMouseButtonEvent(e);
            HandleMouseInput();
            // A release within √2 ≈ 1.4 px of the press point counts as a click and requests
            // segment selection on the next draw.
            if ((mouse.pressed_position - mouse.current_position).LengthSquared <= 2.0f) // упрощённая проверка клика
                need_select = true;
            GLW?.InvalidateVisual();
            focus_rect.Focus();
        }

        /// <summary>
        /// Syncs button state and sets previous_position to the entry point, so a drag that left
        /// and re-entered the control does not produce a jump.
        /// </summary>
        private void GLW_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            GetMousePosition(e);
            mouse.previous_position = mouse.current_position;
            mouse.SetLeftButtonPressed(e.MouseDevice.LeftButton == MouseButtonState.Pressed);
            mouse.SetMiddleButtonPressed(e.MouseDevice.MiddleButton == MouseButtonState.Pressed);
            mouse.SetRightButtonPressed(e.MouseDevice.RightButton == MouseButtonState.Pressed);
            HandleMouseInput();
        }

        private void GLW_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One standard wheel notch (120) yields a zoom step of 0.15; the sign follows the
            // wheel direction.
            mouse.zoom_change = e.Delta / 120.0f * 0.15f;
            HandleMouseInput();
            GLW?.InvalidateVisual();
            focus_rect.Focus();
        }

        /// <summary>
        /// pressed_position is recorded only while some button is down, so on a full release it
        /// still holds the press point for the click test.
        /// </summary>
        private void HandleMouseButtonEvent(MouseButtonEventArgs e)
        {
            mouse.SetLeftButtonPressed(e.MouseDevice.LeftButton == MouseButtonState.Pressed);
            mouse.SetMiddleButtonPressed(e.MouseDevice.MiddleButton == MouseButtonState.Pressed);
            mouse.SetRightButtonPressed(e.MouseDevice.RightButton == MouseButtonState.Pressed);

            if (mouse.ButtonPressed)
            {
                mouse.pressed_position = mouse.current_position;
            }
        }



        private void GetMousePosition(System.Windows.Input.MouseEventArgs e)
        {
            int viewWidth = viewport[2] - viewport[0];
            int viewHeight = viewport[3] - viewport[1];
            System.Windows.Point pos = e.GetPosition(GLW);
            mouse.current_position = new Vector2(
                (float)pos.X * viewWidth / (float)GLW.ActualWidth,
                viewHeight - (float)pos.Y * viewHeight / (float)GLW.ActualHeight
            );
        }
        #endregion



        /// <summary>
        /// Builds the cursor ray from the depth-0 to the depth-1 unprojection, refreshes the camera
        /// axes, then snaps to the red point nearest that ray.
        /// </summary>
        private static Vector3 GetCursor3DPosition(Vector2 cursorPosition)
        {
            UpdateMatrices();
            Vector3 nearPoint = UnProject(cursorPosition.X, cursorPosition.Y, 1);
            Vector3 farPoint = UnProject(cursorPosition.X, cursorPosition.Y, 0);
            Vector3 direction = new Vector3(nearPoint - farPoint).Normalized();
            UpdateCameraVectors();
            return FindClosestRedPoint(direction);
        }

        /// <summary>
        /// For each red point, takes the point on the cursor ray at the same distance from the
        /// camera and measures the squared gap between them. It returns that point on the ray, not
        /// the red point itself; with no red points it returns the zero vector.
        /// </summary>
        private static Vector3 FindClosestRedPoint(Vector3 cursor_direction)
        {
            float minDistance = float.PositiveInfinity;
            Vector3 closestPoint = new();

            foreach (var point in red_points)
            {
                var pointPosition = new Vector3(point.X, point.Y, point.Z);
                var camToPoint = pointPosition - camera_position;

                var projDir = cursor_direction * camToPoint.Length;
                var projRes = projDir - camToPoint;

                var dist = projRes.LengthSquared; // расстояние до точки от луча
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestPoint = camera_position + projDir;
                }
            }

            return closestPoint;
        }



        /// <summary>
        /// Reads a 15x15 RGBA block centred on coord; 15*15*4 = 900 bytes fills the 30*30 buffer
        /// exactly. Each pixel is read as an int with the alpha byte masked off, and the first
        /// non-black colour is returned, or 0 if all are black. The loop runs only for i = 7.
        /// </summary>
        private static int PixelsUnderCursor(Vector2 coord)
        {
            byte[] pixels = new byte[30 * 30];
            for (int i = 7; i < 8; ++i)
            {
                Array.Clear(pixels);
                GL.ReadPixels((int)(coord.X + 0.5 - i), (int)(coord.Y + 0.5 - i),
                                           1 + 2 * i, 1 + 2 * i,
                                           OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, pixels);

                for (int j = 0; j < pixels.Length; j += 4)
                {
                    int color = BitConverter.ToInt32(pixels, j);
                    color &= 0x00ffffff;
                    if (color != 0)
                        return color;
                }
            }
            return 0;
        }

        /// <summary>
        /// Draws a flat, unblended 1 px pass on a black background, then reads the colour under the
        /// press point. Subtracting 1 makes the black background map to -1. A line outside the
        /// visible text window is scrolled to sit about a quarter of the way down.
        /// </summary>
        private static void SelectSegment()
        {
            if (mw_singleton == null || file_loading)
                return;

            // Blending, smoothing and smooth shading are turned off so pixel colours come through
            // exactly as drawn and no edge pixels get mixed colours.
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.LineSmooth);
            GL.ShadeModel(ShadingModel.Flat);
            GL.ClearColor(0f, 0f, 0f, 0f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.LineWidth(1f);

            DrawArrays(true);

            selected_line = PixelsUnderCursor(mouse.pressed_position) - 1;

            if (selected_line < mw_singleton.GCode_ScrollBar.Value || selected_line > mw_singleton.GCode_ScrollBar.Value + lines_of_text - 1)
                mw_singleton.GCode_ScrollBar.Value = selected_line - Math.Round((lines_of_text - 1) / 4);

            // When nothing was hit but a current line exists, the scroll goes to the current line
            // instead.
            if (current_line > 0 && selected_line < 0)
                mw_singleton.GCode_ScrollBar.Value = current_line - Math.Round((lines_of_text - 1) / 4);

            FindSelectedLineInArr(selected_line);
            need_select = false;

            UI.UpdateGCodeTB();
        }


        /// <summary>
        /// Orthographic box 90 units tall, width scaled by aspect, with a very deep z range so
        /// nothing is clipped. The modelview moves the box middle to the origin and then pushes it
        /// along +Y by the sum of its extents, in front of a camera looking along +Y with +Z up.
        /// </summary>
        private static void SetFrontView()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(-45 * aspect, 45 * aspect, -45, 45, -100000, 100000);
            is_ortho_mode = true;
            LookAt(new Vector3(0, 0, 0), // камера смотрит прямо в начало координат
                   new Vector3(0, 1, 0), // единичный вектор, направленный вдоль positive y-axis
                   new Vector3(0, 0, 1)  // единичный вектор, направленный вдоль positive z-axis
                   );

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.Translate(0, bounding_box.Size.X + bounding_box.Size.Y + bounding_box.Size.Z, 0);
            GL.Translate(-bounding_box.Middle.X, -bounding_box.Middle.Y, -bounding_box.Middle.Z);

            need_sfv = false;
        }

        /// <summary>
        /// Same placement as the front view but with a 45° perspective projection, near plane 0.1
        /// and far plane 100000, and a Rotate3(30, 0, -15) tilt applied after the forward shift and
        /// before centring.
        /// </summary>
        private static void SetPerspectiveView()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();

            Matrix4 projectionMatrix;
            const float fov = (float)(Math.PI / 4);
            const float nearPlane = 0.1f;
            const float farPlane = 100000.0f;
            Matrix4.CreatePerspectiveFieldOfView(fov, aspect, nearPlane, farPlane, out projectionMatrix);

            // Устанавливаем матрицу проекции
            GL.LoadMatrix(ref projectionMatrix);
            is_ortho_mode = false;

            LookAt(new Vector3(0, 0, 0), // камера смотрит прямо в начало координат
                   new Vector3(0, 1, 0), // единичный вектор, направленный вдоль positive y-axis
                   new Vector3(0, 0, 1)  // единичный вектор, направленный вдоль positive z-axis
                   );

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.Translate(0, bounding_box.Size.X + bounding_box.Size.Y + bounding_box.Size.Z, 0);
            Rotate3(30, 0, -15);
            GL.Translate(-bounding_box.Middle.X, -bounding_box.Middle.Y, -bounding_box.Middle.Z);

            need_spv = false;
        }

        /// <summary>
        /// Same as the front view except for a Rotate3(90, 0, 0) between the forward shift and the
        /// centring.
        /// </summary>
        private static void SetTopView()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(-45 * aspect, 45 * aspect, -45, 45, -100000, 100000);
            is_ortho_mode = true;
            LookAt(new Vector3(0, 0, 0), // камера смотрит прямо в начало координат
                   new Vector3(0, 1, 0), // единичный вектор, направленный вдоль positive y-axis
                   new Vector3(0, 0, 1)  // единичный вектор, направленный вдоль positive z-axis
                   );

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.Translate(0, bounding_box.Size.X + bounding_box.Size.Y + bounding_box.Size.Z, 0);
            Rotate3(90, 0, 0);
            GL.Translate(-bounding_box.Middle.X, -bounding_box.Middle.Y, -bounding_box.Middle.Z);

            need_stv = false;
        }

        /// <summary>
        /// Copies the current GL projection, modelview and viewport into the shared arrays and
        /// recomputes aspect as width / height; it needs a current GL context.
        /// </summary>
        private static void UpdateMatrices()
        {
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            GL.GetDouble(GetPName.ModelviewMatrix, modelview);
            GL.GetInteger(GetPName.Viewport, viewport);

            if (projection == null || modelview == null || viewport == null || viewport.Length < 4)
                throw new InvalidOperationException("Ошибка при получении матриц проекции, вида или размеров viewport");

            aspect = (float)(viewport[2] - viewport[0]) / (float)(viewport[3] - viewport[1]);
        }
        /// <summary>
        /// After a resize, re-reads the matrices so aspect reflects the new viewport. Orthographic
        /// mode ties the entry at index 0 to the one at index 9 divided by aspect; perspective mode
        /// rebuilds the 45° projection and copies its M11 and negated M33 into indices 0 and 6. The
        /// projection matrix mode is left active afterwards.
        /// </summary>
        private void GLW_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMatrices();

            GL.MatrixMode(MatrixMode.Projection);
            Matrix4 projectionMatrix = new();

            if (is_ortho_mode)
            {
                projection[0] = (projection[9]) / aspect;
            }
            else
            {
                const float fov = (float)(Math.PI / 4);
                const float nearPlane = 0.1f;
                const float farPlane = 100000.0f;
                Matrix4.CreatePerspectiveFieldOfView(fov, aspect, nearPlane, farPlane, out projectionMatrix);

                projection[0] = projectionMatrix.M11;
                projection[6] = -projectionMatrix.M33;
            }

            GL.LoadMatrix(projection);
        }
    }
}
