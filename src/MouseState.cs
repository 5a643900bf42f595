/*
 * Pointer state of the 3D view in viewport pixels: the three mouse buttons, the touch points by
 * device id, the current, previous and pressed positions, and a pending zoom step. A touch counts
 * as the left button, so one finger rotates like a left drag. HasStateChanged is raised by every
 * change of buttons or touch points and lowered by ResetChanged.
 */
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;

namespace PathMaster
{
    public class MouseState
    {
        private bool _left, _middle, _right, _touch_active;
        private readonly Dictionary<int, Vector2> _touch_points = [];

        public Vector2 current_position;
        public Vector2 previous_position;
        public Vector2 pressed_position;
        /// <summary>
        /// Fraction of the distance to move toward the cursor point; 0 when no zoom is pending.
        /// </summary>
        public float zoom_change;
        public Vector3? TouchModelPoint { get; set; }

        public bool HasStateChanged { get; private set; }
        public bool left_button_pressed => _left || _touch_active;
        public bool right_button_pressed => _right;
        public bool ButtonPressed => _left || _middle || _right || _touch_active;
        public Vector2 Diff => current_position - previous_position;
        public int TouchCount => _touch_points.Count;

        /// <summary>
        /// Mean of the touch points, null with no finger down.
        /// </summary>
        public Vector2? TouchCenter => _touch_points.Count == 0 ? null
            : new Vector2(_touch_points.Values.Average(p => p.X), _touch_points.Values.Average(p => p.Y));

        public void ResetChanged() => HasStateChanged = false;

        public void SetLeftButtonPressed(bool pressed) => Set(ref _left, pressed);
        public void SetMiddleButtonPressed(bool pressed) => Set(ref _middle, pressed);
        public void SetRightButtonPressed(bool pressed) => Set(ref _right, pressed);
        public void SetTouchActive(bool active) => Set(ref _touch_active, active);

        public void AddTouchPoint(int id, Vector2 position)
        {
            _touch_points[id] = position;
            HasStateChanged = true;
        }

        public void UpdateTouchPoint(int id, Vector2 position)
        {
            if (_touch_points.ContainsKey(id))
                _touch_points[id] = position;
        }

        public void RemoveTouchPoint(int id)
        {
            HasStateChanged |= _touch_points.Remove(id);
        }

        /// <summary>
        /// The first finger still down, or the current position when none is.
        /// </summary>
        public Vector2 GetRemainingTouchPoint() => _touch_points.Count > 0 ? _touch_points.Values.First() : current_position;

        private void Set(ref bool flag, bool value)
        {
            if (flag != value)
            {
                flag = value;
                HasStateChanged = true;
            }
        }
    }
}
