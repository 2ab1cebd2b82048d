// A plain stand-in for the game's player root component, written from the plug-in's callers.
using UnityEngine;

namespace BeltaLin
{
    /// <summary>The player's root: the parts the host wires and the look yaw the camera keeps.</summary>
    public class Player : MonoBehaviour
    {
        public static Player LocalPlayer;
        public static bool LocalPlayerEnabled = true;

        public PlayerMovement Movement;
        public Rigidbody Rigidbody;
        public PlayerCamera Camera;
        public PlayerVitals Vitals;
        public Transform Transform;
        /// <summary>The head the camera sits on.</summary>
        public Transform CamObject;
        /// <summary>The look yaw; PlayerCamera keeps it in step with its Yaw.</summary>
        public Quaternion CurPlayerRot = Quaternion.identity;
        public bool BlockInputs;
    }
}
