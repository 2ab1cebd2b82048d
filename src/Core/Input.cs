namespace BeltaLin.Core
{
    /// Per-frame intent for one simulated body.
    public sealed class Input
    {
        public float moveX;
        public float moveY;
        public float yaw;
        public float pitch;

        /// Attack button is held (primary attack charging).
        public bool charging;
        /// The current charge began as a railing double tap.
        public bool railingChargeIntent;
        public bool parrying;
        public bool grabbing;

        /// Running count of completed quick fist taps.
        public int tapPunchSeq;

        /// <summary>
        /// Field-by-field copy; any new field must be added here too or it is dropped from copies.
        /// </summary>
        public Input Copy()
        {
            return new Input
            {
                moveX = moveX,
                moveY = moveY,
                yaw = yaw,
                pitch = pitch,
                charging = charging,
                railingChargeIntent = railingChargeIntent,
                parrying = parrying,
                grabbing = grabbing,
                tapPunchSeq = tapPunchSeq
            };
        }
    }
}
