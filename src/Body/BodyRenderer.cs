using BeltaLin.Core;
using UnityEngine;

namespace BeltaLin.Body
{
    /// <summary>
    /// Draws a Pose as one textured box per part under a persistent root placed at the feet, plus a
    /// shirt layer over the torso. Body units are the simulation's: part positions are relative to
    /// the pose origin one unit above the feet (the body centre, 0.8, plus Ragdoll's 0.2), with x to
    /// the body's left, y up and z forward. The head top is FisterUnits.DrawnHeight above the feet,
    /// so a root scale of collider height / DrawnHeight fits the player. No colliders are added, so
    /// physics queries never hit the body.
    /// </summary>
    internal sealed class BodyRenderer
    {
        private const float Origin = 1f;
        private const float HeadCentre = 1.3f;
        private const int Shirt = Pose.PART_COUNT;
        // 2 is CullMode.Back: the boxes are closed, so back faces never show.
        private const int CullBack = 2;

        // Box extents of each part in its own frame: min x, y, z, then max x, y, z. Limbs hang from
        // their shoulder or hip along -y for one unit; the torso spans pelvis (-0.5) to neck (0.5);
        // the head box reaches from the neck to the drawn head top.
        private static readonly float[][] Boxes =
        {
            new[] { -0.45f, -0.5f, -0.25f, 0.45f, 0.5f, 0.25f },
            new[] { -0.35f, -0.3f, -0.35f, 0.35f, FisterUnits.DrawnHeight - Origin - HeadCentre, 0.35f },
            new[] { -0.15f, -1.1f, -0.15f, 0.15f, 0.1f, 0.15f },
            new[] { -0.15f, -1.1f, -0.15f, 0.15f, 0.1f, 0.15f },
            new[] { -0.17f, -1f, -0.17f, 0.17f, 0.05f, 0.17f },
            new[] { -0.17f, -1f, -0.17f, 0.17f, 0.05f, 0.17f },
            new[] { -0.47f, -0.2f, -0.27f, 0.47f, 0.52f, 0.27f }
        };

        public readonly GameObject go;
        private readonly Transform[] parts = new Transform[Shirt + 1];
        private readonly MeshRenderer[] renderers = new MeshRenderer[Shirt + 1];
        private readonly Material[] materials = new Material[Shirt + 1];
        private bool visible;
        private bool shirtHidden;

        public BodyRenderer(string name)
        {
            go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            for (int i = 0; i <= Shirt; i++)
            {
                string part = i == Shirt ? "shirt" : Pose.PART_NAMES[i];
                var child = new GameObject(part);
                // The shirt rides on the torso, so it follows its place, turn and scale.
                child.transform.SetParent(i == Shirt ? parts[Pose.TORSO] : go.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = Box(part, Boxes[i]);
                materials[i] = Assets.Material(Assets.Tex(part), CullBack);
                renderers[i] = child.AddComponent<MeshRenderer>();
                renderers[i].sharedMaterial = materials[i];
                parts[i] = child.transform;
            }
            ApplyVisibility();
        }

        /// <summary>
        /// Shows or hides every part; the shirt also stays hidden while the last pose hid it.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                ApplyVisibility();
            }
        }

        /// <summary>
        /// Places the root at the feet turned by yaw (radians, 0 faces +Z) or by the pose's own root
        /// rotation, then each part from the pose. The camera, its rotation and fade (callers pass
        /// 0) are accepted as the callers pass them; the drawing needs nothing from them.
        /// </summary>
        public void Draw(Pose pose, Vector3 feet, float yaw, Camera camera, Quaternion cameraRotation, float fade)
        {
            Transform root = go.transform;
            root.position = feet;
            if (pose.rootOverridesYaw)
            {
                // x is the pitch (negative lifts the front), y the yaw: Unity's Euler order turns
                // the pitch first, then the yaw.
                Vec3 r = pose.rootRotation;
                root.rotation = Quaternion.Euler(r.x * Mathf.Rad2Deg, r.y * Mathf.Rad2Deg, r.z * Mathf.Rad2Deg);
            }
            else
            {
                root.rotation = Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, Vector3.up);
            }

