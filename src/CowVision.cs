/*
 * Tests whether the local camera sees a point 1.2 m above the given feet position: the point must
 * lie within range, inside the view with a small margin, and have no non-player collider between
 * it and the camera.
 */
using UnityEngine;

namespace CowMod;

// Line-of-sight check used when picking spawn spots for the swarm and reinforcements.
internal static class CowVision
{
    internal static bool CanSeePosition(Vector3 feetPosition, float range)
    {
        Camera? cam = SemiFunc.MainCamera();
        if (cam == null) cam = Camera.main;
        // With no camera the point counts as unseen.
        if (cam == null) return false;

        Vector3 camPos = cam.transform.position;
        Vector3 target = feetPosition + Vector3.up * 1.2f;
        Vector3 delta = target - camPos;
        float distance = delta.magnitude;
        // Points nearer than 0.3 m also count as unseen.
        if (distance > range || distance < 0.3f) return false;

        Vector3 vp = cam.WorldToViewportPoint(target);
        // z at or below zero means behind the camera; x and y may go 5% past the screen edges.
        if (vp.z <= 0f || vp.x < -0.05f || vp.x > 1.05f || vp.y < -0.05f || vp.y > 1.05f) return false;

        // Casts against all layers and ignores triggers. Any hit not under a PlayerAvatar blocks
        // the view.
        RaycastHit[] hits = Physics.RaycastAll(camPos, delta / distance, distance, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
            if (h.collider != null && h.collider.GetComponentInParent<PlayerAvatar>() == null)
                return false;
        return true;
    }
}
