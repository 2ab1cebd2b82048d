/*
 * Simulates an eleven-point ragdoll with position-based Verlet integration, where each point's
 * velocity is implied by the gap between its current and previous position. Start lays the points
 * out in the rest pose, turned by a yaw, and sets those gaps from an initial velocity. Step turns
 * the frame time into fixed 1/120 s substeps. Each substep integrates drag and gravity, shifts the
 * body toward the tracked centre, then relaxes the links and resolves floor and wall contacts six
 * times before applying ground friction. Step does nothing until Start is called or after Stop.
 */
using System;

namespace BeltaLin.Core;

public sealed class Ragdoll
{
    // ── Body definition ──────────────────────────────────────────
    // pelvis, neck, head_top, shoulder_l, shoulder_r, hand_l, hand_r,
    // hip_l, hip_r, foot_l, foot_r
    public static readonly int PELVIS=0, NECK=1, HEAD_TOP=2,
        SHOULDER_L=3, SHOULDER_R=4, HAND_L=5, HAND_R=6,
        HIP_L=7, HIP_R=8, FOOT_L=9, FOOT_R=10;
    public static readonly int POINT_COUNT=11;

    // Rest offsets are relative to the body's root: [left, up, forward].
    private static readonly float[][] REST=new[]{
        new float[]{0,0,0}, new float[]{0,1,0}, new float[]{0,1.6f,0},
        new float[]{-0.7f,1,0}, new float[]{0.7f,1,0},
        new float[]{-0.7f,0,0}, new float[]{0.7f,0,0},
        new float[]{-0.25f,0,0}, new float[]{0.25f,0,0},
        new float[]{-0.25f,-1,0}, new float[]{0.25f,-1,0}};

    /// <summary>
    /// Straight-line distance between two points in the rest pose, used as a link length; for
    /// example SHOULDER_L to HIP_R is sqrt(0.95²+1²), about 1.38.
    /// </summary>
    private static float RestDistance(int a,int b){
        float dx=REST[a][0]-REST[b][0],dy=REST[a][1]-REST[b][1],dz=REST[a][2]-REST[b][2];
        return FMath.Sqrt(dx*dx+dy*dy+dz*dz);
    }

    /// <summary>
    /// A distance constraint between point indices a and b; minimumOnly links only act when the
    /// points are closer than rest.
    /// </summary>
    private sealed class Link
    {
        public readonly int a,b;
        public readonly float rest;
        public readonly bool minimumOnly;
        public Link(int a,int b,float rest,bool minimumOnly){this.a=a;this.b=b;this.rest=rest;this.minimumOnly=minimumOnly;}
    }
    // Bone structure first: torso, axial spine, legs and arms.
    private static readonly Link[] LINKS=new[]{
        new Link(PELVIS,NECK,RestDistance(PELVIS,NECK),false),
        new Link(NECK,SHOULDER_L,RestDistance(NECK,SHOULDER_L),false),
        new Link(NECK,SHOULDER_R,RestDistance(NECK,SHOULDER_R),false),
        new Link(SHOULDER_L,SHOULDER_R,RestDistance(SHOULDER_L,SHOULDER_R),false),
        new Link(PELVIS,HIP_L,RestDistance(PELVIS,HIP_L),false),
        new Link(PELVIS,HIP_R,RestDistance(PELVIS,HIP_R),false),
        new Link(HIP_L,HIP_R,RestDistance(HIP_L,HIP_R),false),
        new Link(SHOULDER_L,HIP_L,RestDistance(SHOULDER_L,HIP_L),false),
        new Link(SHOULDER_R,HIP_R,RestDistance(SHOULDER_R,HIP_R),false),
        new Link(SHOULDER_L,HIP_R,RestDistance(SHOULDER_L,HIP_R),false),
        new Link(SHOULDER_R,HIP_L,RestDistance(SHOULDER_R,HIP_L),false),
        new Link(PELVIS,SHOULDER_L,RestDistance(PELVIS,SHOULDER_L),false),
        new Link(PELVIS,SHOULDER_R,RestDistance(PELVIS,SHOULDER_R),false),
        new Link(NECK,HIP_L,RestDistance(NECK,HIP_L),false),
        new Link(NECK,HIP_R,RestDistance(NECK,HIP_R),false),
        new Link(NECK,HEAD_TOP,RestDistance(NECK,HEAD_TOP),false),
        new Link(SHOULDER_L,HAND_L,1,false),
        new Link(SHOULDER_R,HAND_R,1,false),
        new Link(HIP_L,FOOT_L,1,false),
        new Link(HIP_R,FOOT_R,1,false),
        // Minimum-distance links: these only push points apart, keeping
        // limbs from passing through the body.
        // Head compartment.
        new Link(HEAD_TOP,SHOULDER_L,0.62f,true),
        new Link(HEAD_TOP,SHOULDER_R,0.62f,true),
        new Link(HEAD_TOP,PELVIS,1.45f,true),
        // Arm wrap compartments.
        new Link(HAND_L,SHOULDER_R,0.95f,true),
        new Link(HAND_R,SHOULDER_L,0.95f,true),
        new Link(HAND_L,NECK,0.75f,true),
        new Link(HAND_R,NECK,0.75f,true),
        // Folded-leg compartment.
        new Link(FOOT_L,NECK,1.75f,true),
        new Link(FOOT_R,NECK,1.75f,true),
        new Link(FOOT_L,FOOT_R,0.40f,true),
        new Link(FOOT_L,HIP_R,0.85f,true),
        new Link(FOOT_R,HIP_L,0.85f,true)};

