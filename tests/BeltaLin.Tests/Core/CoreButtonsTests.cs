/*
 * Feeds a Buttons object timed button states through Update and reads what it derives through
 * ToInput and tapPunchSeq. The cases check three things: a short press against a held charge, the
 * second press that marks railing intent, and the grab that fist plus parry latches.
 */
using BeltaLin.Core;
using Xunit;

namespace BeltaLin.Tests
{
    public class CoreButtonsTests
    {
        [Fact]
        public void ShortReleaseIsATapAndLongerHoldIsACharge()
        {
            var b = new Buttons();
            b.Update(true, false, false, 0.0);
            // Released 0.1 s after the press, so it counts as a tap and tapPunchSeq goes from 0 to
            // 1.
            b.Update(false, false, false, 0.10);
            Assert.Equal(1, b.tapPunchSeq);

            b.Update(true, false, false, 1.0);
            Assert.True(b.ToInput(0f, 0f, 0f, 0f, true).charging);
            // Held 0.2 s and already charging, so this release leaves tapPunchSeq at 1.
            b.Update(false, false, false, 1.2);
            Assert.Equal(1, b.tapPunchSeq);
        }

        [Fact]
        public void RailingIntentNeedsASecondPressWithinTheWindowAndDoesNotChain()
        {
            var b = new Buttons();
            b.Update(true, false, false, 0.0);
            b.Update(false, false, false, 0.1);
            // The press comes 0.3 s after the tap's release at 0.1, inside the window.
            b.Update(true, false, false, 0.4);
            Assert.True(b.ToInput(0f, 0f, 0f, 0f, true).railingChargeIntent);

            // The railing press's own short release does not arm a third press.
            b.Update(false, false, false, 0.45);
            b.Update(true, false, false, 0.6);
            Assert.False(b.ToInput(0f, 0f, 0f, 0f, true).railingChargeIntent);

            // A plain tap arms the window again, but a press after 0.35 s misses it.
            b.Update(false, false, false, 0.65);
            b.Update(true, false, false, 1.1);
            Assert.False(b.ToInput(0f, 0f, 0f, 0f, true).railingChargeIntent);
        }

        [Fact]
        public void FistAndParryLatchAGrabUntilTheFistIsReleased()
        {
            var b = new Buttons();
            b.Update(true, true, false, 0.0);
            var input = b.ToInput(0f, 0f, 0f, 0f, true);
            Assert.True(input.grabbing);
            Assert.False(input.charging);
            Assert.False(input.parrying);

            // The parry is let go while the fist stays down: the grab holds and no charge starts.
            b.Update(true, false, false, 0.05);
            input = b.ToInput(0f, 0f, 0f, 0f, true);
            Assert.True(input.grabbing);
            Assert.False(input.charging);

            // Releasing the fist ends the grab without counting a tap.
            b.Update(false, false, false, 0.1);
            Assert.Equal(0, b.tapPunchSeq);
            Assert.False(b.ToInput(0f, 0f, 0f, 0f, true).grabbing);
        }
    }
}
