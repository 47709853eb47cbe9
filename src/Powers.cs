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

        public static void OnAvatarSwitched() { }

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
