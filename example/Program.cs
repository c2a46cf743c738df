// Plays the loader's and the game's part on the stand-ins: a host loads the plugin, two players
// hit a monster in turn for the damage given (default 30 10), and each one's gold, XP, level and
// XP bar are printed; then a client receives the host's XP snapshot.
using System;
using System.Linq;
using CompetitiveSurvival;
using R2API.Networking;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

float[] damages = (args.Length > 0 ? args : new[] { "30", "10" }).Select(float.Parse).ToArray();
NetworkServer.active = true;
GameObject game = new GameObject();
game.AddComponent<TeamManager>();
game.AddComponent<ExperienceManager>();
Run run = game.AddComponent<Run>();
new GameObject().AddComponent<CompetitiveSurvivalPlugin>();
run.Start();
CharacterMaster[] players = { run.SpawnPlayer(), run.SpawnPlayer() };
LocalUserManager.firstLocalUser = new LocalUser { cachedMaster = players[0] };

GameObject monster = new GameObject();
HealthComponent health = monster.AddComponent<HealthComponent>();
health.combinedHealth = 40f;
DeathRewards rewards = monster.AddComponent<DeathRewards>();
rewards.goldReward = 100;
rewards.expReward = 100;
for (int i = 0; i < damages.Length; i++)
{
    health.TakeDamage(new DamageInfo { attacker = players[i % players.Length].GetBody().gameObject, damage = damages[i] });
}
ExperienceManager.instance.FixedUpdate();
RoR2Application.Update();
Print("host");

NetworkServer.active = false;
run.Start();
NetworkingAPI.DeliverToClients();
Print("client");

void Print(string side)
{
    for (int i = 0; i < players.Length; i++)
    {
        CharacterBody body = players[i].GetBody();
        body.RecalculateStats();
        ExpBar bar = new GameObject().AddComponent<ExpBar>();
        bar.source = players[i];
        bar.Update();
        Console.WriteLine($"{side} player {i + 1}: gold {players[i].money}, XP {bar.experience}, level {body.level}, bar {bar.currentLevelExperience}..{bar.nextLevelExperience} ({bar.fillFraction:0.00})");
    }
}
