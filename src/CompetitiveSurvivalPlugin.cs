/*
 * Plugin entry point. Awake sets up logging and registers the personal-XP sync message with R2API
 * networking. OnEnable and OnDisable attach and detach the damage, gold and experience hooks.
 */
using BepInEx;
using R2API.Networking;
using R2API.Utils;
namespace CompetitiveSurvival
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class CompetitiveSurvivalPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "elraren.CompetitiveSurvival";

        public const string PluginAuthor = "elraren";

        public const string PluginName = "CompetitiveSurvival";

        public const string PluginVersion = "1.0.0";

        public void Awake()
        {
            Log.Init(base.Logger);
            // The message type is registered in Awake, which Unity runs before OnEnable, so it
            // exists before any hook can queue a send.
            NetworkingAPI.RegisterMessageType<SyncPersonalXpMessage>();
        }

        private void OnEnable()
        {
            DamageTracker.Enable();
            PersonalGold.Enable();
            PersonalExperience.Enable();
            Log.Info($"{PluginName} {PluginVersion} enabled: personal gold (damage-share kills) and personal XP/levels.");
        }

        private void OnDisable()
        {
            // Hooks are detached in the reverse order of OnEnable.
            PersonalExperience.Disable();
            PersonalGold.Disable();
            DamageTracker.Disable();
        }
    }
}
