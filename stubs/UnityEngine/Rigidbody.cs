// Plain stand-in for Unity's engine Rigidbody and ForceMode, written from the plug-in's callers.
// Physics.Simulate steps each body: gravity, motion, push-out from what it overlaps, collision messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public class Rigidbody : Component
    {
        // Every body ever created; destroyed ones are dropped when Physics next steps.
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        private const float Friction = 0.6f;
        private const float MaxStride = 0.2f;
        private const int RestStepsToSleep = 50;
        private Vector3 velocity;
        private bool sleeping;
        private int restSteps;
        private HashSet<Collider> touching = new HashSet<Collider>();

        public Rigidbody()
        {
            All.Add(this);
        }

        /// <summary>
        /// Fixed at 1 and read-only in this stub, unlike Unity, where mass can be set.
        /// </summary>
        public float mass { get; } = 1f;
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Always false and read-only here, while Unity lets isKinematic be set.
        /// </summary>
        public bool isKinematic { get; }

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; WakeUp(); }
        }

        public Vector3 linearVelocity
        {
            get => velocity;
            set { velocity = value; WakeUp(); }
        }

        // The middle of the body's solid colliders, or its position when it has none.
        public Vector3 worldCenterOfMass
        {
            // Takes the middle of the colliders' combined bounds, whereas Unity derives the centre
            // of mass from the colliders' shapes at uniform density.
            get
            {
                bool any = false;
                Vector3 lo = Vector3.zero, hi = Vector3.zero;
                foreach (Collider c in Collider.All)
                {
                    if (!c.Usable || c.isTrigger || c.attachedRigidbody != this) continue;
                    Shape shape = c.WorldShape();
                    lo = any ? Shape.Min(lo, shape.min) : shape.min;
                    hi = any ? Shape.Max(hi, shape.max) : shape.max;
                    any = true;
                }
                return any ? (lo + hi) * 0.5f : position;
            }
        }

        // A body resting for a second sleeps: it is not stepped until something wakes it.
        public void WakeUp()
        {
            sleeping = false;
            restSteps = 0;
        }

        public void MovePosition(Vector3 position)
        {
            this.position = position;
        }

        /// <summary>
        /// Changes the velocity at once, so it reads back straight away, whereas Unity applies
        /// added forces during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            linearVelocity = velocity + mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force * (1f / mass),
                ForceMode.Acceleration => force * dt,
                _ => force * (dt / mass)
            };
        }

        internal void Step(float dt)
        {
            if (sleeping) return;
            if (useGravity) velocity += Physics.Gravity * dt;

            List<Collider> own = new List<Collider>();
            List<Collider> others = new List<Collider>();
            List<Shape> otherShapes = new List<Shape>();
            foreach (Collider c in Collider.All)
            {
                if (!c.Usable || c.isTrigger) continue;
                if (c.attachedRigidbody == this) own.Add(c);
                else
                {
                    others.Add(c);
                    otherShapes.Add(c.WorldShape());
                }
            }

            // Fast bodies move in strides short enough not to pass through thin colliders.
            Dictionary<Collider, ContactPoint> touched = new Dictionary<Collider, ContactPoint>();
            int strides = Math.Clamp((int)Math.Ceiling(velocity.magnitude * dt / MaxStride), 1, 16);
            for (int s = 0; s < strides; s++)
            {
                transform.position += velocity * (dt / strides);
                for (int pass = 0; pass < 4 && Resolve(own, others, otherShapes, touched); pass++) { }
            }

            HashSet<Collider> before = touching;
            touching = new HashSet<Collider>(touched.Keys);
            foreach (KeyValuePair<Collider, ContactPoint> pair in touched)
            {
                if (this == null || !gameObject.activeInHierarchy) return;
                Collision collision = new Collision(pair.Key, new[] { pair.Value });
                gameObject.SendMessageToBehaviours(before.Contains(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter", collision);
            }

            if (touched.Count > 0 && velocity.sqrMagnitude < 0.0025f)
            {
                if (++restSteps >= RestStepsToSleep)
                {
                    sleeping = true;
                    velocity = Vector3.zero;
                }
            }
            else
            {
                restSteps = 0;
            }
        }

        // Pushes the body out of every collider its own colliders overlap, taking away the velocity
        // into them (and some sliding speed by friction); true when it moved.
        private bool Resolve(List<Collider> own, List<Collider> others, List<Shape> otherShapes,
            Dictionary<Collider, ContactPoint> touched)
        {
            bool moved = false;
            foreach (Collider mine in own)
            {
                for (int i = 0; i < others.Count; i++)
                {
                    if (!Physics.Contact(mine.WorldShape(), otherShapes[i], out float depth, out Vector3 normal, out Vector3 point)) continue;
                    touched[others[i]] = new ContactPoint(point, normal);
                    if (depth <= 0f) continue;
                    transform.position += normal * depth;
                    moved = true;
                    float into = Vector3.Dot(velocity, normal);
                    if (into >= 0f) continue;
                    velocity -= normal * into;
                    Vector3 slide = velocity - normal * Vector3.Dot(velocity, normal);
                    float speed = slide.magnitude;
                    if (speed > 0f) velocity -= slide * (Math.Min(speed, -into * Friction) / speed);
                }
            }
            return moved;
        }
    }
}
