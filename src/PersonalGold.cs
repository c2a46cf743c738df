using System.Collections.Generic;
using RoR2;
namespace CompetitiveSurvival
{
    /// <summary>
    /// Personal kill gold. A kill's team gold goes to the players in proportion to the health each
    /// took off the victim.
    /// </summary>
    internal static class PersonalGold
    {
        public static void Enable()
        {
            On.RoR2.DeathRewards.OnKilledServer += DeathRewards_OnKilledServer;
            On.RoR2.TeamManager.GiveTeamMoney += TeamManager_GiveTeamMoney;
        }

        public static void Disable()
        {
            On.RoR2.DeathRewards.OnKilledServer -= DeathRewards_OnKilledServer;
            On.RoR2.TeamManager.GiveTeamMoney -= TeamManager_GiveTeamMoney;
        }

        private static void DeathRewards_OnKilledServer(On.RoR2.DeathRewards.orig_OnKilledServer orig, DeathRewards self, DamageReport damageReport)
        {
            // Rewards granted inside go by the victim's damage shares, and the kill's XP follows
            // them through the AwardExperience hook. If no player took health off the victim, the
            // current allocation is pushed again so the Pop stays paired.
            Allocation allocation = DamageTracker.TakeShares(damageReport?.victim);
            Attribution.Push(allocation.Total > 0.0 ? allocation : Attribution.Current);
            try
            {
                orig(self, damageReport);
            }
            finally
            {
                Attribution.Pop();
            }
        }

        /// <summary>
        /// Example: 100 gold, damage shares 3:1, paid 75 and 25. The amount is not scaled, because
        /// the game already divides team money among the players.
        /// </summary>
        private static void TeamManager_GiveTeamMoney(On.RoR2.TeamManager.orig_GiveTeamMoney orig, TeamManager self, TeamIndex teamIndex, uint money)
        {
            // Other teams keep vanilla money.
            if (teamIndex != TeamIndex.Player)
            {
                orig(self, teamIndex, money);
                return;
            }
            Allocation allocation = Attribution.Current;
            if (allocation == null)
            {
                Attribution.ReportUnattributed("gold");
                orig(self, teamIndex, money);
                return;
            }
            foreach (KeyValuePair<CharacterMaster, ulong> share in allocation.Split(money))
            {
                share.Key.GiveMoney((uint)share.Value);
            }
        }
    }
}
