/*
 * Collects the collision contacts that physics reports for this object until a caller takes them
 * with Consume. Contacts with triggers are skipped, as are contacts with anything that has a
 * BeltaLin.Player among its parents.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeltaLin
{
    internal sealed class ContactProbe : MonoBehaviour
    {
        private readonly List<Vector3> normals = new List<Vector3>(8);
        private readonly List<Vector3> points = new List<Vector3>(8);

        private void Record(Collision collision)
        {
            if (collision == null
                || collision.collider == null
                || collision.collider.isTrigger
                || collision.collider.GetComponentInParent<BeltaLin.Player>() != null)
            {
                return;
            }

            // Both lists grow together, so index i in normals and points describes the same
            // contact. The limit of 8 applies across all collisions between two Consume calls.
            for (int i = 0; i < collision.contactCount && normals.Count < 8; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                normals.Add(contact.normal);
                points.Add(contact.point);
            }
        }

        private void OnCollisionEnter(Collision collision) { Record(collision); }
        private void OnCollisionStay(Collision collision) { Record(collision); }

        /// <summary>
        /// Replaces the contents of the caller's lists, then empties the buffers so that each
        /// contact is handed out only once.
        /// </summary>
        internal void Consume(List<Vector3> outNormals, List<Vector3> outPoints)
        {
            outNormals.Clear();
            outPoints.Clear();
            outNormals.AddRange(normals);
            outPoints.AddRange(points);
            normals.Clear();
            points.Clear();
        }
    }
}
