/*
 * Harmony prefix that replaces the game's routine for giving a noble a troop of a weapon tier: it
 * starts from the noble's culture's basic troop and takes a random upgrade target once per tier.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Library;

namespace JusAdBellum.Patches
{
    [HarmonyPatch(typeof(CraftingCampaignBehavior))]
    internal class CraftingCampaignBehaviorPatches
    {
        [HarmonyPrefix] [HarmonyPatch("GiveTroopToNobleAtWeaponTier")] private static bool GiveTroopToNobleAtWeaponTierPatch (int tier, Hero noble)
        {
            CharacterObject unit = noble.Culture.BasicTroop;
            for (int i = 0; i < tier; i++)
            {
                // Stops early when a troop has no upgrade targets, so the result can sit below the
                // requested tier.
                if (unit.UpgradeTargets == null || unit.UpgradeTargets.Length == 0) break;
                unit = unit.UpgradeTargets.GetRandomElement();
            }
            // One troop of the reached type joins the noble's party, for example tier 2 giving a
            // second-step upgrade.
            noble.PartyBelongedTo.AddElementToMemberRoster(unit, 1, false);
            // Returning false makes Harmony skip the game's original method, so only this troop is
            // given.
            return false;
        }
    }
}