    /// <summary>
    /// Fixed substep length, so the simulation advances the same way whatever the frame rate is.
    /// </summary>
    private const float STEP=1f/120f;
    private const int ITERATIONS=6;
    private const float POINT_RADIUS=.18f, TORSO_RADIUS=.25f;
    private bool active;
    /// <summary>
    /// Unsimulated time carried over to the next Step call, always less than one STEP after Step
    /// returns.
    /// </summary>
    private float accumulator;
    private Vec3[] pos=new Vec3[POINT_COUNT];
    private Vec3[] prev=new Vec3[POINT_COUNT];
    private Vec3 lastCentre=new Vec3();

    /// <summary>
    /// Torso points get weight 1 in link solving and the larger collision radius; HEAD_TOP and the
    /// hands and feet do not.
    /// </summary>
    private static bool IsTorsoPoint(int point){
        return point==PELVIS || point==NECK || point==SHOULDER_L || point==SHOULDER_R ||
            point==HIP_L || point==HIP_R;
    }

    /// <summary>
    /// Fills both arrays so Position returns an object even before Start.
    /// </summary>
    public Ragdoll(){for(int i=0;i<POINT_COUNT;i++){pos[i]=new Vec3();prev[i]=new Vec3();}}

    public void Start(Vec3 centre,float yaw,Vec3 velocity){
        Vec3 forward=FMath.YawForward(yaw),right=FMath.YawRight(yaw);
        // The root sits slightly above the given centre.
        Vec3 root=new Vec3(centre.x,centre.y,centre.z+.2f);
        float speed=velocity.Length();
        // Tilt the body along its motion: the faster it moves, the stronger the tilt.
        float torsoPush=Math.Min(9,2.5f+speed*.25f);
        // Below a speed of 0.1 the direction from velocity is unreliable, so the facing direction
        // is used.
        Vec3 motionDir=speed>.1f?velocity.Mul(1/speed):forward;
        for(int i=0;i<POINT_COUNT;i++){
            float[] r=REST[i];
            // REST[0] is left, so it is subtracted along right; REST[1] becomes height on z, and
            // REST[2] runs along forward.
            pos[i]=new Vec3(root.x-right.x*r[0]+forward.x*r[2],
                root.y-right.y*r[0]+forward.y*r[2],root.z+r[1]);
            // Upper points get extra speed along the motion, lower points less.
            float height=r[1]-.5f;
            // With push 5, HEAD_TOP (height 1.1) gains 5.5 along the motion, the pelvis (-0.5)
            // loses 2.5 and the feet (-1.5) lose 7.5, which tips the body over.
            Vec3 push=new Vec3(motionDir.x*torsoPush*height,motionDir.y*torsoPush*height,0);
            Vec3 initial=velocity.Add(push);
            // Setting prev one step behind gives each point an implied per-substep displacement of
            // initial×STEP.
            prev[i]=pos[i].Sub(initial.Mul(STEP));
        }
        lastCentre=centre.Copy();
        accumulator=0;
        active=true;
    }

    public void Stop(){active=false;}
    public bool IsActive(){return active;}
    public Vec3 Position(int point){return pos[point];}

    public void Step(float dt,Surroundings s){
        if(!active)return;
        // Clamping dt to 0.1 caps a long frame at about twelve substeps.
        accumulator+=Math.Min(dt,.1f);
        // For example, a dt of 0.02 gives two substeps (0.0167 s) and carries about 0.0033 s
        // forward.
        int count=(int)(accumulator/STEP);
        if(count<=0)return;
        accumulator-=count*STEP;
        lastCentre=s.centre.Copy();
        for(int i=0;i<count;i++)SubStep(STEP,s);
    }

