// Stand-in for the game's hook assembly (the On.* namespaces). Each hooked game method runs
// through Hooks.Chain, as the loader's detours do: the hook added last runs first, and each
// hook's orig calls the next one, down to the method's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using RoR2;
using RoR2.UI;
using UnityEngine;
namespace On
{
    public static class Hooks
    {
        /// <summary>
        /// Keyed by the orig delegate type, the first parameter of each hook.
        /// </summary>
        private static readonly Dictionary<Type, List<Delegate>> added = new Dictionary<Type, List<Delegate>>();

        /// <summary>
        /// Built chains, by orig type. Each orig type has one body, so a chain stays good until a
        /// hook is added or removed.
        /// </summary>
        private static readonly Dictionary<Type, Delegate> chains = new Dictionary<Type, Delegate>();

        private static List<Delegate> For(Type origType)
        {
            if (!added.TryGetValue(origType, out List<Delegate> hooks))
            {
                added[origType] = hooks = new List<Delegate>();
            }
            return hooks;
        }

        private static Type OrigOf(Delegate hook) => hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;

        /// <summary>
        /// Adding here only records the hook, and it takes effect only when Chain is next called
        /// for its orig type. The loader's generated events instead install a detour on the game
        /// method itself, so there any caller of that method runs the hook.
        /// </summary>
        public static void Add(Delegate hook)
        {
            For(OrigOf(hook)).Add(hook);
            chains.Clear();
        }

        public static void Remove(Delegate hook)
        {
            For(OrigOf(hook)).Remove(hook);
            chains.Clear();
        }

        /// <summary>
        /// Wraps the body in every hook added for its orig type, the first added innermost.
        /// </summary>
        public static TOrig Chain<TOrig>(TOrig body) where TOrig : Delegate
        {
            if (chains.TryGetValue(typeof(TOrig), out Delegate chain))
            {
                return (TOrig)chain;
            }
            ParameterExpression[] parameters = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            TOrig next = body;
            foreach (Delegate hook in For(typeof(TOrig)).ToArray())
            {
                Expression[] arguments = new Expression[] { Expression.Constant(next) }.Concat(parameters).ToArray();
                next = Expression.Lambda<TOrig>(Expression.Invoke(Expression.Constant(hook), arguments), parameters).Compile();
            }
            chains[typeof(TOrig)] = next;
            return next;
        }
    }
}
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }

    public static class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, DamageReport damageReport);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, DamageReport damageReport);
        public static event hook_OnKilledServer OnKilledServer { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }

    public static class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public static event hook_AwardExperience AwardExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate void orig_FixedUpdate(global::RoR2.ExperienceManager self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.ExperienceManager self);
        public static event hook_FixedUpdate FixedUpdate { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }

    public static class TeamManager
    {
        public delegate void orig_GiveTeamExperience(global::RoR2.TeamManager self, TeamIndex teamIndex, ulong experience);
        public delegate void hook_GiveTeamExperience(orig_GiveTeamExperience orig, global::RoR2.TeamManager self, TeamIndex teamIndex, ulong experience);
        public static event hook_GiveTeamExperience GiveTeamExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate void orig_GiveTeamMoney(global::RoR2.TeamManager self, TeamIndex teamIndex, uint money);
        public delegate void hook_GiveTeamMoney(orig_GiveTeamMoney orig, global::RoR2.TeamManager self, TeamIndex teamIndex, uint money);
        public static event hook_GiveTeamMoney GiveTeamMoney { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate uint orig_GetTeamLevel(global::RoR2.TeamManager self, TeamIndex teamIndex);
        public delegate uint hook_GetTeamLevel(orig_GetTeamLevel orig, global::RoR2.TeamManager self, TeamIndex teamIndex);
        public static event hook_GetTeamLevel GetTeamLevel { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate ulong orig_GetTeamExperience(global::RoR2.TeamManager self, TeamIndex teamIndex);
        public delegate ulong hook_GetTeamExperience(orig_GetTeamExperience orig, global::RoR2.TeamManager self, TeamIndex teamIndex);
        public static event hook_GetTeamExperience GetTeamExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate ulong orig_GetTeamCurrentLevelExperience(global::RoR2.TeamManager self, TeamIndex teamIndex);
        public delegate ulong hook_GetTeamCurrentLevelExperience(orig_GetTeamCurrentLevelExperience orig, global::RoR2.TeamManager self, TeamIndex teamIndex);
        public static event hook_GetTeamCurrentLevelExperience GetTeamCurrentLevelExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate ulong orig_GetTeamNextLevelExperience(global::RoR2.TeamManager self, TeamIndex teamIndex);
        public delegate ulong hook_GetTeamNextLevelExperience(orig_GetTeamNextLevelExperience orig, global::RoR2.TeamManager self, TeamIndex teamIndex);
        public static event hook_GetTeamNextLevelExperience GetTeamNextLevelExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }

    public static class CharacterMaster
    {
        public delegate void orig_GiveExperience(global::RoR2.CharacterMaster self, ulong amount);
        public delegate void hook_GiveExperience(orig_GiveExperience orig, global::RoR2.CharacterMaster self, ulong amount);
        public static event hook_GiveExperience GiveExperience { add => Hooks.Add(value); remove => Hooks.Remove(value); }

        public delegate void orig_GiveMoneyWithOnLevelUpFreeUnlock(global::RoR2.CharacterMaster self, uint amount);
        public delegate void hook_GiveMoneyWithOnLevelUpFreeUnlock(orig_GiveMoneyWithOnLevelUpFreeUnlock orig, global::RoR2.CharacterMaster self, uint amount);
        public static event hook_GiveMoneyWithOnLevelUpFreeUnlock GiveMoneyWithOnLevelUpFreeUnlock { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }
}
namespace On.RoR2.UI
{
    public static class ExpBar
    {
        public delegate void orig_Update(global::RoR2.UI.ExpBar self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ExpBar self);
        public static event hook_Update Update { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }
}
namespace On.EntityStates.GoldGat
{
    public static class GoldGatFire
    {
        public delegate void orig_FireBullet(global::EntityStates.GoldGat.GoldGatFire self);
        public delegate void hook_FireBullet(orig_FireBullet orig, global::EntityStates.GoldGat.GoldGatFire self);
        public static event hook_FireBullet FireBullet { add => Hooks.Add(value); remove => Hooks.Remove(value); }
    }
}
