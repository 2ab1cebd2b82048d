namespace BeltaLin.Core
{
    /// Tracks the fist both as a button and, separately, as the action it
    /// *meant* when released.
    public sealed class Buttons
    {
        /// Match Fister: a release this early in the charge counts as a tap.
        public const float QUICK_TAP_MAX_HOLD = 0.15f;
        /// Match Fister: max hold time for a tap that is really a railing
        /// launch input. Longer holds count as charging.
        public const float RAILING_TAP_MAX_HOLD = 0.22f;
        /// Match Fister: presses this close together qualify as a railing
        /// double tap. The window runs from a tap release to the next fist
        /// PRESS, so a held second press is still a railing jump.
        public const float RAILING_SECOND_PRESS_WINDOW = 0.35f;

        public bool fistDown;
        public bool parryDown;
        public bool grabKeyDown;
        /// Latched once a fist+parry chord appears. Cleared on fist release.
        public bool comboGrabLatched;

        public double fistPressTime;
        /// Whether the current fist press was started as a railing jump.
        public bool railingIntent;

        /// Count of completed quick fist taps that were not part of a chord.
        public int tapPunchSeq;

        /// The time of the last consumed tap release, for the 0.35 window.
        public double lastTapReleaseTime = -10.0;

        public void Update(bool fist, bool parry, bool grab, double now)
        {
            if (fist != fistDown)
            {
                fistDown = fist;
                if (fist)
                {
                    fistPressTime = now;
                    // A press within 0.35 s of a qualifying tap release begins a railing charge.
                    railingIntent = (now - lastTapReleaseTime) <=
                                    RAILING_SECOND_PRESS_WINDOW;
                }
                else
                {
                    double held = now - fistPressTime;
                    // A release during a fist+parry or grab chord is never counted as a tap.
                    bool combo = parryDown || grabKeyDown || comboGrabLatched;
                    if (held < QUICK_TAP_MAX_HOLD && !combo)
                        tapPunchSeq++;

                    // Only a short release that was not itself a railing press arms the window; a
                    // railing press resets it to -10, so three quick taps do not chain.
                    lastTapReleaseTime = (held <= RAILING_TAP_MAX_HOLD &&
                                          !railingIntent) ? now : -10.0;
                    railingIntent = false;
                    // The grab latch lasts exactly one fist press.
                    comboGrabLatched = false;
                }
            }
            // Parry and grab are updated after the fist branch so a release sees the chord state
            // from before this frame.
            parryDown = parry;
            grabKeyDown = grab;
        }

        /// Convert held-button state into the per-frame simulation `Input`.
        /// `allowInput` false leaves motion and actions at zero while still
        /// passing on look direction and the tap count.
        public Input ToInput(float yaw, float pitch, float moveX, float moveY,
                             bool allowInput)
        {
            var input = new Input();
            input.yaw = yaw;
            input.pitch = pitch;
            input.tapPunchSeq = tapPunchSeq;
            // Tap count is still passed when input is blocked so no tap is lost.
            if (!allowInput) return input;

            input.moveX = moveX;
            input.moveY = moveY;

            // Fist and parry together latch a grab; drop the charge and the
            // parry so one chord cannot mean two things.
            if (fistDown && parryDown) comboGrabLatched = true;

            input.grabbing = grabKeyDown || comboGrabLatched;
            // Once latched, the fist holds a grab and neither charges nor parries until release.
            input.charging = fistDown && !comboGrabLatched;
            input.parrying = parryDown && !comboGrabLatched;
            input.railingChargeIntent = railingIntent && input.charging;
            return input;
        }
    }
}
