/*
 * Turns events and per-frame state from a combat simulation (owner.Sim) into Unity physics and
 * game effects: sounds, animator impact frames, rigidbody launches and creature damage.
 * HandleEvents drains the simulation's event queue and sends each event to HandleEvent, while Tick
 * runs continuous checks for a held grab, air-kick dashes and overcharge dashes. Directed searches
 * share one nearest-hit sphere cast. Creature damage goes through reflection onto game types
 * looked up by name, as a local hit or through the server. The hit sets and last-target fields are
 * shared between event handling and Tick to stop repeat hits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin
{
    internal sealed class FisterCombat
    {
        /// <summary>
        /// Resolved by name from the game assembly and null if absent; every user checks for null,
        /// so without these types the rest still runs but no creature is damaged.
        /// </summary>
        private static readonly Type CreatureType = Type.GetType("Creature, Assembly-CSharp");
        private static readonly Type ServerType = Type.GetType("Server, Assembly-CSharp");
        /// <summary>
        /// Picked by name and parameter count, first match wins; the argument arrays built in
        /// DamageCreature must have exactly 10 and 5 entries to match.
        /// </summary>
        private static readonly MethodInfo CreatureLocalHit = FindMethod(CreatureType, "LocalHit", 10);
        private static readonly MethodInfo ServerHitCreature = FindMethod(ServerType, "HitCreature", 5);
        /// <summary>
        /// Source of the player's base punch damage; when the field is absent, DamageCreature falls
        /// back to 10.
        /// </summary>
        private static readonly FieldInfo PunchDamageField = typeof(PlayerPunching).GetField("_damage", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly FisterController owner;
        /// <summary>
        /// Fixed buffers for the non-allocating queries: a cast keeps at most 64 hits and an
        /// overlap at most 96 colliders, and anything beyond is dropped.
        /// </summary>
        private readonly RaycastHit[] castHits = new RaycastHit[64];
        private readonly Collider[] overlapHits = new Collider[96];
        /// <summary>
        /// Rigidbodies already pushed and creatures already damaged in the current shockwave or
        /// overcharge phase. Shockwave clears both at its start, so a shockwave during an
        /// overcharge phase also lets earlier dash targets be hit again.
        /// </summary>
        private readonly HashSet<Rigidbody> affected = new HashSet<Rigidbody>();
        private readonly HashSet<Component> damagedCreatures = new HashSet<Component>();
        /// <summary>
        /// Set on GrabStart; cleared on miss, cancel, throw or ragdoll, and by Tick once the
        /// simulation stops holding.
        /// </summary>
        private Rigidbody grabbed;
        /// <summary>
        /// Only the most recent air-kick victim is remembered, so the same target is not hit on
        /// consecutive ticks, but one hit before another target can be hit again.
        /// </summary>
        private Rigidbody lastAirKickTarget;
        private Component lastAirKickCreature;
        /// <summary>
        /// Rigidbody found by the previous UpdateAirKickLockCandidate call, compared against the
        /// next one.
        /// </summary>
        private Rigidbody airKickLockCandidate;
        /// <summary>
        /// True once anything was hit since the last DiveStart; air-kick hits and every dive impact
        /// or obstacle event add to it.
        /// </summary>
        private bool diveHit;

        internal FisterCombat(FisterController owner) { this.owner = owner; }

        /// <summary>
        /// Clears only this object's targets and hit sets; the simulation's own state is left as it
        /// is.
        /// </summary>
        internal void Reset()
        {
            grabbed = null;
            lastAirKickTarget = null;
            lastAirKickCreature = null;
            airKickLockCandidate = null;
            diveHit = false;
            affected.Clear();
            damagedCreatures.Clear();
        }

        /// <summary>
        /// Copies and clears the queue before dispatching, so events queued while handlers run are
        /// taken in a later round instead of changing the list during the foreach. At most 64
        /// rounds run, and a failing event is logged without stopping the others.
        /// </summary>
        internal void HandleEvents()
        {
            int rounds = 0;
            while (owner.Sim.Events().Count > 0 && rounds++ < 64)
            {
                var events = new List<BeltaLin.Core.Event>(owner.Sim.Events());
                owner.Sim.Events().Clear();
                foreach (var e in events)
                {
                    try { HandleEvent(e); }
                    catch (Exception ex) { FisterPlugin.Log.LogError("Fister event " + e.type + " failed: " + ex.Message); }
                }
            }
            // Discards anything still queued after the round limit.
            owner.Sim.Events().Clear();
        }

        internal void Tick()
        {
            // Each tick a held body is zeroed and moved to 0.9 scale ahead along the camera and
            // 0.12 scale up from the body centre. A kinematic body is not moved but stays grabbed.
            if (owner.Sim.IsHoldingGrabbed() && grabbed != null && !grabbed.isKinematic)
            {
                Vector3 target = owner.BodyCentre + owner.CameraForward * (owner.Scale * 0.9f) + Vector3.up * (owner.Scale * 0.12f);
                grabbed.linearVelocity = Vector3.zero;
                grabbed.MovePosition(target);
            }
            else if (grabbed != null && !owner.Sim.IsHoldingGrabbed())
            {
                grabbed = null;
            }

            if (owner.Sim.IsAirKickDashing())
            {
                // The cast reaches one simulation step's travel plus 0.55 scale, but never less
                // than 1.35 scale, so it covers where the body will be by the next step.
                Vector3 dir = FisterUnits.DirToUnity(owner.Sim.AirKickDirection()).normalized;
                float range = Mathf.Max(owner.Scale * 1.35f, owner.Sim.AirKickSpeed() * owner.Scale * BeltaLin.Core.K.SIMULATION_DT + owner.Scale * 0.55f);
                Rigidbody target;
                Component creature;
                Vector3 point;
                // A hit counts only when the nearest rigidbody or creature differs from the last
                // one hit; DamageCreature and Launch each ignore a null argument, so a creature
                // without a rigidbody, or the reverse, still works.
                if (TryFindDamageTarget(owner.BodyCentre, dir, range, owner.Scale * 0.65f, out target, out creature, out point) &&
                    ((target != null && target != lastAirKickTarget) || (creature != null && creature != lastAirKickCreature)))
                {
                    lastAirKickTarget = target;
                    lastAirKickCreature = creature;
                    DamageCreature(creature, point, dir, 2.2f);
                    // Carries the target along at the dash speed with an extra 3.5 scale of upward
                    // velocity.
                    Launch(target, dir * (owner.Sim.AirKickSpeed() * owner.Scale) + Vector3.up * (3.5f * owner.Scale));
                    FisterAudio.Play("criticalhit", point);
                    owner.Sim.OnAirKickHit();
                    owner.Animator.TriggerImpactFrame(0.07f);
                    diveHit = true;
                }
            }
            else
            {
                // Leaving the dash forgets the last victim so the next dash can hit it again.
                lastAirKickTarget = null;
                lastAirKickCreature = null;
            }

            if (owner.Sim.IsOverchargeDashing())
            {
                Vector3 dir = FisterUnits.DirToUnity(owner.Sim.OverchargeDashDirection()).normalized;
                // Same one-frame lookahead as the air kick but without a minimum; the affected and
                // damagedCreatures sets, both filled by a hit (| does not short-circuit), stop a
                // target from being hit twice in one dash.
                float range = owner.Sim.OverchargeDashSpeed() * owner.Scale * BeltaLin.Core.K.SIMULATION_DT + owner.Scale * 0.7f;
                Rigidbody target;
                Component creature;
                Vector3 point;
                if (TryFindDamageTarget(owner.BodyCentre, dir, range, owner.Scale * 0.65f, out target, out creature, out point) &&
                    ((target != null && affected.Add(target)) | (creature != null && damagedCreatures.Add(creature))))
                {
                    DamageCreature(creature, point, dir, 2.5f);
                    Launch(target, dir * (owner.Sim.OverchargeDashSpeed() * owner.Scale) + Vector3.up * (4f * owner.Scale));
                    owner.Sim.OnRailingHit(false);
                }
            }
        }

        /// <summary>
        /// Runs only at full charge (1 or more) while airborne, casting 192 scales along the camera
        /// from 0.9 scale above the body centre. The simulation's lock flag turns true only when
        /// the same rigidbody is found on two calls in a row; the first sighting just stores the
        /// candidate.
        /// </summary>
        internal void UpdateAirKickLockCandidate()
        {
            if (owner.Sim.Charge() < 1f || !owner.Sim.IsAirborneForFullChargePunch())
            {
                airKickLockCandidate = null;
                owner.Sim.SetAirKickLockCandidate(false);
                return;
            }

            Vector3 dir = owner.CameraForward.normalized;
            Vector3 origin = owner.BodyCentre + Vector3.up * (owner.Scale * 0.9f);
            float range = owner.Scale * 192f;
            Rigidbody target;
            if (TryFindTarget(origin, dir, range, owner.Scale * 1.2f, out target, out dir))
            {
                owner.Sim.SetAirKickLockCandidate(target == airKickLockCandidate);
                airKickLockCandidate = target;
            }
            else
            {
                owner.Sim.SetAirKickLockCandidate(false);
                airKickLockCandidate = null;
            }
        }

        private void HandleEvent(BeltaLin.Core.Event e)
        {
            // Event positions come in simulation units and are converted at the current scale
            // before any handler uses them.
            Vector3 eventPoint = FisterUnits.PosToUnity(e.position, owner.Scale);
            switch (e.type)
            {
                case BeltaLin.Core.EventType.ChargeReady:
                    FisterAudio.Play("reload", owner.BodyCentre, 0.75f);
                    owner.Animator.TriggerChargeReady();
                    break;
                case BeltaLin.Core.EventType.PunchThrown:
                    FisterAudio.PlayPunch(owner.BodyCentre);
                    owner.Animator.TriggerPunch(e.strength, owner.Pitch);
                    ResolvePunch(e);
                    break;
                case BeltaLin.Core.EventType.DiveStart:
                    diveHit = false;
                    break;
                case BeltaLin.Core.EventType.DiveImpact:
                case BeltaLin.Core.EventType.DiveObstacle:
                    // Radius and damage scale grow with the clamped value, but push speed uses the
                    // raw value. Example: value 0.5 gives radius 6 scale, speed 14 scale and
                    // damage scale 3. The hit result is OR-ed into diveHit so an earlier air-kick
                    // hit still counts.
                    bool hit = Shockwave(eventPoint, owner.Scale * (4f + 4f * Mathf.Clamp01(e.value)), owner.Scale * (8f + 12f * e.value), 2f + 2f * Mathf.Clamp01(e.value));
                    FisterAudio.Play("crack", eventPoint, Mathf.Clamp(0.8f + 0.4f * e.value, 0f, 1.2f));
                    diveHit |= hit;
                    owner.Sim.ResolveDiveImpact(diveHit);
                    owner.Animator.TriggerImpactFrame(0.08f);
                    break;
                case BeltaLin.Core.EventType.AirKickStart:
                    lastAirKickTarget = null;
                    lastAirKickCreature = null;
                    Rigidbody aimed;
                    Vector3 aimPoint;
                    Vector3 aimDirection = FisterUnits.DirToUnity(e.direction).normalized;
                    // A short 3-scale cast along the kick direction; only a rigidbody sets a
                    // homing point, since TryFindTarget rejects creature-only hits.
                    if (TryFindTarget(owner.BodyCentre, aimDirection, owner.Scale * 3f, owner.Scale * 0.75f, out aimed, out aimPoint))
                    {
                        owner.Sim.SetAirKickHomingTarget(true, FisterUnits.PosToSim(aimPoint, owner.Scale));
                        lastAirKickTarget = null;
                    }
                    break;
                case BeltaLin.Core.EventType.AirKickWhiff:
                    owner.Animator.TriggerImpactFrame(0.05f);
                    break;
                case BeltaLin.Core.EventType.RailingStart:
                    // Each railing phase starts with empty hit sets so overcharge dash targets
                    // can be hit once per phase.
                    affected.Clear();
                    damagedCreatures.Clear();
                    FisterAudio.Play("overcharge-dash-screech", owner.BodyCentre, 1.2f);
                    break;
                case BeltaLin.Core.EventType.RailingBounce:
                    // Push speed is at least 5 scale and grows past that once the value exceeds
                    // about 16.7. The shockwave also resets the dash hit sets.
                    Shockwave(eventPoint, owner.Scale * 2.5f, owner.Scale * Mathf.Max(5f, e.value * 0.3f), 1.5f);
                    FisterAudio.Play("crack", eventPoint, 1f, 0.9f);
                    if (e.flag) FisterAudio.Play("criticalhit", eventPoint);
                    break;
                case BeltaLin.Core.EventType.RailingMegaBoost:
                    // Clears only the rigidbody set: bodies can be launched again this phase, but
                    // creatures already damaged stay excluded.
                    affected.Clear();
                    FisterAudio.Play("railing-sonic-boom", owner.BodyCentre);
                    break;
                case BeltaLin.Core.EventType.GroundPunchHop:
                    Shockwave(eventPoint, owner.Scale * 3f, owner.Scale * (5f + 7f * e.strength), 0.75f + e.strength);
                    FisterAudio.Play("crack", eventPoint, 0.8f + 0.4f * Mathf.Clamp01(e.strength));
                    break;
                case BeltaLin.Core.EventType.ParrySuccess:
                    FisterAudio.Play("parry-success", owner.BodyCentre, 1.8f);
                    owner.Animator.TriggerImpactFrame(0.08f);
                    break;
                case BeltaLin.Core.EventType.GrabStart:
                    FisterAudio.Play("grab-lunge", owner.BodyCentre, 0.8f);
                    Rigidbody grabTarget;
                    Vector3 grabPoint;
                    // The grab needs a rigidbody within 2.8 scale along the camera; creatures
                    // without one cannot be grabbed.
                    if (TryFindTarget(owner.BodyCentre, owner.CameraForward, owner.Scale * 2.8f, owner.Scale * 0.8f, out grabTarget, out grabPoint))
                    {
                        grabbed = grabTarget;
                        owner.Sim.OnGrabCaught();
                    }
                    break;
                case BeltaLin.Core.EventType.GrabMiss:
                case BeltaLin.Core.EventType.GrabCancel:
                    grabbed = null;
                    break;
                case BeltaLin.Core.EventType.GrabThrow:
                    if (grabbed != null)
                    {
                        // Throw speed is the event value times scale along the event direction.
                        Launch(grabbed, FisterUnits.DirToUnity(e.direction).normalized * (e.value * owner.Scale));
                        grabbed = null;
                    }
                    break;
                case BeltaLin.Core.EventType.PiledriverImpact:
                    Shockwave(eventPoint, owner.Scale * 7f, owner.Scale * (8f + 10f * e.value), 2.5f + Mathf.Clamp(e.value, 0f, 2f));
                    FisterAudio.Play("crack", eventPoint, Mathf.Clamp(0.8f + 0.4f * e.value, 0f, 1.2f));
                    break;
                case BeltaLin.Core.EventType.OverchargeExplode:
                    Shockwave(owner.BodyCentre, owner.Scale * 7.5f, owner.Scale * 22f, 4f);
                    FisterAudio.Play("explode", owner.BodyCentre);
                    owner.Animator.TriggerImpactFrame(0.09f);
                    owner.ApplySelfDamage(200f, owner.BodyCentre);
                    break;
                case BeltaLin.Core.EventType.RagdollImpact:
                case BeltaLin.Core.EventType.SelfDamage:
                    // Crack pitch is 0.3 plus value/20, capped at 1 (value 10 gives 0.8). The
                    // damage sound plays only from 2 upward, but self-damage is applied for any
                    // value.
                    if (e.type == BeltaLin.Core.EventType.RagdollImpact)
                        FisterAudio.Play("crack", eventPoint, Mathf.Min(1f, 0.3f + e.value / 20f));
                    if (e.value >= 2f)
                        FisterAudio.Play("damage-taken", owner.BodyCentre, 0.8f);
                    owner.ApplySelfDamage(e.value, eventPoint);
                    break;
                case BeltaLin.Core.EventType.AirKickStop:
                    lastAirKickTarget = null;
                    lastAirKickCreature = null;
                    break;
                case BeltaLin.Core.EventType.Ragdoll:
                    grabbed = null;
                    break;
            }
        }

        /// <summary>
        /// The critical dash kind casts further and wider (7.5 and 0.8 scale against 5.5 and 0.6),
        /// from 0.18 scale above the event position.
        /// </summary>
        private void ResolvePunch(BeltaLin.Core.Event e)
        {
            Vector3 direction = FisterUnits.DirToUnity(e.direction).normalized;
            float charge = Mathf.Clamp01(e.strength);
            float range = owner.Scale * (e.kind == BeltaLin.Core.Event.PUNCH_CRITICAL_DASH ? 7.5f : 5.5f);
            float radius = owner.Scale * (e.kind == BeltaLin.Core.Event.PUNCH_CRITICAL_DASH ? 0.8f : 0.6f);
            Vector3 origin = FisterUnits.PosToUnity(e.position, owner.Scale) + Vector3.up * (owner.Scale * 0.18f);
            Rigidbody target;
            Component creature;
            Vector3 hitPoint;
            if (TryFindDamageTarget(origin, direction, range, radius, out target, out creature, out hitPoint))
            {
                // Charge 0 gives pitch 0.3, charge 0.5 gives max(0.45, 0.525) = 0.525, and full
                // charge gives max(0.6, 0.75) = 0.75.
                float pitch = Mathf.Max((0.5f + 0.5f * charge) * 0.6f, Mathf.Min(1f, 0.3f + 0.45f * charge));
                // Launch speed runs from 8 to 42 scale. The flag lifts the vertical part to at
                // least 9 + 18 × charge scale, and a critical dash multiplies the whole velocity
                // by 1.35.
                float launch = 8f + 34f * charge;
                Vector3 velocity = direction * (launch * owner.Scale);
                if (e.flag)
                    velocity.y = Mathf.Max(velocity.y, owner.Scale * (9f + 18f * charge));
                if (e.kind == BeltaLin.Core.Event.PUNCH_CRITICAL_DASH)
                    velocity *= 1.35f;
                // Ranges from 0.75 to 2, times 1.5 for a critical dash and 2 for a critical hit. A
                // full-charge critical dash reaches 6, which DamageCreature clamps to 5.
                float hitScale = 0.75f + charge * 1.25f;
                if (e.kind == BeltaLin.Core.Event.PUNCH_CRITICAL_DASH)
                    hitScale *= 1.5f;
                if (e.critical)
                    hitScale *= 2f;
                DamageCreature(creature, hitPoint, direction, hitScale);
                Launch(target, velocity);
                FisterAudio.Play("crack", hitPoint, pitch);
                if (e.critical) FisterAudio.Play("criticalhit", hitPoint);
                if (e.flag && hitPoint.y > owner.BodyCentre.y + owner.Scale * 0.5f)
                    FisterAudio.Play("successful-100-punch", hitPoint);
                if (charge >= 0.95f)
                    owner.Sim.GrantInstantPunchCharge();
                owner.Animator.TriggerImpactFrame(0.07f);
            }
            else if (Physics.Raycast(origin, direction, out var wallHit, range, ~0, QueryTriggerInteraction.Ignore) && !owner.IsOwnCollider(wallHit.collider))
            {
                float pitch = Mathf.Max((0.5f + 0.5f * charge) * 0.6f, Mathf.Min(1f, 0.3f + 0.45f * charge));
                FisterAudio.Play("crack", wallHit.point, pitch);
                owner.Sim.ApplyWallPunchRecoil(charge);
                owner.Animator.TriggerImpactFrame(0.045f);
            }
        }

        /// <summary>
        /// Returns true when anything was damaged or pushed. The shared sets are cleared first so a
        /// creature or body with several colliders is handled once per shockwave.
        /// </summary>
        private bool Shockwave(Vector3 centre, float radius, float speed, float damageScale)
        {
            int count = Physics.OverlapSphereNonAlloc(centre, radius, overlapHits, ~0, QueryTriggerInteraction.Ignore);
            affected.Clear();
            damagedCreatures.Clear();
            bool hit = false;
            for (int i = 0; i < count; i++)
            {
                Collider c = overlapHits[i];
                if (c == null || owner.IsOwnCollider(c) || owner.IsPlayerCollider(c)) continue;
                Rigidbody rb = c.attachedRigidbody;
                Component creature = FindCreature(c);
                if (creature != null && damagedCreatures.Add(creature))
                {
                    Vector3 contact = c.ClosestPoint(centre);
                    // Damage falls from full scale at the centre to 0.55 at the edge. Example: a
                    // contact at half the radius gives 0.55 + 0.45 × 0.5 = 0.775.
                    float scale = 0.55f + 0.45f * Mathf.Clamp01(1f - Vector3.Distance(contact, centre) / Mathf.Max(radius, 0.01f));
                    Vector3 direction = contact - centre;
                    // A contact at the centre has no direction, so it is replaced by straight up.
                    if (direction.sqrMagnitude < 0.001f) direction = Vector3.up;
                    DamageCreature(creature, contact, direction.normalized, damageScale * scale);
                    hit = true;
                }
                // A creature is still damaged even when its body is kinematic or already pushed;
                // only the push is skipped.
                if (rb == null || rb == owner.Rigidbody || rb.isKinematic || !affected.Add(rb)) continue;
                Vector3 delta = rb.worldCenterOfMass - centre;
                if (delta.sqrMagnitude < 0.001f) delta = Vector3.up;
                // Example: speed 10 pushes 10 outward from the centre of mass plus 2.8 upward.
                Vector3 push = delta.normalized * speed + Vector3.up * (speed * 0.28f);
                Launch(rb, push);
                hit = true;
            }
            return hit;
        }

        /// <summary>
        /// Chooses the closest hit by cast distance that is either a non-kinematic rigidbody other
        /// than the player's or part of a creature. A near-zero direction falls back to the camera
        /// forward, and the radius never drops below 0.02.
        /// </summary>
        private bool TryFindDamageTarget(Vector3 origin, Vector3 direction, float range, float radius, out Rigidbody target, out Component creature, out Vector3 point)
        {
            target = null;
            creature = null;
            point = origin;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : owner.CameraForward;
            int count = Physics.SphereCastNonAlloc(origin, Mathf.Max(0.02f, radius), direction, castHits, range, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = castHits[i];
                Collider collider = hit.collider;
                if (collider == null || owner.IsOwnCollider(collider) || owner.IsPlayerCollider(collider)) continue;
                Rigidbody candidate = collider.attachedRigidbody;
                Component candidateCreature = FindCreature(collider);
                if ((candidate == null || candidate == owner.Rigidbody || candidate.isKinematic) && candidateCreature == null) continue;
                Vector3 candidatePoint = hit.point;
                float distance = hit.distance;
                if (distance >= nearest) continue;
                nearest = distance;
                // The player's own rigidbody gets this far only when a creature was found, and is
                // reported as no target.
                target = candidate == owner.Rigidbody ? null : candidate;
                creature = candidateCreature;
                point = candidatePoint;
            }
            return target != null || creature != null;
        }

        /// <summary>
        /// Like TryFindDamageTarget, but succeeds only when the nearest hit has a rigidbody.
        /// </summary>
        private bool TryFindTarget(Vector3 origin, Vector3 direction, float range, float radius, out Rigidbody target, out Vector3 point)
        {
            return TryFindDamageTarget(origin, direction, range, radius, out target, out _, out point) && target != null;
        }

        private static Component FindCreature(Collider collider)
        {
            // Looks on the collider's object and its parents.
            return CreatureType == null ? null : collider.GetComponentInParent(CreatureType);
        }

        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            if (type == null) return null;
            foreach (var candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (candidate.Name == name && candidate.GetParameters().Length == parameterCount) return candidate;
            return null;
        }

        private void DamageCreature(Component creature, Vector3 point, Vector3 direction, float scale)
        {
            // Dead creatures are skipped when they expose a bool IsDead. Damage is the base punch
            // times the scale clamped to 0.5–5, rounded, at least 1. Example: base 10 at scale 2.2
            // gives 22.
            if (creature == null || CreatureType == null || owner.Player == null) return;
            try
            {
                var deadProperty = CreatureType.GetProperty("IsDead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (deadProperty != null && deadProperty.PropertyType == typeof(bool) && (bool)deadProperty.GetValue(creature)) return;
                int basePunch = 10;
                var punching = owner.Player.GetComponent<PlayerPunching>();
                if (punching != null && PunchDamageField != null) basePunch = Mathf.Max(1, (int)PunchDamageField.GetValue(punching));
                int damage = Mathf.Max(1, Mathf.RoundToInt(basePunch * Mathf.Clamp(scale, 0.5f, 5f)));
                Vector3 impulse = direction.normalized * (8f * owner.Scale);
                var ownerProperty = CreatureType.GetProperty("Owner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var creatureOwner = ownerProperty?.GetValue(creature);
                // A missing IsLocalClient property counts as not local, which sends the hit
                // through the server path.
                bool localOwned = creatureOwner != null && (bool)(creatureOwner.GetType().GetProperty("IsLocalClient")?.GetValue(creatureOwner) ?? false);
                // Creatures owned by the local client take the hit directly; others go through the
                // static Instance of the server type, and any reflection failure is logged as a
                // warning.
                if (localOwned && CreatureLocalHit != null)
                {
                    CreatureLocalHit.Invoke(creature, new object[] { creature.transform, point, direction.normalized, owner.Player, damage, false, impulse, false, false, false });
                    return;
                }
                var server = ServerType?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (server != null && ServerHitCreature != null) ServerHitCreature.Invoke(server, new object[] { creature, owner.Player, damage, point, direction.normalized });
            }
            catch (Exception e)
            {
                FisterPlugin.Log.LogWarning("Could not apply Fister hit to fish: " + e.GetBaseException().Message);
            }
        }

        private static void Launch(Rigidbody target, Vector3 velocity)
        {
            // VelocityChange adds the velocity regardless of mass, so light and heavy bodies get
            // the same speed change.
            if (target != null && !target.isKinematic) target.AddForce(velocity, ForceMode.VelocityChange);
        }
    }
}
