/*
 * Holds one animation sample: a root rotation, flags, and for each of six parts a position,
 * rotation, scale, 3×3 matrix and tint. The integer part constants index parts, tints and
 * PART_NAMES in the same order, and the constructor fills every slot, so no entry is null after
 * construction.
 */
namespace BeltaLin.Core;

/// <summary>
/// An animation sample holding per-part transforms and tints.
/// </summary>
public sealed class Pose
{
    public const int TORSO = 0;
    public const int HEAD = 1;
    public const int ARM_L = 2;
    public const int ARM_R = 3;
    public const int LEG_L = 4;
    public const int LEG_R = 5;
    public const int PART_COUNT = 6;

    /// <summary>
    /// readonly fixes only the array reference; its entries can still be reassigned.
    /// </summary>
    public static readonly string[] PART_NAMES =
        { "torso", "head", "leftArm", "rightArm", "leftLeg", "rightLeg" };

    public sealed class PartPose
    {
        public bool hasMatrix;
        public Vec3 position = new();
        public Vec3 rotation = new();
        public float scale = 1f;
        public readonly float[][] matrix = { new float[3], new float[3], new float[3] };
    }

    public sealed class Tint
    {
        public float r, g, b, emissive;
        public float blend = 1f;

        public Tint() { }

        /// <summary>
        /// This delegates with blend 1, matching the field default of the parameterless
        /// constructor.
        /// </summary>
        public Tint(float r, float g, float b, float emissive) : this(r, g, b, emissive, 1f) { }

        public Tint(float r, float g, float b, float emissive, float blend)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.emissive = emissive;
            this.blend = blend;
        }

        public Tint Copy() => new(r, g, b, emissive, blend);
    }

    public bool rootOverridesYaw;
    public float flipAngle;
    public bool shirtHidden;
    public Vec3 rootRotation = new();
    public PartPose[] parts = new PartPose[PART_COUNT];
    public Tint[] tints = new Tint[PART_COUNT];

    public Pose()
    {
        for (int i = 0; i < PART_COUNT; i++)
        {
            parts[i] = new PartPose();
            tints[i] = new Tint();
        }
    }
}
