namespace BeltaLin.Core
{
    /// What the host measured around the body for one tick, in the simulation's Z-up space.
    public sealed class SimEnvironment
    {
        /// Body centre.
        public Vec3 position = new Vec3();
        public bool dead;
        public float gravity = K.DEFAULT_GRAVITY;
        public Vec3 groundNormal = new Vec3(0f, 0f, 1f);
        /// Gap between the feet and the ground below.
        public float groundClearance;
        public bool groundSupport;
        /// A surface met along the travel direction this tick.
        public bool contact;
        public Vec3 contactNormal = new Vec3();
        public Vec3 contactPoint = new Vec3();
        /// The host's physics owns a limp body.
        public bool hostLimp;

        public SimEnvironment Copy()
        {
            return new SimEnvironment
            {
                position = position.Copy(),
                dead = dead,
                gravity = gravity,
                groundNormal = groundNormal.Copy(),
                groundClearance = groundClearance,
                groundSupport = groundSupport,
                contact = contact,
                contactNormal = contactNormal.Copy(),
                contactPoint = contactPoint.Copy(),
                hostLimp = hostLimp
            };
        }
    }
}
