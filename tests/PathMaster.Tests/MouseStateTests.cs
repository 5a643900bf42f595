/*
 * Checks MouseState's touch and button tracking. One touch point acts as a left press, two points
 * report their midpoint, and an update for an unknown id adds nothing. A button setter flags a
 * change only when the value differs, and Diff is the current position minus the previous one.
 */
using OpenTK.Mathematics;
using PathMaster;
using Xunit;

namespace PathMaster.Tests
{
    public class MouseStateTests
    {
        [Fact]
        public void OneFingerRotatesLikeTheLeftButtonAndTwoFingersGiveTheirCentre()
        {
            var mouse = new MouseState();
            mouse.AddTouchPoint(1, new Vector2(10, 20));
            mouse.SetTouchActive(true);
            Assert.True(mouse.HasStateChanged);
            Assert.True(mouse.left_button_pressed);
            Assert.False(mouse.right_button_pressed);
            mouse.ResetChanged();

            mouse.AddTouchPoint(2, new Vector2(30, 40));
            Assert.Equal(2, mouse.TouchCount);
            // The midpoint of (10, 20) and (30, 40) is ((10+30)/2, (20+40)/2) = (20, 30).
            Assert.Equal(new Vector2(20, 30), mouse.TouchCenter);

            mouse.UpdateTouchPoint(3, new Vector2(99, 99));
            mouse.RemoveTouchPoint(1);
            // A count of 1 after removing id 1 shows that updating the absent id 3 did not add a
            // point.
            Assert.Equal(1, mouse.TouchCount);
            Assert.Equal(new Vector2(30, 40), mouse.GetRemainingTouchPoint());
            mouse.RemoveTouchPoint(2);
            Assert.Null(mouse.TouchCenter);
        }

        [Fact]
        public void OnlyARealButtonChangeIsFlaggedAndDiffFollowsThePointer()
        {
            var mouse = new MouseState();
            mouse.SetRightButtonPressed(false);
            Assert.False(mouse.HasStateChanged);
            mouse.SetRightButtonPressed(true);
            Assert.True(mouse.HasStateChanged && mouse.ButtonPressed && mouse.right_button_pressed);

            mouse.previous_position = new Vector2(5, 5);
            mouse.current_position = new Vector2(8, 1);
            // (8 - 5, 1 - 5) = (3, -4).
            Assert.Equal(new Vector2(3, -4), mouse.Diff);
        }
    }
}