            // The flip turns the whole body forward about its left-right axis through the origin.
            Quaternion flip = Quaternion.AngleAxis(pose.flipAngle * Mathf.Rad2Deg, Vector3.right);
            Vector3 origin = Vector3.up * Origin;
            for (int i = 0; i < Pose.PART_COUNT; i++)
            {
                Pose.PartPose part = pose.parts[i];
                // Pose x points to the body's left, Unity's x to its right: mirror x.
                Vector3 local = new Vector3(-part.position.x, part.position.y, part.position.z);
                parts[i].localPosition = origin + flip * local;
                parts[i].localRotation = flip * (part.hasMatrix ? FromMatrix(part.matrix) : FromEuler(part.rotation));
                parts[i].localScale = Vector3.one * part.scale;
                materials[i].color = TintColor(pose.tints[i]);
            }
            materials[Shirt].color = materials[Pose.TORSO].color;
            shirtHidden = pose.shirtHidden;
            ApplyVisibility();
        }

        public void Destroy()
        {
            Object.Destroy(go);
        }

        private void ApplyVisibility()
        {
            for (int i = 0; i <= Shirt; i++)
            {
                renderers[i].enabled = visible && !(i == Shirt && shirtHidden);
            }
        }

        /// <summary>
        /// Emissive 0 leaves the part untinted (white); otherwise blend mixes the tint colour over
        /// white and emissive brightens it, as an unlit HDR colour.
        /// </summary>
        private static Color TintColor(Pose.Tint tint)
        {
            if (tint.emissive <= 0f)
            {
                return Color.white;
            }

            Color color = Color.Lerp(Color.white, new Color(tint.r, tint.g, tint.b, 1f), tint.blend) * (1f + tint.emissive);
            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Euler angles in radians applied X, then Y, then Z in the pose frame (R = Rx·Ry·Rz).
        /// Mirroring x keeps the turn about x and reverses the turns about y and z.
        /// </summary>
        private static Quaternion FromEuler(Vec3 r)
        {
            return Quaternion.AngleAxis(r.x * Mathf.Rad2Deg, Vector3.right) *
                   Quaternion.AngleAxis(-r.y * Mathf.Rad2Deg, Vector3.up) *
                   Quaternion.AngleAxis(-r.z * Mathf.Rad2Deg, Vector3.forward);
        }

        /// <summary>
        /// The pose matrix (columns are the part's x, y, z axes) mirrored in x (entry i,j times the
        /// signs of rows i and j), split into Unity's Euler order R = Ry·Rx·Rz.
        /// </summary>
        private static Quaternion FromMatrix(float[][] m)
        {
            float m00 = m[0][0], m02 = -m[0][2], m10 = -m[1][0], m11 = m[1][1];
            float m12 = m[1][2], m20 = -m[2][0], m22 = m[2][2];
            float x = Mathf.Asin(Mathf.Clamp(-m12, -1f, 1f));
            float y, z;
            if (Mathf.Abs(m12) < 0.9999f)
            {
                y = Mathf.Atan2(m02, m22);
                z = Mathf.Atan2(m10, m11);
            }
            else
            {
                // Pointing straight up or down: the turn about z folds into the one about y.
                y = Mathf.Atan2(-m20, m00);
                z = 0f;
            }
            return Quaternion.Euler(x * Mathf.Rad2Deg, y * Mathf.Rad2Deg, z * Mathf.Rad2Deg);
        }

        /// <summary>
        /// A closed box between the given corners: four vertices per face for flat faces and whole
        /// texture per face, wound clockwise seen from outside as Unity expects.
        /// </summary>
        private static Mesh Box(string name, float[] e)
        {
            Vector3 min = new Vector3(e[0], e[1], e[2]), max = new Vector3(e[3], e[4], e[5]);
            Vector3 centre = (min + max) * 0.5f, half = (max - min) * 0.5f;
            // Per face: outward normal n and axes a, b with a × b = n.
            Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            Vector3[] a = { Vector3.up, Vector3.forward, Vector3.forward, Vector3.right, Vector3.right, Vector3.up };
            Vector3[] b = { Vector3.forward, Vector3.up, Vector3.right, Vector3.forward, Vector3.up, Vector3.right };
            float[] sa = { -1f, 1f, 1f, -1f }, sb = { -1f, -1f, 1f, 1f };
            var vertices = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new int[36];
            for (int f = 0; f < 6; f++)
            {
                for (int c = 0; c < 4; c++)
                {
                    Vector3 d = n[f] + a[f] * sa[c] + b[f] * sb[c];
                    vertices[f * 4 + c] = centre + new Vector3(d.x * half.x, d.y * half.y, d.z * half.z);
                    uv[f * 4 + c] = new Vector2((sa[c] + 1f) * 0.5f, (sb[c] + 1f) * 0.5f);
                }
                int[] order = { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++)
                {
                    triangles[f * 6 + k] = f * 4 + order[k];
                }
            }
            var mesh = new Mesh { name = "fister_" + name };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
