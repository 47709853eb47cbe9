// Stand-in for the game's Marrow library (Il2CppSLZ.Marrow): the player rig, avatar, hands,
// controllers and health, and the attack path that a melee hit goes through.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public enum HealthMode { Normal, Mortal, Invincible }

    public class RigManager : MonoBehaviour
    {
        public Avatar avatar;
        public Health health;
    }

    public class Avatar : MonoBehaviour
    {
        public float height = 1.76f;
    }

    public class Hand : MonoBehaviour { }

    public class Haptor
    {
        public int Taps;
        public void Haptic_Tap() { Taps++; }
    }

    public class BaseController : MonoBehaviour
    {
        public Haptor haptor = new Haptor();
        /// <summary>Set by the host each frame: pressed this frame, and held.</summary>
        public bool primaryDown, primaryHeld;
        public bool GetPrimaryInteractionButtonDown() { return primaryDown; }
        public bool GetPrimaryInteractionButton() { return primaryHeld; }
    }

    public class Health : MonoBehaviour { }

    public class Player_Health : Health
    {
        public HealthMode healthMode;
        public float curr_Health = 100f;

        public void TAKEDAMAGE(float damage)
        {
            if (healthMode == HealthMode.Invincible) return;
            curr_Health = Mathf.Max(0f, curr_Health - damage);
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { Blunt, Piercing }

    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public TriggerRefProxy proxy;
    }

    /// <summary>Stands on what dealt an attack; root is the body it belongs to.</summary>
    public class TriggerRefProxy : MonoBehaviour
    {
        public GameObject root;
    }

    public class ImpactProperties : MonoBehaviour
    {
        /// <summary>The damage of the last attack that landed here.</summary>
        public float lastDamage;

        // Kept out of line, so a patch on it is always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { lastDamage = attack.damage; }
    }
}
