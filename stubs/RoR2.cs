// Stand-in for the game's assembly: the plain work of each game type the plugin uses, with every
// method that the plugin hooks running through On.Hooks.Chain. The host's part (the game itself)
// raises the run, stage and update events.
using System;
using System.Collections.Generic;
using System.Linq;
using On;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2
{
    public enum TeamIndex
    {
        Neutral,
        Player,
        Monster
    }

    public class DamageInfo
    {
        public GameObject attacker;

        public float damage;
    }

    public class DamageReport
    {
        public HealthComponent victim;

        public GameObject attacker;

        public CharacterBody attackerBody;

        public CharacterMaster attackerMaster;

        public TeamIndex attackerTeamIndex;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float combinedHealth;

        public void TakeDamage(DamageInfo damageInfo) => Hooks.Chain<On.RoR2.HealthComponent.orig_TakeDamage>(TakeDamage)(this, damageInfo);

        /// <summary>
        /// A hit that takes the last health kills the victim on the host, inside this call.
        /// </summary>
        private static void TakeDamage(HealthComponent self, DamageInfo damageInfo)
        {
            if (self.combinedHealth <= 0f)
            {
                return;
            }
            self.combinedHealth = Math.Max(0f, self.combinedHealth - damageInfo.damage);
            // On a client this stub still lowers the health and only skips the kill, while the
            // game's TakeDamage returns without doing anything when the server is not active.
            if (self.combinedHealth > 0f || !NetworkServer.active)
            {
                return;
            }
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            DamageReport damageReport = new DamageReport
            {
                victim = self,
                attacker = damageInfo.attacker,
                attackerBody = attackerBody,
                attackerMaster = attackerBody ? attackerBody.master : null,
                attackerTeamIndex = attackerBody ? attackerBody.master.teamIndex : TeamIndex.Neutral
            };
            foreach (DeathRewards deathRewards in self.gameObject.GetComponents<DeathRewards>())
            {
                deathRewards.OnKilledServer(damageReport);
            }
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;

        public uint expReward;

        public void OnKilledServer(DamageReport damageReport) => Hooks.Chain<On.RoR2.DeathRewards.orig_OnKilledServer>(OnKilledServer)(this, damageReport);

        private static void OnKilledServer(DeathRewards self, DamageReport damageReport)
        {
            TeamManager.instance.GiveTeamMoney(damageReport.attackerTeamIndex, self.goldReward);
            if (damageReport.attackerBody)
            {
                ExperienceManager.instance.AwardExperience(new Vector3(), damageReport.attackerBody, self.expReward);
            }
        }
    }

    /// <summary>
    /// Awarded XP flies as an orb, and arrives as a team grant in the next FixedUpdate.
    /// </summary>
    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance;

        private readonly List<KeyValuePair<CharacterBody, ulong>> orbs = new List<KeyValuePair<CharacterBody, ulong>>();

        public ExperienceManager()
        {
            instance = this;
        }

        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount) => Hooks.Chain<On.RoR2.ExperienceManager.orig_AwardExperience>(AwardExperience)(this, origin, body, amount);

        private static void AwardExperience(ExperienceManager self, Vector3 origin, CharacterBody body, ulong amount)
        {
            self.orbs.Add(new KeyValuePair<CharacterBody, ulong>(body, amount));
        }

        public void FixedUpdate() => Hooks.Chain<On.RoR2.ExperienceManager.orig_FixedUpdate>(FixedUpdate)(this);

        private static void FixedUpdate(ExperienceManager self)
        {
            // Every queued orb arrives at the next call here, however recently it was awarded; in
            // the game an orb arrives only once its travel time has passed.
            List<KeyValuePair<CharacterBody, ulong>> arrived = self.orbs.ToList();
            self.orbs.Clear();
            foreach (KeyValuePair<CharacterBody, ulong> orb in arrived)
            {
                TeamManager.instance.GiveTeamExperience(orb.Key.master.teamIndex, orb.Value);
            }
        }
    }

    /// <summary>
    /// XP is shared per team, and the team's level comes from it through one level table.
    /// </summary>
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;

        private const uint maxLevel = 99;

        private readonly ulong[] teamExperience = new ulong[3];

        public TeamManager()
        {
            instance = this;
        }

        /// <summary>
        /// Level 1 starts at 0 XP, level 2 at 20, level 3 at 60, level 4 at 120.
        /// </summary>
        public static ulong GetExperienceForLevel(uint level) => 10uL * (level - 1) * level;

        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < maxLevel && GetExperienceForLevel(level + 1) <= experience)
            {
                level++;
            }
            return level;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience) => Hooks.Chain<On.RoR2.TeamManager.orig_GiveTeamExperience>(GiveTeamExperience)(this, teamIndex, experience);

        private static void GiveTeamExperience(TeamManager self, TeamIndex teamIndex, ulong experience)
        {
            // This stub only adds to the total. In the game, a grant that changes the team's level
            // also raises the team level-up event and has the team's bodies recalculate their
            // stats.
            self.teamExperience[(int)teamIndex] += experience;
        }

        /// <summary>
        /// The money is divided evenly among the team's players, rounded up.
        /// </summary>
        public void GiveTeamMoney(TeamIndex teamIndex, uint money) => Hooks.Chain<On.RoR2.TeamManager.orig_GiveTeamMoney>(GiveTeamMoney)(this, teamIndex, money);

        private static void GiveTeamMoney(TeamManager self, TeamIndex teamIndex, uint money)
        {
            List<CharacterMaster> players = PlayerCharacterMasterController.instances.Select(p => p.master).Where(m => m.teamIndex == teamIndex).ToList();
            uint share = (uint)Math.Ceiling(money / (double)players.Count);
            foreach (CharacterMaster master in players)
            {
                master.GiveMoney(share);
            }
        }

        public uint GetTeamLevel(TeamIndex teamIndex) => Hooks.Chain<On.RoR2.TeamManager.orig_GetTeamLevel>(GetTeamLevel)(this, teamIndex);

        private static uint GetTeamLevel(TeamManager self, TeamIndex teamIndex)
        {
            return OverrideTeamLevel.GetTeamLevelOverride(teamIndex) ?? FindLevelForExperience(self.teamExperience[(int)teamIndex]);
        }

        public ulong GetTeamExperience(TeamIndex teamIndex) => Hooks.Chain<On.RoR2.TeamManager.orig_GetTeamExperience>(GetTeamExperience)(this, teamIndex);

        private static ulong GetTeamExperience(TeamManager self, TeamIndex teamIndex) => self.teamExperience[(int)teamIndex];

        public ulong GetTeamCurrentLevelExperience(TeamIndex teamIndex) => Hooks.Chain<On.RoR2.TeamManager.orig_GetTeamCurrentLevelExperience>(GetTeamCurrentLevelExperience)(this, teamIndex);

        private static ulong GetTeamCurrentLevelExperience(TeamManager self, TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(self, teamIndex));

        public ulong GetTeamNextLevelExperience(TeamIndex teamIndex) => Hooks.Chain<On.RoR2.TeamManager.orig_GetTeamNextLevelExperience>(GetTeamNextLevelExperience)(this, teamIndex);

        private static ulong GetTeamNextLevelExperience(TeamManager self, TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(self, teamIndex) + 1);
    }

    public static class OverrideTeamLevel
    {
        public static readonly Dictionary<TeamIndex, uint> overrides = new Dictionary<TeamIndex, uint>();

        public static uint? GetTeamLevelOverride(TeamIndex teamIndex) => overrides.TryGetValue(teamIndex, out uint level) ? level : (uint?)null;
    }

    public static class SuppressExperience
    {
        public static bool suppressExperience;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterMaster : NetworkBehaviour
    {
        /// <summary>
        /// Masters join this list when constructed and never leave it; the game adds a master when
        /// it is enabled and removes it when it is disabled.
        /// </summary>
        public static readonly List<CharacterMaster> readOnlyInstancesList = new List<CharacterMaster>();

        public TeamIndex teamIndex;

        public uint money;

        public ulong beadExperience;

        private CharacterBody body;

        public CharacterMaster()
        {
            readOnlyInstancesList.Add(this);
        }

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody()
        {
            body = new GameObject().AddComponent<CharacterBody>();
            body.master = this;
            return body;
        }

        public void GiveMoney(uint amount)
        {
            money += amount;
        }

        public void TrackBeadExperience(ulong amount)
        {
            beadExperience += amount;
        }

        public void GiveExperience(ulong amount) => Hooks.Chain<On.RoR2.CharacterMaster.orig_GiveExperience>(GiveExperience)(this, amount);

        private static void GiveExperience(CharacterMaster self, ulong amount)
        {
            TeamManager.instance.GiveTeamExperience(self.teamIndex, amount);
        }

        public void GiveMoneyWithOnLevelUpFreeUnlock(uint amount) => Hooks.Chain<On.RoR2.CharacterMaster.orig_GiveMoneyWithOnLevelUpFreeUnlock>(GiveMoneyWithOnLevelUpFreeUnlock)(this, amount);

        private static void GiveMoneyWithOnLevelUpFreeUnlock(CharacterMaster self, uint amount)
        {
            self.GiveMoney(amount);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        /// <summary>
        /// Controllers join when constructed and are never removed here; the game adds them when
        /// enabled and removes them when disabled.
        /// </summary>
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public PlayerCharacterMasterController()
        {
            instances.Add(this);
        }

        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    /// <summary>
    /// The level, and the maximum health that grows with it, come from its team's level.
    /// </summary>
    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public uint level;

        public float maxHealth;

        public void RecalculateStats() => Hooks.Chain<On.RoR2.CharacterBody.orig_RecalculateStats>(RecalculateStats)(this);

        private static void RecalculateStats(CharacterBody self)
        {
            self.level = TeamManager.instance.GetTeamLevel(self.master.teamIndex);
            // The base of 100 and the 30 per level are fixed in this stub; the game takes both
            // from each body's own base and per-level health stats.
            self.maxHealth = 100f + 30f * (self.level - 1);
        }

        public void OnTeamLevelChanged()
        {
            RecalculateStats();
        }
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        public static LocalUser firstLocalUser;

        public static LocalUser GetFirstLocalUser() => firstLocalUser;
    }

    public static class GlobalEventManager
    {
        public static event Action<TeamIndex> onTeamLevelUp;

        public static void OnTeamLevelUp(TeamIndex teamIndex) => onTeamLevelUp?.Invoke(teamIndex);
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            return NetworkBehaviour.spawned.TryGetValue(networkInstanceId.Value, out NetworkBehaviour behaviour) ? behaviour.gameObject : null;
        }
    }

    /// <summary>
    /// Start begins the run. SpawnPlayer makes a player's master and body, as the game does when a
    /// user joins.
    /// </summary>
    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal;

        public static event Action<Run, PlayerCharacterMasterController> onPlayerFirstCreatedServer;

        public void Start() => onRunStartGlobal?.Invoke(this);

        public CharacterMaster SpawnPlayer()
        {
            GameObject gameObject = new GameObject();
            CharacterMaster master = gameObject.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.SpawnBody();
            onPlayerFirstCreatedServer?.Invoke(this, gameObject.AddComponent<PlayerCharacterMasterController>());
            return master;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageBegin;

        public void Start() => onServerStageBegin?.Invoke(this);
    }

    /// <summary>
    /// Update runs what was queued for the next update once, then clears it.
    /// </summary>
    public static class RoR2Application
    {
        public static event Action onNextUpdate;

        public static void Update()
        {
            Action queued = onNextUpdate;
            onNextUpdate = null;
            queued?.Invoke();
        }
    }
}
namespace RoR2.UI
{
    /// <summary>
    /// Keeps its source's team XP, the current and next level thresholds, and the fill between them.
    /// </summary>
    public class ExpBar : MonoBehaviour
    {
        public CharacterMaster source;

