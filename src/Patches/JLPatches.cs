/*
 * Replaces the game's volunteer and garrison logic with Harmony patches built around per-notable
 * pools of peasant (pesants) and noble recruits held in Jab.Nov, with culture-specific troop
 * choices taken from Jab.CD. UpdateVolunteersOfNotables refills the pools,
 * NumberOfVolunteersCanBeRecruitedFrom sums them, and DailyGarrisonAdjustment uses that sum to
 * roll for a notable to draw one garrison recruit from. GetRecruitActionsForParty hands NPC
 * recruits to private game methods through reflection. Each bool prefix returns false so the
 * game's own method is skipped, while the tutorial hooks only seed a pool and clear tutorial units
 * around the original.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using StoryMode.Behaviors;
using JusAdBellum.CultureUnitLists;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using StoryMode;
using JusAdBellum.Extensions;

namespace JusAdBellum.Patches
{
    [HarmonyPatch(typeof(Helpers.SettlementHelper))]
    public class SettlementHelpersPatch
    {
        /// <summary>
        /// Sets __result to the volunteer count of the settlement's notables and returns false so
        /// the game's method never runs. Nobles count only when the hero shares the settlement's
        /// culture and Jab.CD allows NPC noble recruitment; peasants always count. A negative
        /// wageLimit, the default -1, disables the wage filter; otherwise a group counts only if
        /// its wage is strictly below the limit. The wage test does not depend on the notable, so
        /// each loop counts either every notable's pool or none.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("NumberOfVolunteersCanBeRecruitedFrom")]
        static private bool NumberOfVolunteersCanBeRecruitedFromPatch(Hero hero, Settlement settlement, ref int __result, int wageLimit = -1)
        {
            var ret = 0;
            var sameCulture = hero.Culture == settlement.Culture;
            var canRecruitNobles = Jab.CD[hero.Culture].CanNPCRecruitNobleUnits(hero, settlement.Culture);
            if (sameCulture && canRecruitNobles)
            {
                foreach (var notable in settlement.Notables)
                {
                    if (wageLimit < 0 || Campaign.Current.Models.PartyWageModel.GetCharacterWage(Jab.CD[settlement.Culture].GetUnitFromTier(UnitType.NobleUnit).Tier) < wageLimit)
                        ret += Jab.Nov[notable].nobles;
                }
            }

            foreach (var notable in settlement.Notables)
            {
                if (wageLimit < 0 || Campaign.Current.Models.PartyWageModel.GetCharacterWage(4) < wageLimit)
                    ret += Jab.Nov[notable].pesants;
            }

            __result = ret;
            return false;
        }

    }
    [HarmonyPatch(typeof(Town))]
    public class TownPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("DailyGarrisonAdjustment")]
        static private bool DailyGarrisonAdjustmentPatch(Town __instance)
        {

            // A town without a garrison is left to the game's own adjustment.
            if (__instance.GarrisonParty == null)
                return true;
            // DesertOneTroopFromGarrison is private, so it is reached through reflection. If the
            // name is not found, desertOneTroopFromGarrison is null and the Invoke calls throw.
            var desertOneTroopFromGarrison = typeof(Town).GetMethod("DesertOneTroopFromGarrison", BindingFlags.NonPublic | BindingFlags.Instance);



            // This is the wage room left for auto-recruitment. An unlimited wage is treated as
            // 10000.
            int wageLimit = !__instance.GarrisonParty.UnlimitedWage ? __instance.GarrisonParty.PaymentLimit - __instance.GarrisonParty.TotalWage : 10000;
            // GarrisonChange includes the auto-recruitment part; subtracting it leaves the change
            // applied directly here, while the auto part is handled by the notable roll below. For
            // example, GarrisonChange 5 with 2 from auto-recruitment gives 3, and with 99 of 100
            // places filled the clamp below cuts it to 1.
            int garrisonChange = __instance.GarrisonParty.CurrentSettlement.Town.GarrisonChange;
            int autoRecruitmentChange = __instance.GarrisonParty.CurrentSettlement.Town.GarrisonChangeAutoRecruitment;
            garrisonChange -= autoRecruitmentChange;
            int partySizeLimit = __instance.GarrisonParty.Party.PartySizeLimit;
            if (garrisonChange > 0 && garrisonChange > partySizeLimit - __instance.GarrisonParty.Party.NumberOfAllMembers)
            {
                garrisonChange = partySizeLimit - __instance.GarrisonParty.Party.NumberOfAllMembers;
            }

            if (garrisonChange < 0)
            {
                // Math.Abs is evaluated on every pass, but garrisonChange stays the same, so this
                // runs |garrisonChange| times. A roster that is already empty just skips the
                // remaining passes.
                for (var i = 0; i < Math.Abs(garrisonChange); i++)
                {
                    if (__instance.GarrisonParty.MemberRoster.TotalManCount > 0)
                    {
                        desertOneTroopFromGarrison.Invoke(__instance, new object[] { });
                        JL.LogAI($"Deserted one troop form garnison {__instance.Name}");

                    }
                }
            }
            else if (garrisonChange > 0)
            {
                // All added troops are one type, the recruit Jab.CD gives for the garrison
                // faction's culture, added in a single call, and no recruitment expense is charged
                // for them here, unlike the auto-recruited troop below.
                __instance.GarrisonParty.MemberRoster.AddToCounts(Jab.CD[__instance.GarrisonParty.MapFaction.Culture].GetRecruitForTown(), garrisonChange, false, 0, 0, true, -1);
            }

            // Auto-recruitment adds at most one troop per call. volunteerCount sums the volunteers
            // of the town and of each normal bound village under the remaining wage room, with the
            // owner clan leader's culture used for the noble check.
            if (autoRecruitmentChange > 0)
            {
                var clanLeader = __instance.GarrisonParty.CurrentSettlement.OwnerClan.Leader;
                int volunteerCount = Helpers.SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(clanLeader, __instance.GarrisonParty.CurrentSettlement, wageLimit);
                foreach (Village village in __instance.GarrisonParty.CurrentSettlement.BoundVillages)
                {
                    if (village.VillageState == Village.VillageStates.Normal)
                    {
                        volunteerCount += Helpers.SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(clanLeader, village.Settlement, wageLimit);
                    }
                }
                // This picks a random point in [0, volunteerCount). Each notable then uses up one
                // unit of it in turn. For example, volunteerCount = 12 with a random value of 0.25
                // gives 3, so the third notable visited is picked. When volunteerCount is 0 nobody
                // is picked.
                float roll = MBRandom.RandomFloat * volunteerCount;
                // Each notable, whatever its pool size, consumes one unit of the roll, so if the
                // roll exceeds the number of notables in the town and its normal villages, nobody
                // is picked and nothing is added.
                foreach (Hero notable in __instance.GarrisonParty.CurrentSettlement.Notables)
                {
                    if (roll <= 0f)
                    {
                        break;
                    }
                    roll -= 1f;

                    if (roll <= 0f)
                    {
                        CharacterObject characterObject;
                        // A picked notable with an empty peasant pool ends the search without a
                        // recruit, and nobles are never drawn here. On success the troop's
                        // recruitment cost is added to the owning clan's AutoRecruitmentExpenses
                        // and the pool shrinks by one.
                        if (Jab.Nov[notable].pesants > 0)
                        {
                            characterObject = Jab.CD[notable.Culture].GetRecruitForTown();
                            __instance.GarrisonParty.MemberRoster.AddToCounts(characterObject, 1, false, 0, 0, true, -1);
                            clanLeader.Clan.AutoRecruitmentExpenses += Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(characterObject, clanLeader, false);
                            Jab.Nov[notable].pesants--;
                            JL.LogAI($"Added one troop to garnison {__instance.Name}, notable: {notable.Name}, pesants: {Jab.Nov[notable].pesants}");

                        }
                        break;
                    }

                }

                // A roll still above zero carries on through the bound villages in order, skipping
                // villages not in the Normal state, just as they were skipped when volunteerCount
                // was summed.
                if (roll > 0f)
                {
                    foreach (Village village in __instance.GarrisonParty.CurrentSettlement.BoundVillages)
                    {
                        if (roll <= 0f)
                        {
                            break;
                        }
                        if (village.VillageState == Village.VillageStates.Normal)
                        {
                            foreach (Hero villageNotable in village.Settlement.Notables)
                            {
                                if (roll <= 0f)
                                {
                                    break;
                                }
                                roll -= 1f;
                                if (roll <= 0f)
                                {
                                    CharacterObject characterObject;
                                    if (Jab.Nov[villageNotable].pesants > 0)
                                    {
                                        characterObject = Jab.CD[villageNotable.Culture].GetRecruitForTown();
                                        __instance.GarrisonParty.MemberRoster.AddToCounts(characterObject, 1, false, 0, 0, true, -1);
                                        clanLeader.Clan.AutoRecruitmentExpenses += Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(characterObject, clanLeader, false);
                                        Jab.Nov[villageNotable].pesants--;
                                        JL.LogAI($"Added one troop to garnison {__instance.Name}, notable: {villageNotable.Name}, pesants: {Jab.Nov[villageNotable].pesants}");
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (__instance.GarrisonParty.Party.NumberOfAllMembers > partySizeLimit)
            {
                // Of the members above the size limit, a fifth desert, with
                // MBRandom.RoundRandomized turning the fraction into a whole count: 110 members
                // against a limit of 100 gives 2, while 103 gives 0.6, so 0 or 1.
                int deserters = MBRandom.RoundRandomized((__instance.GarrisonParty.Party.NumberOfAllMembers - partySizeLimit) * 0.2f);
                for (int k = 0; k < deserters; k++)
                {
                    desertOneTroopFromGarrison.Invoke(__instance, new object[] { });
                    JL.LogAI($"Deserted one troop form garnison {__instance.Name}");
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(RecruitmentCampaignBehavior))]
    public class RecruitmentCampaignBehaviorPatch
    {
        /// <summary>
        /// Refills the pools of each recruit-capable notable in towns not in a rebellious state and
        /// in villages whose bound town is not, then returns false so the game's refill never runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("UpdateVolunteersOfNotables")]
        static private bool UpdateVolunteersOfNotablesPrefix(bool initialRunning = false)
        {

            JL.LogUR("Next recruitment started");
            foreach (Settlement settlement in Campaign.Current.Settlements)
            {
                if ((settlement.IsTown && !settlement.Town.InRebelliousState) || (settlement.IsVillage && !settlement.Village.Bound.Town.InRebelliousState))
                {
                    foreach (Hero notable in settlement.Notables)
                    {
                        if (notable.CanHaveRecruits)
                        {
                            JL.LogUR($"settlement: {settlement.Name} notable: {notable.Name}");
                            // maxProd is a random threshold in [0, 2): 0.5 plus up to 2 wraps past
                            // 2, so a roll of 0.9 gives 2.3 % 2 = 0.3 and a roll of 0.2 gives 0.9.
                            // A low threshold lets more slots fill.
                            float maxProd = (0.5f + MBRandom.RandomFloat * 2f) % 2;
                            // Noble recruits are possible only for notables whose basic volunteer,
                            // as the game's production model reports it, is their culture's elite
                            // basic troop.
                            bool canHaveNobles = (Campaign.Current.Models.VolunteerProductionModel.GetBasicVolunteer(notable) == notable.Culture.EliteBasicTroop);
                            JL.LogUR($"canHaveNobles: {canHaveNobles}, max production: {maxProd}");
                            float probabilityFactor = 0f;
                            int i = 0;
                            {
                                i = Jab.Nov[notable].pesants;
                                // Each new slot, starting from the current pool, is filled while
                                // its probability reaches maxProd, until the pool reaches
                                // MAX_PESANT_RECRUITS. The pool never shrinks in this step.
                                for (; i < Jab.MAX_PESANT_RECRUITS; i++)
                                {
                                    // The pool index passed to the production model is capped at
                                    // 5, so every index above 5 is asked with 5 and gets the same
                                    // probability.
                                    int iLimited = i > 5 ? 5 : i;
                                    probabilityFactor = Campaign.Current.Models.VolunteerProductionModel.GetDailyVolunteerProductionProbability(notable, iLimited, settlement);
                                    JL.LogUR($"probability factor: {probabilityFactor}");
                                    if (probabilityFactor < maxProd)
                                    {
                                        break;
                                    }
                                }
                                Jab.Nov[notable].pesants = i;
                                JL.LogUR($"added {i} pesants, current number {Jab.Nov[notable].pesants}");
                                // Nobles grow only after the peasant pool ends above 1. Each
                                // further noble slot fills unless its roll is under 0.2: from 0
                                // nobles, rolls of 0.5 then 0.1 leave 1 noble.
                                if ((canHaveNobles && (Jab.Nov[notable].nobles < Jab.MAX_NOBLE_RECRUITS) && (i > 1)))
                                {
                                    i = Jab.Nov[notable].nobles;
                                    for (; i < Jab.MAX_NOBLE_RECRUITS; i++)
                                    {
                                        if (MBRandom.RandomFloat < 0.2f) // nobles spread
                                            break;
                                    }
                                    Jab.Nov[notable].nobles = i;
                                    JL.LogUR($"added noble: {Jab.Nov[notable].nobles}");
                                }
                            }

                        }
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Fills an NPC party from the settlement's recruit-capable notables while it has free
        /// places, then returns false to skip the game's version. freeSlots is shared across
        /// notables, so once it reaches 0, later notables recruit nobody.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("GetRecruitActionsForParty")]
        static private bool GetRecruitActionsForPartyPatch(RecruitmentCampaignBehavior __instance, MobileParty mobileParty, Settlement settlement, float probabilityMulticator = 1f)
        {
            // The check below lets recruiting go ahead while the party is not full.
            int freeSlots = mobileParty.LimitedPartySize - mobileParty.Party.NumberOfAllMembers;
            if ((mobileParty.Party.NumberOfAllMembers + 0.5f) / mobileParty.LimitedPartySize <= 1f)
            {
                foreach (Hero hero in settlement.Notables)
                {
                    if (hero.CanHaveRecruits)
                    {
                        JL.LogAI($"NPC {mobileParty.LeaderHero?.Name} start recruit from notable: {hero.Name}, pesants at start: {Jab.Nov[hero].pesants}, nobles at start: {Jab.Nov[hero].nobles}");
                        // Each notable gets its own cap, drawn by MBRandom.RandomInt from
                        // MAX_PESANT_RECRUITS - 2 up to MAX_PESANT_RECRUITS; a recruit happens
                        // only while a fresh roll is below probabilityMulticator and the cap is
                        // not used up.
                        var maxRecruits = MBRandom.RandomInt(Jab.MAX_PESANT_RECRUITS - 2, Jab.MAX_PESANT_RECRUITS);
                        while (freeSlots > 0)
                        {
                            float roll = MBRandom.RandomFloat;
                            if (roll < probabilityMulticator && maxRecruits > 0)
                            {
                                maxRecruits--;
                                CharacterObject recruitForNPCParty = Jab.CD[hero.Culture].GetRecruitForNPCParty(mobileParty, hero, settlement.IsTown);
                                // A null recruit stops recruiting from this notable without using
                                // a free slot.
                                if (recruitForNPCParty != null)
                                {
                                    // Garrisons and other parties go through different private
                                    // methods of RecruitmentCampaignBehavior, looked up by name on
                                    // each recruit and called with the party, troop, notable and
                                    // 0.
                                    if (!mobileParty.IsGarrison)
                                    {
                                        typeof(RecruitmentCampaignBehavior).GetMethod("GetRecruitVolunteerFromIndividual",
                                            BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[]
                                            {
                                            mobileParty,
                                            recruitForNPCParty,
                                            hero,
                                            0
                                            });
                                    }
                                    else
                                    {
                                        typeof(RecruitmentCampaignBehavior).GetMethod("GetRecruitVolunteerFromIndividualToGarrison",
                                            BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[]
                                            {
                                    mobileParty,
                                    recruitForNPCParty,
                                    hero,
                                    0
                                            });

                                    }
                                    freeSlots--;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        JL.LogAI($"NPC {mobileParty.LeaderHero?.Name} recruited from notable: {hero.Name}, pesants left: {Jab.Nov[hero].pesants}, nobles left: {Jab.Nov[hero].nobles}");
                    }
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(TutorialPhaseCampaignBehavior))]
    public class StoryModePatches
    {
        /// <summary>
        /// A void prefix cannot skip the original, so the tutorial's recruit consequence still runs
        /// after the current settlement's first notable gets a full peasant pool and the culture's
        /// tutorial units are prepared. First throws if the settlement has no notables.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("storymode_recruit_volunteers_on_consequence")]
        static private void PrepareRecruitOptionForTutorialPatch()
        {
            // Log returns early for JLT.TutorialPatches, so this message and the one in the
            // postfix are never written.
            JL.Log(JLT.TutorialPatches, $"PrepareRecruitOptionForTutorialPrefix");
            var hero = Settlement.CurrentSettlement.Notables.First();
            Jab.Nov[hero].pesants = Jab.MAX_PESANT_RECRUITS;
            Jab.CD[Settlement.CurrentSettlement.Culture].PrepareTutorialUnits();
        }
        /// <summary>
        /// After the tutorial ends, the village found by its string id has its culture's tutorial
        /// units cleared, and every VolunteerTypes slot of its first notable is set to null.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("OnStoryModeTutorialEnded")]
        static private void OnStoryModeTutorialEndedPostfix()
        {
            var village = Settlement.Find("village_ES3_2");
            Jab.CD[village.Culture].ClearTutorialUnits();
            var hero = village.Notables.First();
            for (int i = 0; i < hero.VolunteerTypes.Length; i++)
            {
                hero.VolunteerTypes[i] = null;
            }
            JL.Log(JLT.TutorialPatches, $"OnStoryModeTutorialEndedPostfix");
        }
    }

}
