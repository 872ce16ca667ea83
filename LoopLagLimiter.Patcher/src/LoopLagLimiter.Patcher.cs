/*
 * Sets the no-inlining flag on chosen game methods before the game assembly loads, so calls to
 * them stay real calls that hooks can catch. The preloader passes each assembly named in
 * TargetDLLs to Patch, which walks the name pairs and flags each matching method.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mono.Cecil;

namespace LoopLagLimiter.Patcher
{
    public static class LoopLagLimiterPatcher
    {
        /// <summary>
        /// Each entry is a full type name followed by a method name, and every overload sharing
        /// that name is flagged.
        /// </summary>
        static readonly string[][] targets = new[]
        {
            new[] { "RoR2.CharacterMaster", "GiveMoney" },
            new[] { "RoR2.CharacterMaster", "set_money" },
            new[] { "RoR2.Run", "GetDifficultyScaledCost" },
            new[] { "RoR2.PurchaseInteraction", "set_Networkcost" },
            new[] { "RoR2.PurchaseInteraction", "set_cost" },
            new[] { "RoR2.PurchaseInteraction", "SetCost" },
            new[] { "RoR2.PickupDropletController", "CreatePickupDroplet" },
        };

        public static IEnumerable<string> TargetDLLs { get; } = new[] { "RoR2.dll" };

        public static void Patch(AssemblyDefinition assembly)
        {
            var logger = Logger.CreateLogSource("LoopLagLimiter.Patcher");
            var count = 0;
            foreach (var target in targets)
            {
                try
                {
                    var type = assembly.MainModule.GetType(target[0]);
                    // A type absent from the assembly is skipped without a warning.
                    if (type == null) continue;
                    foreach (var method in type.Methods)
                    {
                        // Already-flagged methods are skipped, so the count includes only methods
                        // changed here.
                        if (method.Name != target[1] || method.NoInlining) continue;
                        method.NoInlining = true;
                        count++;
                    }
                }
                catch (Exception e)
                {
                    // A failure on one pair is logged, and the loop goes on to the next pair.
                    logger.LogWarning($"Could not mark {target[0]}.{target[1]}: {e.Message}");
                }
            }
            logger.LogInfo($"Disabled inlining for {count} method(s) so LoopLagLimiter's money, price and item-drop hooks always run.");
            // Unregisters the log source created above once its messages are written.
            Logger.Sources.Remove(logger);
        }
    }
}