    private void SubStep(float dt,Surroundings s){
        const float drag=.1f;
        // Gives about 0.9992 per 1/120 s substep; it is clamped at zero so a large dt cannot
        // reverse motion.
        float retain=Math.Max(0,1-drag*dt);
        for(int i=0;i<POINT_COUNT;i++){
            Vec3 inertia=pos[i].Sub(prev[i]).Mul(retain);
            // prev takes this substep's starting position before pos moves, so pos minus prev
            // stays the implied velocity.
            prev[i]=pos[i].Copy();
            inertia.z+=s.gravity*dt*dt;
            pos[i].AddLocal(inertia);
        }
        // Pull the torso centre toward the tracked centre; vertically only
        // while airborne.
        Vec3 torsoCentre=pos[PELVIS].Add(pos[NECK]).Mul(.5f);
        Vec3 correction=s.centre.Sub(torsoCentre);
        if(!s.airborne)correction.z=0;
        // Moves the body 12% of the gap per substep. Shifting prev by the same amount moves the
        // points without adding implied velocity.
        Vec3 positionShift=correction.Mul(.12f);
        for(int i=0;i<POINT_COUNT;i++){pos[i].AddLocal(positionShift);prev[i].AddLocal(positionShift);}
        // A point stays marked once it touches the floor in any pass, and only marked points get
        // friction afterwards.
        bool[] grounded=new bool[POINT_COUNT];
        for(int pass=0;pass<ITERATIONS;pass++){
            foreach(Link l in LINKS){
                Vec3 d=pos[l.b].Sub(pos[l.a]);
                float dist=d.Length();
                // Near-coincident points have no usable direction and would divide by almost zero.
                if(dist<1e-5f)continue;
                if(l.minimumOnly&&dist>=l.rest)continue;
                // The fraction of d that closes the gap. For example, a hand 1.4 from its shoulder
                // (rest 1) moves 0.3 and the shoulder moves 0.1, split 3:1 by weight.
                float diff=(dist-l.rest)/dist;
                // Limb points take three times the correction of torso points.
                float wa=IsTorsoPoint(l.a)?1:3, wb=IsTorsoPoint(l.b)?1:3;
                float total=wa+wb;
                pos[l.a].AddLocal(d.Mul(diff*wa/total));
                pos[l.b]=pos[l.b].Sub(d.Mul(diff*wb/total));
            }
            for(int i=0;i<POINT_COUNT;i++){
                float radius=IsTorsoPoint(i)?TORSO_RADIUS:POINT_RADIUS;
                // Ground: the floor is an absolute constraint, never passable.
                if(s.hasGround){
                    float floor=s.groundZ+radius;
                    if(pos[i].z<floor){pos[i].z=floor;grounded[i]=true;}
                }
                // Wall: pushes along the local surface normal, even mid-air.
                if(s.hasWall){
                    // Signed distance of the point's surface in front of the wall plane; a
                    // negative value means it has sunk in.
                    float distance=pos[i].Sub(s.wallPoint).Dot(s.wallNormal)-radius;
                    if(distance<0){
                        pos[i]=pos[i].Sub(s.wallNormal.Mul(distance));
                        // Reverse the inward velocity component with a slight bounce.
                        Vec3 travel=pos[i].Sub(prev[i]);
                        float inward=travel.Dot(s.wallNormal);
                        // With a unit normal, the inward part of the travel becomes 0.1 of its
                        // size and points outward.
                        if(inward<0)prev[i]=pos[i].Sub(travel.Sub(s.wallNormal.Mul(1.1f*inward)));
                    }
                }
            }
        }
        // Ground contact: damp downward motion and apply friction to horizontal motion.
        float sleepDistance=.3f*Math.Abs(s.gravity)*dt*dt;
        for(int i=0;i<POINT_COUNT;i++){
            if(!grounded[i])continue;
            Vec3 travel=pos[i].Sub(prev[i]);
            // Downward travel is reversed at a tenth of its size, giving a small bounce.
            if(travel.z<0)travel.z*=-.1f;
            float magnitude=FMath.Hypot(travel.x,travel.y);
            // Horizontal travel shorter than sleepDistance drops to zero, so grounded points come
            // to rest instead of sliding forever.
            float retain2=magnitude>1e-6f?Math.Max(0,magnitude-sleepDistance)/magnitude:0;
            prev[i]=new Vec3(pos[i].x-travel.x*retain2,pos[i].y-travel.y*retain2,
                pos[i].z-travel.z);
        }
    }

    /// <summary>
    /// Per-Step inputs. centre pulls the torso, groundZ and the wall plane bound the points, and
    /// gravity is added on z, so a negative value pulls points down.
    /// </summary>
    public sealed class Surroundings
    {
        public Vec3 centre=new Vec3();
        /// <summary>
        /// When airborne is false, the pull toward centre acts only horizontally.
        /// </summary>
        public bool airborne=true,hasGround,hasWall;
        public float groundZ;
        public Vec3 wallPoint=new Vec3(),wallNormal=new Vec3();
        public float gravity=K.DEFAULT_GRAVITY;
    }
}
