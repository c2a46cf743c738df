/*
 * Measures how much health each player actually removed from each victim, so that a kill's reward
 * can be split by damage share. Each TakeDamage call is wrapped in a frame that stores the
 * victim's combined health before the call and compares it afterwards. Damage from nested calls on
 * the same victim is subtracted from the enclosing frame. Finished frames add to a weakly held
 * allocation for each victim, and TakeShares drains that allocation together with any frames still
 * running for the victim.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
namespace CompetitiveSurvival
{
    internal static class DamageTracker
    {
        /// <summary>
        /// State for one TakeDamage call; consumed marks a frame already counted by TakeShares, so
        /// that Record does not credit it again.
        /// </summary>
        private sealed class Frame
        {
            public HealthComponent victim;

            public CharacterMaster attacker;

            public float before;

            public float innerSameVictim;

            public bool consumed;
        }

        private static readonly List<Frame> inFlight = new List<Frame>();

        /// <summary>
        /// The weak keys let destroyed victims drop out without explicit cleanup, and TakeShares
        /// removes an entry once it has been taken.
        /// </summary>
        private static readonly ConditionalWeakTable<HealthComponent, Allocation> recorded = new ConditionalWeakTable<HealthComponent, Allocation>();

        public static void Enable()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        public static void Disable()
        {
            On.RoR2.HealthComponent.TakeDamage -= HealthComponent_TakeDamage;
        }

        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            Frame frame = new Frame
            {
                victim = self,
                attacker = damageInfo != null ? Attribution.PlayerOf(damageInfo.attacker) : null,
                before = self ? self.combinedHealth : 0f
            };
            inFlight.Add(frame);
            try
            {
                orig(self, damageInfo);
            }
            finally
            {
                // The frame is removed before Record so that FindLast finds the enclosing frame
                // rather than this one; the finally block keeps the list balanced if orig throws.
                inFlight.RemoveAt(inFlight.Count - 1);
                Record(frame);
            }
        }

        private static float Dealt(Frame f)
        {
            if (!f.victim)
            {
                return 0f;
            }
            // Healing during the call makes this negative, and that counts as zero.
            float dealt = f.before - f.victim.combinedHealth;
            return dealt > 0f ? dealt : 0f;
        }

        private static void Record(Frame f)
        {
            float dealt = Dealt(f);
            // Suppose an outer hit takes the victim from 100 to 40 while a nested hit takes it
            // from 80 to 60. The nested frame credits 20 and adds 20 to the outer frame, which
            // then credits 60 - 20 = 40.
            Frame enclosing = inFlight.FindLast(x => x.victim == f.victim);
            if (enclosing != null)
            {
                enclosing.innerSameVictim += dealt;
            }
            if (!f.consumed && f.attacker && f.victim)
            {
                float credited = dealt - f.innerSameVictim;
                if (credited > 0f)
                {
                    // Frames without a player attacker or a live victim are not recorded.
                    recorded.GetValue(f.victim, _ => new Allocation()).Add(f.attacker, credited);
                }
            }
        }

        public static Allocation TakeShares(HealthComponent victim)
        {
            Allocation allocation = new Allocation();
            if (!victim)
            {
                return allocation;
            }
            if (recorded.TryGetValue(victim, out Allocation shares))
            {
                allocation.AddAll(shares);
                recorded.Remove(victim);
            }
            float innerDealt = 0f;
            // Walks from the innermost frame outward while the calls are still running. Inner
            // frames have not yet reported into innerSameVictim, so each outer share also
            // subtracts the previous inner frame's dealt amount. With the outer frame before 100,
            // the inner before 80 and health now 0, the inner gets 80 and the outer 100 - 80 = 20.
            for (int i = inFlight.Count - 1; i >= 0; i--)
            {
                Frame frame = inFlight[i];
                if (frame.victim == victim && !frame.consumed)
                {
                    float dealt = Dealt(frame);
                    float share = dealt - frame.innerSameVictim - innerDealt;
                    if (frame.attacker && share > 0f)
                    {
                        allocation.Add(frame.attacker, share);
                    }
                    innerDealt = dealt;
                    frame.consumed = true;
                }
            }
            return allocation;
        }
    }
}
