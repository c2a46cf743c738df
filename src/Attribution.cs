/*
 * Tracks which players should be credited for shared rewards. It keeps a stack of allocations that
 * callers set around game calls, and it maps a body, object or minion back to the owning player's
 * master. Rewards that cannot be matched to any player are logged, once for each source.
 * ResolvePlayer follows minion ownership upward, and PlayerOf first finds the CharacterBody on an
 * object or its parents. Push and Pop must be paired, and Current returns the innermost
 * allocation.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
namespace CompetitiveSurvival
{
    internal static class Attribution
    {
        /// <summary>
        /// The innermost scope is the last element, and entries may be null.
        /// </summary>
        private static readonly List<Allocation> stack = new List<Allocation>();

        /// <summary>
        /// Holds each what/caller key already logged, for the life of the process, so that each
        /// distinct pair is reported once.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        public static Allocation Current => stack.Count > 0 ? stack[stack.Count - 1] : null;

        public static void Push(Allocation allocation)
        {
            stack.Add(allocation);
        }

        public static void Pop()
        {
            // An extra Pop on an empty stack does nothing.
            if (stack.Count > 0)
            {
                stack.RemoveAt(stack.Count - 1);
            }
        }

        public static CharacterMaster ResolvePlayer(CharacterMaster master)
        {
            // Follows minionOwnership upward for at most eight hops and returns the first master
            // that has a player controller; a turret owned by a player resolves on the second
            // pass. The result is null when the chain ends, points back at itself, or runs longer
            // than that.
            for (int i = 0; master && i < 8; i++)
            {
                if (master.playerCharacterMasterController)
                {
                    return master;
                }
                CharacterMaster characterMaster = (master.minionOwnership ? master.minionOwnership.ownerMaster : null);
                if (!characterMaster || characterMaster == master)
                {
                    break;
                }
                master = characterMaster;
            }
            return null;
        }

        public static CharacterMaster PlayerOf(GameObject gameObject)
        {
            if (!gameObject)
            {
                return null;
            }
            CharacterBody characterBody = gameObject.GetComponent<CharacterBody>();
            if (!characterBody)
            {
                // Falls back to a CharacterBody on a parent, so objects attached under a body
                // still resolve to it.
                characterBody = gameObject.GetComponentInParent<CharacterBody>();
            }
            if (!characterBody)
            {
                return null;
            }
            return ResolvePlayer(characterBody.master);
        }

        public static CharacterMaster PlayerOf(Component component)
        {
            return component ? PlayerOf(component.gameObject) : null;
        }

        public static IEnumerable<CharacterMaster> PlayerMasters()
        {
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                // Controllers or masters that are missing or destroyed are skipped.
                if (pcmc && pcmc.master)
                {
                    yield return pcmc.master;
                }
            }
        }

        public static void ReportUnattributed(string what)
        {
            string caller = "unknown";
            try
            {
                // Walks the current call stack and takes as the caller the first frame outside
                // this mod, System, MonoMod, the On. hook types and DMD< dynamic methods, and
                // outside any method whose name contains GiveTeam.
                StackFrame[] frames = new StackTrace().GetFrames() ?? new StackFrame[0];
                foreach (StackFrame stackFrame in frames)
                {
                    MethodBase method = stackFrame.GetMethod();
                    if (method != null)
                    {
                        string typeName = method.DeclaringType?.FullName ?? "";
                        if (!typeName.StartsWith("CompetitiveSurvival") && !typeName.StartsWith("System.") && !typeName.StartsWith("MonoMod") && !typeName.StartsWith("On.") && !method.Name.StartsWith("DMD<") && !method.Name.Contains("GiveTeam"))
                        {
                            caller = typeName + "." + method.Name;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception while reading frames is swallowed and leaves the caller as unknown;
            // the message is logged only the first time a given what and caller pair is seen.
            if (reported.Add(what + "|" + caller))
            {
                Log.Info("Team " + what + " from '" + caller + "' could not be attributed to a player; vanilla behaviour used.");
            }
        }
    }
}