        public ulong experience;

        public ulong currentLevelExperience;

        public ulong nextLevelExperience;

        public float fillFraction;

        public void Update() => Hooks.Chain<On.RoR2.UI.ExpBar.orig_Update>(Update)(this);

        private static void Update(ExpBar self)
        {
            TeamManager teamManager = TeamManager.instance;
            self.experience = teamManager.GetTeamExperience(self.source.teamIndex);
            self.currentLevelExperience = teamManager.GetTeamCurrentLevelExperience(self.source.teamIndex);
            self.nextLevelExperience = teamManager.GetTeamNextLevelExperience(self.source.teamIndex);
            self.fillFraction = (self.experience - (float)self.currentLevelExperience) / (self.nextLevelExperience - (float)self.currentLevelExperience);
        }
    }
}
namespace EntityStates.GoldGat
{
    /// <summary>
    /// Each bullet costs its master gold that grows with the team level.
    /// </summary>
    public class GoldGatFire
    {
        public CharacterMaster bodyMaster;

        public void FireBullet() => Hooks.Chain<On.EntityStates.GoldGat.GoldGatFire.orig_FireBullet>(FireBullet)(this);

        private static void FireBullet(GoldGatFire self)
        {
            uint cost = 2 * TeamManager.instance.GetTeamLevel(self.bodyMaster.teamIndex);
            if (self.bodyMaster.money >= cost)
            {
                self.bodyMaster.money -= cost;
            }
        }
    }
}
