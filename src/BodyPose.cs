using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppSLZ.Marrow;
using System.IO.Compression;

namespace VelraNia
{
    /// <summary>
    /// Tracked body-pose snapshot for the local player: pelvis, chest, head, hands, feet, eyes
    /// and fingertips in world space, plus the headset's forward direction flattened onto the
    /// floor plane (so the body always faces where you are looking).
    /// </summary>
    public class BodyPose
    {
        public Vector3 head, headset, chest, hips, lHand, rHand, lFoot, rFoot, lLower, rLower, lTip, rTip, lEye, rEye;
        public Vector3 fwd, right, up = Vector3.up;
        public float scale = 1f;
        public bool valid;
        Animator anim;
        float nextLookup;

        public void Update(RigManager rm, Transform headsetT, Transform lHandT, Transform rHandT)
        {
            // Cleared first, so the early return leaves it false while the other fields keep last
            // frame's values.
            valid = false;
            if (headsetT == null) return;
            headset = headsetT.position;
            fwd = Vector3.ProjectOnPlane(headsetT.forward, Vector3.up);
            // When looking straight up or down, forward has no horizontal part, so the headset's
            // up vector is used instead. Looking up, it points behind the face, so it is negated.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(headsetT.forward.y > 0f ? -headsetT.up : headsetT.up, Vector3.up);
            fwd.Normalize();
            // In Unity's left-handed frame, Cross(up, forward) points to the player's right.
            right = Vector3.Cross(Vector3.up, fwd);

            // The Animator lookup runs at most once per second, or at once if the cached native
            // object was destroyed. A destroyed one equals null, so the reference is tested.
            if (Time.unscaledTime > nextLookup || (anim is not null && anim.WasCollected))
            {
                nextLookup = Time.unscaledTime + 1f;
                try
                {
                    Animator a = null;
                    if (rm != null && rm.avatar != null) { a = rm.avatar.GetComponent<Animator>(); if (a == null) a = rm.avatar.GetComponentInChildren<Animator>(true); }
                    // Only humanoid animators are kept, since GetBoneTransform needs a humanoid
                    // rig.
                    anim = (a != null && a.isHuman) ? a : null;
                }
                catch { anim = null; }
            }

            // If a hand transform is missing, a point 0.3 to that side and 0.5 below the headset
            // is used.
            Vector3 lFb = lHandT != null ? lHandT.position : (headset - right * 0.3f - Vector3.up * 0.5f);
            Vector3 rFb = rHandT != null ? rHandT.position : (headset + right * 0.3f - Vector3.up * 0.5f);
            if (anim != null)
            {
                try
                {
                    head   = B(HumanBodyBones.Head, headset);
                    chest  = B(HumanBodyBones.Chest, B(HumanBodyBones.Spine, headset - Vector3.up * 0.35f));
                    hips   = B(HumanBodyBones.Hips, headset - Vector3.up * 0.75f);
                    lHand  = B(HumanBodyBones.LeftHand, lFb);
                    rHand  = B(HumanBodyBones.RightHand, rFb);
                    lFoot  = B(HumanBodyBones.LeftFoot,  hips - Vector3.up * 0.8f - right * 0.12f);
                    rFoot  = B(HumanBodyBones.RightFoot, hips - Vector3.up * 0.8f + right * 0.12f);
                    lLower = B(HumanBodyBones.LeftLowerArm,  Vector3.Lerp(lHand, chest, 0.45f));
                    rLower = B(HumanBodyBones.RightLowerArm, Vector3.Lerp(rHand, chest, 0.45f));
                    lTip = Tip(HumanBodyBones.LeftMiddleDistal,  HumanBodyBones.LeftIndexDistal,  lHand);
                    rTip = Tip(HumanBodyBones.RightMiddleDistal, HumanBodyBones.RightIndexDistal, rHand);
                    lEye = B(HumanBodyBones.LeftEye,  head + fwd * 0.07f - right * 0.032f + Vector3.up * 0.04f);
                    rEye = B(HumanBodyBones.RightEye, head + fwd * 0.07f + right * 0.032f + Vector3.up * 0.04f);
                    // Head to mid-feet over 1.55, clamped to 0.4..4. For example, 1.86 m gives
                    // 1.2.
                    scale = Mathf.Clamp(Vector3.Distance(head, (lFoot + rFoot) * 0.5f) / 1.55f, 0.4f, 4f);
                    valid = true;
                    return;
                }
                catch { anim = null; }
            }
            // Reached with no humanoid, or after a bone lookup threw; the Animator is not looked
            // up again until the one-second timer expires.
            head = headset;
            chest = headset - Vector3.up * 0.35f;
            hips = headset - Vector3.up * 0.75f;
            lHand = lFb; rHand = rFb;
            lFoot = hips - Vector3.up * 0.85f - right * 0.12f;
            rFoot = hips - Vector3.up * 0.85f + right * 0.12f;
            lLower = Vector3.Lerp(lHand, chest, 0.45f);
            rLower = Vector3.Lerp(rHand, chest, 0.45f);
            lTip = lHand; rTip = rHand;
            lEye = head + fwd * 0.07f - right * 0.032f;
            rEye = head + fwd * 0.07f + right * 0.032f;
            scale = 1f;
            valid = true;
        }

        Vector3 B(HumanBodyBones b, Vector3 fallback)
        {
            var t = anim.GetBoneTransform(b);
            return t != null ? t.position : fallback;
        }

        Vector3 Tip(HumanBodyBones mid, HumanBodyBones dist, Vector3 fallback)
        {
            var dt = anim.GetBoneTransform(dist);
            if (dt == null) return fallback;
            var mt = anim.GetBoneTransform(mid);
            Vector3 dir = mt != null ? (dt.position - mt.position) : Vector3.zero;
            // Extends the distal bone by at most 2.5 cm, capped by the bone gap. With the mid bone
            // missing, dir is zero and the distal position is returned.
            return dt.position + dir.normalized * Mathf.Min(0.025f, dir.magnitude);
        }
    }
}
