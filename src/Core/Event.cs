/*
 * Carries one simulation event as a flat record: a type, two scalar payloads, two flags, a
 * position and a direction, with kind read as a punch category or a parry phase depending on the
 * type.
 */
namespace BeltaLin.Core
{
    /// Simulation event; the constants are punch categories and parry phases.
    public sealed class Event
    {
        /// <summary>
        /// Punch categories and parry phases both run 0 to 3, so one kind value means different
        /// things; check type before reading kind.
        /// </summary>
        public const int PUNCH_NORMAL = 0;
        public const int PUNCH_TAP = 1;
        public const int PUNCH_CRITICAL_DASH = 2;
        public const int PUNCH_ROCKET = 3;

        public const int PARRY_STANDING = 0;
        public const int PARRY_GROUND = 1;
        public const int PARRY_SURFACE = 2;
        public const int PARRY_RAGDOLL_WALL = 3;

        public EventType type;
        public float strength;
        public float value;
        public bool critical;
        public bool flag;

        /// Punch: category. Parry: phase.
        public int kind;

        public Vec3 position = new Vec3();
        public Vec3 direction = new Vec3();

        public override string ToString()
        {
            return type + " s=" + strength + " v=" + value + " flag=" + flag +
                   " kind=" + kind + " crit=" + critical +
                   " pos=" + position + " dir=" + direction;
        }
    }
}
