/*
 * Replaces the shared player-team experience pool with a per-player ledger kept on the host.
 * Experience is credited when it is awarded, scaled by the player count and divided by the current
 * allocation from Attribution. The vanilla team delivery for the player team is swallowed. Level
 * queries made during stat recalculation or gold-gat firing return the personal level of the
 * body's player, and the HUD experience bar shows that player's totals. After credits the host
 * sends a full snapshot to clients on the next update, and clients replace their ledger with it
 * and refresh level-dependent state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates.GoldGat;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace CompetitiveSurvival
{
    internal static class PersonalExperience
    {
        /// <summary>
        /// Personal experience for each player master; on clients this is the last snapshot
        /// received from the host.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, ulong> xp = new Dictionary<CharacterMaster, ulong>();

        /// <summary>
        /// The last level seen for each player, which OnLevelsMaybeChanged compares against to
        /// detect changes; a missing entry counts as level 1.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, uint> knownLevel = new Dictionary<CharacterMaster, uint>();

        /// <summary>
        /// A stack of masters whose stat or weapon code is running, read by the GetTeamLevel hook.
        /// </summary>
        private static readonly List<CharacterMaster> levelContext = new List<CharacterMaster>();

        /// <summary>
        /// A stack of masters whose experience bar is updating, read by the team-experience getter
        /// hooks.
        /// </summary>
        private static readonly List<CharacterMaster> hudContext = new List<CharacterMaster>();

        /// <summary>
        /// Above zero while ExperienceManager.FixedUpdate runs, which is when vanilla delivers
        /// pending experience.
        /// </summary>
        private static int orbDeliveryDepth;

        /// <summary>
        /// True while FlushSend is subscribed for the next update, so that many credits in one
        /// frame produce a single snapshot.
        /// </summary>
        private static bool sendQueued;

        public static void Enable()
        {
            Run.onRunStartGlobal += OnRunStart;
            Run.onPlayerFirstCreatedServer += OnPlayerJoined;
            Stage.onServerStageBegin += OnServerStageBegin;
            On.RoR2.ExperienceManager.AwardExperience += ExperienceManager_AwardExperience;
            On.RoR2.ExperienceManager.FixedUpdate += ExperienceManager_FixedUpdate;
            On.RoR2.TeamManager.GiveTeamExperience += TeamManager_GiveTeamExperience;
            On.RoR2.CharacterMaster.GiveExperience += CharacterMaster_GiveExperience;
            On.RoR2.CharacterMaster.GiveMoneyWithOnLevelUpFreeUnlock += CharacterMaster_GiveMoneyWithOnLevelUpFreeUnlock;
            On.RoR2.TeamManager.GetTeamLevel += TeamManager_GetTeamLevel;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            On.EntityStates.GoldGat.GoldGatFire.FireBullet += GoldGatFire_FireBullet;
            On.RoR2.UI.ExpBar.Update += ExpBar_Update;
            On.RoR2.TeamManager.GetTeamExperience += TeamManager_GetTeamExperience;
            On.RoR2.TeamManager.GetTeamCurrentLevelExperience += TeamManager_GetTeamCurrentLevelExperience;
            On.RoR2.TeamManager.GetTeamNextLevelExperience += TeamManager_GetTeamNextLevelExperience;
        }

        public static void Disable()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onPlayerFirstCreatedServer -= OnPlayerJoined;
            Stage.onServerStageBegin -= OnServerStageBegin;
            // A pending send is cancelled so FlushSend does not run after the hooks are gone.
            if (sendQueued)
            {
                RoR2Application.onNextUpdate -= FlushSend;
                sendQueued = false;
            }
            On.RoR2.ExperienceManager.AwardExperience -= ExperienceManager_AwardExperience;
            On.RoR2.ExperienceManager.FixedUpdate -= ExperienceManager_FixedUpdate;
            On.RoR2.TeamManager.GiveTeamExperience -= TeamManager_GiveTeamExperience;
            On.RoR2.CharacterMaster.GiveExperience -= CharacterMaster_GiveExperience;
            On.RoR2.CharacterMaster.GiveMoneyWithOnLevelUpFreeUnlock -= CharacterMaster_GiveMoneyWithOnLevelUpFreeUnlock;
            On.RoR2.TeamManager.GetTeamLevel -= TeamManager_GetTeamLevel;
            On.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
            On.EntityStates.GoldGat.GoldGatFire.FireBullet -= GoldGatFire_FireBullet;
            On.RoR2.UI.ExpBar.Update -= ExpBar_Update;
            On.RoR2.TeamManager.GetTeamExperience -= TeamManager_GetTeamExperience;
            On.RoR2.TeamManager.GetTeamCurrentLevelExperience -= TeamManager_GetTeamCurrentLevelExperience;
            On.RoR2.TeamManager.GetTeamNextLevelExperience -= TeamManager_GetTeamNextLevelExperience;
        }

        private static void ExperienceManager_AwardExperience(On.RoR2.ExperienceManager.orig_AwardExperience orig, ExperienceManager self, Vector3 origin, CharacterBody body, ulong amount)
        {
            // Credits happen at award time, on the host only, for player-team bodies while
            // experience is not suppressed. The vanilla award still runs, and its delivery is
            // swallowed in TeamManager_GiveTeamExperience.
            if (NetworkServer.active && !SuppressExperience.suppressExperience && body && body.master && body.master.teamIndex == TeamIndex.Player)
            {
                // An enclosing allocation takes precedence. Otherwise the award goes to the player
                // who owns the body; if there is none, Single returns null and Credit gives the
                // full amount to every player.
                Allocation to = Attribution.Current ?? Allocation.Single(Attribution.ResolvePlayer(body.master));
                Credit(to, amount);
            }
            orig(self, origin, body, amount);
        }

        private static void ExperienceManager_FixedUpdate(On.RoR2.ExperienceManager.orig_FixedUpdate orig, ExperienceManager self)
        {
            // Marks delivery from FixedUpdate so GiveTeamExperience can drop it, because that
            // experience was already credited in AwardExperience; the finally block keeps the
            // depth correct if orig throws.
            orbDeliveryDepth++;
            try
            {
                orig(self);
            }
            finally
            {
                orbDeliveryDepth--;
            }
        }

        private static void TeamManager_GiveTeamExperience(On.RoR2.TeamManager.orig_GiveTeamExperience orig, TeamManager self, TeamIndex teamIndex, ulong experience)
        {
            // Other teams keep vanilla behaviour.
            if (teamIndex != TeamIndex.Player)
            {
                orig(self, teamIndex, experience);
                return;
            }
            // For the player team orig never runs; during orb delivery the amount is discarded
            // because it was credited at award time.
            if (orbDeliveryDepth > 0)
            {
                return;
            }
            // Outside delivery, the amount goes to the current allocation. With no allocation,
            // Credit gives each player the full amount and the source is logged once.
            Allocation allocation = Attribution.Current;
            if (allocation == null)
            {
                Attribution.ReportUnattributed("XP (given in full to every player, as vanilla shared XP would)");
            }
            Credit(allocation, experience);
        }

        private static void CharacterMaster_GiveExperience(On.RoR2.CharacterMaster.orig_GiveExperience orig, CharacterMaster self, ulong amount)
        {
            // Team experience granted while orig runs is credited to this master's player. For
            // masters with no player owner the outer allocation stays current, and if that is null
            // too, null is pushed and Current stays null.
            Attribution.Push(Allocation.Single(Attribution.ResolvePlayer(self)) ?? Attribution.Current);
            try
            {
                orig(self, amount);
            }
            finally
            {
                Attribution.Pop();
            }
        }

        private static void CharacterMaster_GiveMoneyWithOnLevelUpFreeUnlock(On.RoR2.CharacterMaster.orig_GiveMoneyWithOnLevelUpFreeUnlock orig, CharacterMaster self, uint amount)
        {
            // Applies the same scoping to money given with the level-up free unlock, so any team
            // experience given while orig runs is credited to this master's player.
            Attribution.Push(Allocation.Single(Attribution.ResolvePlayer(self)) ?? Attribution.Current);
            try
            {
                orig(self, amount);
            }
            finally
            {
                Attribution.Pop();
            }
        }

        private static void Credit(Allocation to, ulong amount)
        {
            // A zero award changes nothing and triggers no sync.
            if (amount == 0)
            {
                return;
            }
            if (to != null)
            {
                // The amount is multiplied by the player count before splitting. With two players,
                // 30 experience and weights of 3:1 become 60, split as 45 and 15.
                foreach (KeyValuePair<CharacterMaster, ulong> item in to.Split(ScaleForPlayerCount(amount)))
                {
                    CreditOne(item.Key, item.Value);
                }
            }
            else
            {
                // Without an allocation the amount is not scaled, and each player receives it in
                // full; ToList takes a snapshot of the players before crediting.
                foreach (CharacterMaster playerMaster in Attribution.PlayerMasters().ToList())
                {
                    CreditOne(playerMaster, amount);
                }
            }
            // QueueSend acts only on the host, while the level check runs wherever the credit
            // happened.
            QueueSend();
            OnLevelsMaybeChanged();
        }

        private static ulong ScaleForPlayerCount(ulong amount)
        {
            // Counts at least one player even when none exist. With three players, 10 becomes 30,
            // and a product that would overflow is capped at ulong.MaxValue.
            ulong playerCount = (ulong)Math.Max(1, PlayerCharacterMasterController.instances.Count);
            if (amount > ulong.MaxValue / playerCount)
            {
                return ulong.MaxValue;
            }
            return amount * playerCount;
        }

        private static void CreditOne(CharacterMaster master, ulong amount)
        {
            if (!master)
            {
                return;
            }
            xp.TryGetValue(master, out ulong current);
            // A saturating add: a sum that wraps below the old value is replaced by
            // ulong.MaxValue.
            ulong sum = current + amount;
            xp[master] = sum < current ? ulong.MaxValue : sum;
            // Receives the amount as credited to this master, after scaling and splitting.
            master.TrackBeadExperience(amount);
        }

        public static ulong XpOf(CharacterMaster master)
        {
            return master && xp.TryGetValue(master, out ulong value) ? value : 0;
        }

        public static uint LevelOf(CharacterMaster master)
        {
            // The level comes from the vanilla experience curve applied to personal XP; a master
            // with no entry has 0 XP.
            return TeamManager.FindLevelForExperience(XpOf(master));
        }

        private static uint LevelForMaster(CharacterMaster master)
        {
            // Players and their minions use the owning player's level. A master with no player
            // owner uses the highest player level, and never less than 1.
            CharacterMaster characterMaster = Attribution.ResolvePlayer(master);
            if ((bool)characterMaster)
            {
                return LevelOf(characterMaster);
            }
            uint level = 1;
            foreach (CharacterMaster playerMaster in Attribution.PlayerMasters())
            {
                level = Math.Max(level, LevelOf(playerMaster));
            }
            return level;
        }

        private static uint TeamManager_GetTeamLevel(On.RoR2.TeamManager.orig_GetTeamLevel orig, TeamManager self, TeamIndex teamIndex)
        {
            CharacterMaster characterMaster = ((levelContext.Count > 0) ? levelContext[levelContext.Count - 1] : null);
            // Falls back to vanilla outside a stat or gold-gat context, for other teams or
            // non-player-team masters, and whenever a team level override is set.
            if (teamIndex != TeamIndex.Player || !characterMaster || characterMaster.teamIndex != TeamIndex.Player || OverrideTeamLevel.GetTeamLevelOverride(teamIndex).HasValue)
            {
                return orig(self, teamIndex);
            }
            return LevelForMaster(characterMaster);
        }

        private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // Pushed onto a stack so that a nested recalculation restores the outer master when it
            // finishes; the finally block keeps the stack balanced if orig throws.
            levelContext.Add(self ? self.master : null);
            try
            {
                orig(self);
            }
            finally
            {
                levelContext.RemoveAt(levelContext.Count - 1);
            }
        }

        private static void GoldGatFire_FireBullet(On.EntityStates.GoldGat.GoldGatFire.orig_FireBullet orig, GoldGatFire self)
        {
            // Gives level lookups made during the shot the firing body's master.
            levelContext.Add(self != null ? self.bodyMaster : null);
            try
            {
                orig(self);
            }
            finally
            {
                levelContext.RemoveAt(levelContext.Count - 1);
            }
        }

        private static void ExpBar_Update(On.RoR2.UI.ExpBar.orig_Update orig, ExpBar self)
        {
            // Records whose bar is drawing, so the getters below answer for that player.
            hudContext.Add(self ? self.source : null);
            try
            {
                orig(self);
            }
            finally
            {
                hudContext.RemoveAt(hudContext.Count - 1);
            }
        }

        private static CharacterMaster HudOwner(TeamIndex teamIndex)
        {
            // Only player-team queries made inside an ExpBar update are redirected.
            if (teamIndex != TeamIndex.Player || hudContext.Count == 0)
            {
                return null;
            }
            return Attribution.ResolvePlayer(hudContext[hudContext.Count - 1]);
        }

        private static ulong TeamManager_GetTeamExperience(On.RoR2.TeamManager.orig_GetTeamExperience orig, TeamManager self, TeamIndex teamIndex)
        {
            CharacterMaster characterMaster = HudOwner(teamIndex);
            if (!characterMaster)
            {
                return orig(self, teamIndex);
            }
            return XpOf(characterMaster);
        }

        private static ulong TeamManager_GetTeamCurrentLevelExperience(On.RoR2.TeamManager.orig_GetTeamCurrentLevelExperience orig, TeamManager self, TeamIndex teamIndex)
        {
            CharacterMaster characterMaster = HudOwner(teamIndex);
            if (!characterMaster)
            {
                return orig(self, teamIndex);
            }
            // The bar spans from the threshold of the player's current level to that of the next.
            // For example, level 5 gives GetExperienceForLevel(5) here and
            // GetExperienceForLevel(6) in the next hook.
            return TeamManager.GetExperienceForLevel(LevelOf(characterMaster));
        }

        private static ulong TeamManager_GetTeamNextLevelExperience(On.RoR2.TeamManager.orig_GetTeamNextLevelExperience orig, TeamManager self, TeamIndex teamIndex)
        {
            CharacterMaster characterMaster = HudOwner(teamIndex);
            if (!characterMaster)
            {
                return orig(self, teamIndex);
            }
            return TeamManager.GetExperienceForLevel(LevelOf(characterMaster) + 1);
        }

        private static void OnLevelsMaybeChanged()
        {
            bool changed = false;
            bool localLevelUp = false;
            // Null when there is no local user or it has no master, in which case no level-up
            // event fires.
            CharacterMaster localMaster = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            foreach (CharacterMaster playerMaster in Attribution.PlayerMasters())
            {
                uint level = LevelOf(playerMaster);
                if (!knownLevel.TryGetValue(playerMaster, out uint known))
                {
                    known = 1;
                }
                // Any change, up or down, is stored and triggers a refresh, but only a rise in the
                // local player's level fires the level-up event.
                if (level != known)
                {
                    knownLevel[playerMaster] = level;
                    changed = true;
                    if (level > known && playerMaster == localMaster)
                    {
                        localLevelUp = true;
                    }
                }
            }
            if (!changed)
            {
                return;
            }
            // Every player-team body is notified, not only those whose player's level changed.
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (master && master.teamIndex == TeamIndex.Player)
                {
                    CharacterBody body = master.GetBody();
                    if (body)
                    {
                        body.OnTeamLevelChanged();
                    }
                }
            }
            if (localLevelUp)
            {
                // Fires once per call even if several levels rose.
                GlobalEventManager.OnTeamLevelUp(TeamIndex.Player);
            }
        }

        private static void OnRunStart(Run run)
        {
            // The ledger and known levels start empty each run; until then, entries remain for
            // masters that have left.
            xp.Clear();
            knownLevel.Clear();
        }

        private static void QueueSend()
        {
            if (!sendQueued && NetworkServer.active)
            {
                // Runs only on the host, and subscribes at most once until FlushSend runs.
                sendQueued = true;
                RoR2Application.onNextUpdate += FlushSend;
            }
        }

        private static void FlushSend()
        {
            // The flag is cleared first, so credits made after this point queue a new send.
            sendQueued = false;
            if (!NetworkServer.active)
            {
                return;
            }
            // Sends the whole ledger, one entry per current player keyed by the master's network
            // id, rather than deltas.
            List<SyncPersonalXpMessage.Entry> list = new List<SyncPersonalXpMessage.Entry>();
            foreach (CharacterMaster playerMaster in Attribution.PlayerMasters())
            {
                list.Add(new SyncPersonalXpMessage.Entry(playerMaster.netId, XpOf(playerMaster)));
            }
            new SyncPersonalXpMessage(list).Send(NetworkDestination.Clients);
        }

        private static void OnPlayerJoined(Run run, PlayerCharacterMasterController player)
        {
            // New players and new stages receive a fresh snapshot.
            QueueSend();
        }

        private static void OnServerStageBegin(Stage stage)
        {
            QueueSend();
        }

        public static void ApplyFromHost(List<SyncPersonalXpMessage.Entry> entries)
        {
            // Applies only on clients, since the host owns the ledger. The entries replace all
            // local values, and ids that do not resolve to a master are skipped.
            if (!NetworkServer.active && entries != null)
            {
                xp.Clear();
                foreach (SyncPersonalXpMessage.Entry entry in entries)
                {
                    GameObject gameObject = Util.FindNetworkObject(entry.masterNetId);
                    CharacterMaster characterMaster = (gameObject ? gameObject.GetComponent<CharacterMaster>() : null);
                    if ((bool)characterMaster)
                    {
                        xp[characterMaster] = entry.experience;
                    }
                }
                // Refreshes level-dependent state and the local level-up event from the new
                // values.
                OnLevelsMaybeChanged();
            }
        }
    }
}
