using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CompetitiveSurvival;
using EntityStates.GoldGat;
using R2API.Networking;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The plugin and the game stand-ins keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Tests
{
    /// <summary>
    /// Each test loads the plugin as its loader does, on a host running a run of two players, A and
    /// B, where A is the local user. The level table: 20 XP is level 2, 60 level 3, 120 level 4.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The stub log prints to the console, so this writer collects every plugin message for
        /// Logged to count.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        private readonly CompetitiveSurvivalPlugin plugin;

        private readonly Run run;

        private readonly CharacterMaster a;

        private readonly CharacterMaster b;

        /// <summary>
        /// Counts team level-up events within one test; the handler is attached only after both
        /// players spawn, so setup raises nothing here.
        /// </summary>
        private int levelUps;

        public PluginTests()
        {
            // Redirected before the plugin is made, so its "enabled" line is captured; Job1
            // expects exactly one.
            Console.SetOut(log);
            NetworkServer.active = true;
            // These lists are static and never shrink in the stubs; without clearing,
            // GiveTeamMoney would also divide gold among earlier tests' players.
            PlayerCharacterMasterController.instances.Clear();
            CharacterMaster.readOnlyInstancesList.Clear();
            OverrideTeamLevel.overrides.Clear();
            GameObject game = new GameObject();
            // TeamManager and ExperienceManager set their static instance in their constructors,
            // so they must exist before any hit or grant.
            game.AddComponent<TeamManager>();
            game.AddComponent<ExperienceManager>();
            run = game.AddComponent<Run>();
            plugin = new GameObject().AddComponent<CompetitiveSurvivalPlugin>();
            // The run starts only after the plugin exists, so any handler the plugin attached to
            // the run-start event is raised.
            run.Start();
            a = run.SpawnPlayer();
            b = run.SpawnPlayer();
            LocalUserManager.firstLocalUser = new LocalUser { cachedMaster = a };
            GlobalEventManager.onTeamLevelUp += CountLevelUp;
        }

        public void Dispose()
        {
            GlobalEventManager.onTeamLevelUp -= CountLevelUp;
            // Hooks are kept in static lists, so leaving the plugin enabled would stack its hooks
            // under the next test's plugin.
            plugin.enabled = false;
        }

        private void CountLevelUp(TeamIndex teamIndex) => levelUps++;

        /// <summary>
        /// Counts lines, so a message written twice counts 2; the once-per-caller tests depend on
        /// that.
        /// </summary>
        private int Logged(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));

        private static HealthComponent Monster(float health)
        {
            GameObject gameObject = new GameObject();
            HealthComponent victim = gameObject.AddComponent<HealthComponent>();
            victim.combinedHealth = health;
            DeathRewards rewards = gameObject.AddComponent<DeathRewards>();
            rewards.goldReward = 100;
            rewards.expReward = 100;
            return victim;
        }

        /// <summary>
        /// The hit goes through the hook chain, so the plugin sees each one before the stub applies
        /// the damage.
        /// </summary>
        private static void Hit(HealthComponent victim, GameObject attacker, float damage)
        {
            victim.TakeDamage(new DamageInfo { attacker = attacker, damage = damage });
        }

        private static GameObject BodyOf(CharacterMaster master) => master.GetBody().gameObject;

        /// <summary>
        /// A player-team master owned by the given master, or by nobody.
        /// </summary>
        private static CharacterMaster Minion(CharacterMaster owner)
        {
            GameObject gameObject = new GameObject();
            CharacterMaster minion = gameObject.AddComponent<CharacterMaster>();
            minion.teamIndex = TeamIndex.Player;
            // With a null owner the master is ownerless; it has no
            // PlayerCharacterMasterController, so it never counts as a player.
            gameObject.AddComponent<MinionOwnership>().ownerMaster = owner;
            minion.SpawnBody();
            return minion;
        }

        /// <summary>
        /// A and B take 30 and 10 off a monster with 40 health, worth 100 gold and 100 XP.
        /// </summary>
        private void KillWithShares3To1()
        {
            // The shares come out as 30/40 = 0.75 for A and 10/40 = 0.25 for B; B's hit is the
            // killing one.
            HealthComponent victim = Monster(40f);
            Hit(victim, BodyOf(a), 30f);
            Hit(victim, BodyOf(b), 10f);
        }

        [Fact]
        public void Job1_EnableHooksInAndDisableRestoresTheGame()
        {
            Assert.Equal(1, Logged("CompetitiveSurvival 1.0.0 enabled"));
            // With the plugin on, the grant goes to A's personal total, doubled for two players
            // (10 × 2 = 20), and the team total stays 0.
            a.GiveExperience(10);
            Assert.Equal(0uL, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            plugin.enabled = false;
            // After disabling, the grant reaches the team total as the game would, and A's
            // personal total stays at 20.
            a.GiveExperience(10);
            Assert.Equal(10uL, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            Assert.Equal(20uL, PersonalExperience.XpOf(a));
        }

        [Fact]
        public void Job2_HitsOfAPlayerItsChildObjectsAndMinionsAreItsShares()
        {
            HealthComponent victim = Monster(40f);
            // A deals 10 + 10 through its body and an object made from it, and B's minion deals
            // the last 20: 20/40 each, so 100 gold splits 50 and 50.
            Hit(victim, BodyOf(a), 10f);
            Hit(victim, new GameObject(BodyOf(a)), 10f);
            Hit(victim, BodyOf(Minion(b)), 20f);
            Assert.Equal(50u, a.money);
            Assert.Equal(50u, b.money);
        }

        [Fact]
        public void NestedHitsOnOneVictimAreCountedOnce()
        {
            // Each hit of A's lands a hit of B's for 20 on the same victim inside it. The test's
            // hook is added before the plugin's, so it runs inside the plugin's.
            plugin.enabled = false;
            On.RoR2.HealthComponent.hook_TakeDamage nested = (orig, self, damageInfo) =>
            {
                // orig runs first, so A's damage lands before B's nested hit on the same victim.
                orig(self, damageInfo);
                if (damageInfo.attacker == BodyOf(a))
                {
                    Hit(self, BodyOf(b), 20f);
                }
            };
            On.RoR2.HealthComponent.TakeDamage += nested;
            plugin.enabled = true;
            try
            {
                // 100 - 40 - 20, then A's second 40 kills: A 80, B 20.
                HealthComponent victim = Monster(100f);
                // First hit: A 40, then B 20 inside it, leaving 40. Second hit: A's 40 kills, and
                // B's nested hit finds no health left and does nothing.
                Hit(victim, BodyOf(a), 40f);
                Hit(victim, BodyOf(a), 40f);
                Assert.Equal(80u, a.money);
                Assert.Equal(20u, b.money);
                // The kill happens inside B's nested hit: A 40, B 20, and 66.67 rounds up for A.
                Hit(Monster(60f), BodyOf(a), 40f);
                Assert.Equal(80u + 67u, a.money);
                Assert.Equal(20u + 33u, b.money);
            }
            finally
            {
                // The hook list is static, so the nested hook must come off even if an assertion
                // fails.
                On.RoR2.HealthComponent.TakeDamage -= nested;
            }
        }

        [Fact]
        public void Job3_KillGoldGoesByDamageShare()
        {
            KillWithShares3To1();
            // 100 gold at 0.75 and 0.25 gives 75 and 25.
            Assert.Equal(75u, a.money);
            Assert.Equal(25u, b.money);
        }

        [Fact]
        public void Job4_KillXpGoesByDamageShareScaledByPlayerCount()
        {
            KillWithShares3To1();
            // Delivers the orb the kill queued. 100 XP × 2 players × 0.75 = 150 for A, × 0.25 = 50
            // for B, and none reaches the team total.
            ExperienceManager.instance.FixedUpdate();
            Assert.Equal(150uL, PersonalExperience.XpOf(a));
            Assert.Equal(50uL, PersonalExperience.XpOf(b));
            Assert.Equal(0uL, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
            Assert.Equal(150uL, a.beadExperience);
        }

        [Fact]
        public void UnattributedGoldIsPaidTheGamesWayAndLoggedOncePerCaller()
        {
            // An ownerless player-team master kills: no player has a share.
            Hit(Monster(40f), BodyOf(Minion(null)), 40f);
            // Nobody has a share, so the 100 gold splits the game's way, rounded up over two
            // players: 50 each; B's 100 XP shows the kill XP given in full.
            Assert.Equal(50u, a.money);
            Assert.Equal(50u, b.money);
            Assert.Equal(100uL, PersonalExperience.XpOf(b));
            TeamManager.instance.GiveTeamMoney(TeamIndex.Player, 10);
            // Each grant of 10 gives each player 5, so B goes 50 → 60; the second grant logs
            // nothing new, as this caller was already logged.
            TeamManager.instance.GiveTeamMoney(TeamIndex.Player, 10);
            Assert.Equal(60u, b.money);
            Assert.Equal(1, Logged("Team gold from 'RoR2.DeathRewards.OnKilledServer'"));
            Assert.Equal(1, Logged("Team gold from 'Tests.PluginTests.UnattributedGold"));
        }

        [Fact]
        public void Job5_TeamXpGrantsGoToTheGrantingPlayerOrInFullToEveryone()
        {
            a.GiveExperience(10);
            Minion(b).GiveExperience(10);
            TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 5);
            TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 5);
            TeamManager.instance.GiveTeamExperience(TeamIndex.Monster, 7);
            // A: 10 × 2 = 20 from its own grant, plus 5 + 5 in full = 30. B: 20 through its
            // minion, plus the same 10 = 30.
            Assert.Equal(30uL, PersonalExperience.XpOf(a));
            Assert.Equal(30uL, PersonalExperience.XpOf(b));
            Assert.Equal(1, Logged("Team XP (given in full to every player, as vanilla shared XP would) from 'Tests.PluginTests.Job5"));
            // A grant to a team without players passes through to the game's total untouched.
            Assert.Equal(7uL, TeamManager.instance.GetTeamExperience(TeamIndex.Monster));
        }

        [Fact]
        public void Job6_EachPlayersLevelComesFromTheirOwnXp()
        {
            a.GiveExperience(75);
            b.GiveExperience(25);
            // A has 75 × 2 = 150 XP, at least 120 but under 200, so level 4; B has 50, between 20
            // and 60, so level 2. The bodies were not recalculated by the test.
            Assert.Equal(4u, a.GetBody().level);
            Assert.Equal(2u, b.GetBody().level);
            Assert.Equal(1, levelUps);
            a.money = 100;
            new GoldGatFire { bodyMaster = a }.FireBullet();
            // The gun asks the team level for A's master and gets A's own 4, so a bullet costs 2 ×
            // 4 = 8.
            Assert.Equal(100u - 2u * 4u, a.money);
        }

        [Fact]
        public void MinionsOwnerlessMastersAndOverridesGetTheirLevels()
        {
            a.GiveExperience(75);
            b.GiveExperience(25);
            CharacterBody minion = Minion(b).GetBody();
            minion.RecalculateStats();
            // B's minion gets B's level 2; the ownerless master gets 4, A's level; an override of
            // 9 beats A's own level.
            Assert.Equal(2u, minion.level);
            CharacterBody ownerless = Minion(null).GetBody();
            ownerless.RecalculateStats();
            Assert.Equal(4u, ownerless.level);
            OverrideTeamLevel.overrides[TeamIndex.Player] = 9;
            a.GetBody().RecalculateStats();
            Assert.Equal(9u, a.GetBody().level);
        }

        [Fact]
        public void Job7_EachXpBarShowsItsOwnPlayer()
        {
            a.GiveExperience(75);
            b.GiveExperience(25);
            ExpBar bar = new GameObject().AddComponent<ExpBar>();
            bar.source = b;
            bar.Update();
            Assert.Equal((50uL, 20uL, 60uL), (bar.experience, bar.currentLevelExperience, bar.nextLevelExperience));
            // B's 50 XP lies between level 2 at 20 and level 3 at 60: (50 − 20) / (60 − 20) =
            // 0.75.
            Assert.Equal(0.75f, bar.fillFraction);
        }

        [Fact]
        public void Job8_AClientTakesTheHostsSnapshot()
        {
            a.GiveExperience(75);
            b.GiveExperience(25);
            // Runs what was queued for the next update; the delivery below expects exactly one
            // message from it.
            RoR2Application.Update();
            // The client is this process with the server off, and starts with no totals.
            NetworkServer.active = false;
            run.Start();
            Assert.Equal(1, NetworkingAPI.DeliverToClients());
            // The delivery replaces the client's empty totals with the host's 150 and 50; levelUps
            // reaches 2 on the client.
            Assert.Equal(150uL, PersonalExperience.XpOf(a));
            Assert.Equal(50uL, PersonalExperience.XpOf(b));
            Assert.Equal(2, levelUps);
            // A master the client can't find is dropped, and the rest replace the totals.
            new SyncPersonalXpMessage(new List<SyncPersonalXpMessage.Entry>
            {
                new SyncPersonalXpMessage.Entry(new NetworkInstanceId(uint.MaxValue), 5),
                new SyncPersonalXpMessage.Entry(b.netId, 70)
            }).Send(NetworkDestination.Clients);
            NetworkingAPI.DeliverToClients();
            // The unknown id is dropped, and A, missing from the message, goes back to 0.
            Assert.Equal(0uL, PersonalExperience.XpOf(a));
            Assert.Equal(70uL, PersonalExperience.XpOf(b));
        }

        [Fact]
        public void Job9_ANewRunStartsTotalsAndLevelsAgain()
        {
            a.GiveExperience(75);
            run.Start();
            // A new run clears personal totals; granting 75 again gives 150 once more and raises
            // one further level-up, so the count reaches 2.
            Assert.Equal(0uL, PersonalExperience.XpOf(a));
            a.GiveExperience(75);
            Assert.Equal(2, levelUps);
        }

        [Fact]
        public void SplitFloorsThenGivesLeftoversToTheLargestRemaindersTiesToTheLowerIndex()
        {
            CharacterMaster c = Minion(null);
            Allocation allocation = new Allocation();
            allocation.Add(a, 1.0);
            allocation.Add(b, 1.0);
            allocation.Add(c, 1.0);
            // 10/3 = 3.33 each floors to 3, 3, 3; the one left over goes to the tie's lowest
            // index, A: 4, 3, 3.
            Assert.Equal(new ulong[] { 4, 3, 3 }, allocation.Split(10).Select(share => share.Value));
            allocation.Add(c, 1.0);
            // Adding C again makes its weight 2: 2.5, 2.5, 5 floors to 2, 2, 5, and the leftover 1
            // goes to A, first of the tied .5 remainders.
            Assert.Equal(new ulong[] { 3, 2, 5 }, allocation.Split(10).Select(share => share.Value));
            // 1 splits as 0.25, 0.25, 0.5: all floor to 0, C's remainder is largest, and only the
            // one nonzero share is returned.
            Assert.Equal(new[] { new KeyValuePair<CharacterMaster, ulong>(c, 1) }, allocation.Split(1));
        }
    }
}
