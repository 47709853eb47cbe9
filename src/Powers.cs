using System;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;

namespace VelraNia
{
    public static class Powers
    {
        public static readonly float[] Sizes = { 0.35f, 0.65f, 1f, 1.6f, 2.5f };
        public static readonly string[] SizeNames = { "Tiny", "Small", "Normal", "Big", "Giant" };
        public static int SizeIndex = 2;
        private static float naturalHeight = -1f;
        public static string SizeError = "";

        /// <summary>
        /// Set only by CheckOwner. The owner's identity is not in this code: OwnerHash matches
        /// nobody.
        /// </summary>
        public static bool IsOwner;
        private const string OwnerHash = "0000000000000000000000000000000000000000000000000000000000000000";
        public static bool Immortal;
        public static readonly float[] StrengthLevels = { 1f, 2f, 4f, 8f, 1000f };
        public static readonly string[] StrengthNames = { "1x", "2x", "4x", "8x", "ONE PUNCH" };
        public static int StrengthIndex = 0;
        private static bool holding;
        private static HealthMode heldFrom;

        public static void CheckOwner()
        {
            using (var sha = SHA256.Create())
                IsOwner = string.Equals(Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName))), OwnerHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A new avatar has a height of its own, so the cached one is forgotten and a size other
        /// than Normal is applied to it again.
        /// </summary>
        public static void OnAvatarSwitched()
        {
            naturalHeight = -1f;
            if (SizeIndex != 2) SetSize(SizeIndex);
        }

        /// <summary>
        /// While immortal, the health mode is held at Invincible every frame, since a Fusion lobby
        /// sets modes of its own. When immortality ends, the mode from before is put back.
        /// </summary>
        public static void Tick()
        {
            var rm = BoneLib.Player.RigManager;
            Player_Health h = rm != null && rm.health != null ? rm.health.TryCast<Player_Health>() : null;
            if (h == null) return;
            if (IsOwner && Immortal)
            {
                if (!holding) { heldFrom = h.healthMode; holding = true; }
                h.healthMode = HealthMode.Invincible;
            }
            else if (holding)
            {
                h.healthMode = heldFrom;
                holding = false;
            }
        }

        /// <summary>
        /// Clamped like SetSize. Only the owner can change it.
        /// </summary>
        public static void SetStrength(int i)
        {
            if (!IsOwner) return;
            StrengthIndex = Mathf.Clamp(i, 0, StrengthLevels.Length - 1);
        }

        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack)),
                prefix: new HarmonyMethod(typeof(Powers), nameof(StrengthPrefix)));
        }

        // Only the owner's own hits are multiplied; gunshots (Piercing) keep their damage.
        private static void StrengthPrefix(Attack attack)
        {
            if (!IsOwner || attack == null || attack.attackType == AttackType.Piercing) return;
            var rm = BoneLib.Player.RigManager;
            if (rm == null || attack.proxy == null || attack.proxy.root != rm.gameObject) return;
            attack.damage *= StrengthLevels[StrengthIndex];
        }

        /// <summary>
        /// Index 2 is "Normal" (1.0). Without Fusion it is forced back to 2.
        /// </summary>
        public static void SetSize(int i)
        {
            SizeIndex = Mathf.Clamp(i, 0, Sizes.Length - 1);
            SizeError = "";
            if (!Core.HasFusion) { SizeError = "Size changer needs Fusion installed"; SizeIndex = 2; return; }
            try
            {
                if (SizeIndex == 2)
                {
                    Core.SetHeightOverride(null);
                    // Forgetting the height means the next change reads it again, for example
                    // after an avatar swap.
                    naturalHeight = -1f;
                    return;
                }
                // The unscaled height is cached, so sizes scale from it and not from an override
                // already applied. Example: 1.8 × 2.5 = 4.5.
                if (naturalHeight <= 0f) naturalHeight = Core.CurrentAvatarHeight();
                if (naturalHeight <= 0.1f) naturalHeight = 1.76f;
                Core.SetHeightOverride(naturalHeight * Sizes[SizeIndex]);
            }
            catch (System.Exception e) { SizeError = "Size change failed"; MelonLogger.Warning("Size: " + e.Message); }
        }
    }
}
