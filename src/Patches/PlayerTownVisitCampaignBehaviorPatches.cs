/*
 * Reworks forcing volunteers from a village around the per-notable recruit counts kept in Jab.Nov.
 * A postfix on the option's condition turns the option back on when the game disabled it for lack
 * of recruits but a notable still has peasants or nobles. A prefix on the success consequence
 * replaces the game's handling. It draws troops from those counts and records the raid time in the
 * behavior's private dictionary through reflection. It then shows the recruits on the loot screen
 * and ends the encounter.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;

namespace JusAdBellum.Patches
{
    [HarmonyPatch(typeof(PlayerTownVisitCampaignBehavior))]
    public class PlayerTownVisitCampaignBehaviorPatches
    {
        [HarmonyPostfix] [HarmonyPatch("game_menu_village_hostile_action_force_volunteers_condition")]
        private static void game_menu_village_hostile_action_force_volunteers_condition_patch(MenuCallbackArgs args)
        {
            // Acts only when the game disabled the option with this exact localized no-recruits
            // tooltip.
            if (args.Tooltip != null && args.Tooltip.Equals("{=7Bgs5A16}There are no recruits right now."))
            {
                bool notableHasRecruits = false;
                foreach(Hero n in MobileParty.MainParty.CurrentSettlement.Notables)
                {
                    // Re-enables the option when a notable still has peasant or noble recruits.
                    if (Jab.Nov[n].pesants > 0 || Jab.Nov[n].nobles > 0)
                    {
                        notableHasRecruits = true;
                        break;
                    }
                }
                if(notableHasRecruits)
                {
                    args.IsEnabled = true;
                    // Clearing the tooltip removes the disabled reason shown to the player.
                    args.Tooltip = null;
                }
            }
        }

        [HarmonyPrefix] [HarmonyPatch("village_force_volunteers_ended_successfully_on_consequence")]
        private static bool village_force_volunteers_ended_successfully_on_consequence_patch(MenuCallbackArgs args, PlayerTownVisitCampaignBehavior __instance)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.Leave;
            GameMenu.SwitchToMenu("village");
            TroopRoster recruitsTroopRoster = TroopRoster.CreateDummyTroopRoster();

            Dictionary<string, CampaignTime> _villageLastHostileActionTimeDictionary;
            
            // The last-hostile-action dictionary is a private instance field, so it is read by
            // reflection from this behavior.
            var fieldInfo = typeof(PlayerTownVisitCampaignBehavior).GetField("_villageLastHostileActionTimeDictionary", 
                BindingFlags.Instance | BindingFlags.NonPublic);
            
            _villageLastHostileActionTimeDictionary = (Dictionary<string, CampaignTime>)fieldInfo.GetValue(__instance);
            
            foreach (Hero notable in MobileParty.MainParty.CurrentSettlement.Notables)
            {
                int nNobles = Jab.Nov[notable].nobles;
                // Three troops per notable, but every noble is taken first, so peasants fill only
                // what remains. Example: 1 noble and 5 peasants gives 1 noble unit and 2 peasants;
                // 4 nobles leave the count at -1 and take no peasants.
                int nReinforsments = 3;

                for(int i = 0; i < nNobles; i++)
                {
                    recruitsTroopRoster.AddToCounts(
                    Jab.CD[notable.Culture].GetUnitFromTier(JusAdBellum.CultureUnitLists.UnitType.NobleUnit),
                    1);
                    // Decrementing the stored counts keeps these recruits from being offered
                    // again.
                    Jab.Nov[notable].nobles--;
                    nReinforsments--;
                }
                
                while (nReinforsments > 0 && Jab.Nov[notable].pesants > 0)
                {
                    recruitsTroopRoster.AddToCounts(
                    Jab.CD[notable.Culture].GetUnitFromTier(JusAdBellum.CultureUnitLists.UnitType.Unit2),
                    1);
                    Jab.Nov[notable].pesants--;
                    nReinforsments--;
                }
            }
            // Stamps now as this village's last hostile action, adding or overwriting its entry.
            if (!_villageLastHostileActionTimeDictionary.ContainsKey(Settlement.CurrentSettlement.StringId))
            {
                _villageLastHostileActionTimeDictionary.Add(Settlement.CurrentSettlement.StringId, CampaignTime.Now);
            }
            else
            {
                _villageLastHostileActionTimeDictionary[Settlement.CurrentSettlement.StringId] = CampaignTime.Now;
            }

            fieldInfo.SetValue(__instance, _villageLastHostileActionTimeDictionary);

            PartyScreenManager.OpenScreenAsLoot(recruitsTroopRoster, TroopRoster.CreateDummyTroopRoster(), 
                MobileParty.MainParty.CurrentSettlement.Name, recruitsTroopRoster.TotalManCount, null);
            // Clears the force-volunteers flag before finalizing the encounter; returning false
            // skips the game's own consequence.
            PlayerEncounter.Current.ForceVolunteers = false;
            PlayerEncounter.Current.FinalizeBattle();
            return false;
        }
    }
}
