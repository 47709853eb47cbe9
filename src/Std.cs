/*
 * Enums for aura style and body part, combinable effect flags and world modes. The byte-based ones
 * are cast to single bytes in network messages and saved settings.
 */
using System;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace VelraNia
{
    public enum AuraParts : byte
    {
        Hands = 0,
        Feet = 1,
        FullBody = 2,
    }

    public enum AuraType : byte
    {
        Lightning = 0,
        Flames = 1,
        GlowRing = 2,
        Particles = 3,
        VoidSmoke = 4,
        Storm = 5,
    }

    /// <summary>
    /// Flags combine bit by bit, so the default HandTrails and Halo is stored as 3.
    /// </summary>
    [Flags]
    public enum Fx
    {
        None = 0,
        HandTrails = 1,
        Halo = 2,
        Wings = 4,
        EyeGlow = 8,
        NameTag = 16,
        HandSparks = 32,
    }

    public enum WorldMode : byte { None, Nightmare, LaserShow, ZeroGravity }
}
