// A stand-in for the game's API: the campaign behaviours and helpers whose methods the mod patches,
// with plain versions of the game's own bodies. It is not the game; it does the game's part so the
// mod's code can run.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Localization;

namespace Helpers
{
    public static class SettlementHelper
    {
        /// <summary>
        /// The game's count: the troops in the notables' volunteer slots that the wage limit allows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int NumberOfVolunteersCanBeRecruitedFrom(Hero hero, Settlement settlement, int wageLimit = -1)
        {
            return settlement.Notables.Sum(n => n.VolunteerTypes.Count(v => v != null && (wageLimit < 0 || Campaign.Current.Models.PartyWageModel.GetCharacterWage(v.Tier) < wageLimit)));
        }
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors
{
    public class RecruitmentCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// The game's daily update: each empty volunteer slot takes the notable's basic volunteer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVolunteersOfNotables(bool initialRunning = false)
        {
            foreach (Hero notable in Campaign.Current.Settlements.SelectMany(s => s.Notables))
                for (int i = 0; i < notable.VolunteerTypes.Length; i++)
                    notable.VolunteerTypes[i] ??= Campaign.Current.Models.VolunteerProductionModel.GetBasicVolunteer(notable);
        }

        /// <summary>
        /// A party that enters a settlement recruits there.
        /// </summary>
        public void OnSettlementEntered(MobileParty mobileParty, Settlement settlement)
        {
            mobileParty.CurrentSettlement = settlement;
            GetRecruitActionsForParty(mobileParty, settlement);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetRecruitActionsForParty(MobileParty mobileParty, Settlement settlement, float probabilityMulticator = 1f)
        {
            foreach (Hero notable in settlement.Notables)
                for (int i = 0; i < notable.VolunteerTypes.Length; i++)
                    if (notable.VolunteerTypes[i] != null && mobileParty.Party.NumberOfAllMembers < mobileParty.LimitedPartySize)
                        GetRecruitVolunteerFromIndividual(mobileParty, notable.VolunteerTypes[i], notable, i);
        }

        private void GetRecruitVolunteerFromIndividual(MobileParty side1Party, CharacterObject subject, Hero individual, int bitCode)
        {
            side1Party.MemberRoster.AddToCounts(subject, 1);
            individual.VolunteerTypes[bitCode] = null;
        }

        private void GetRecruitVolunteerFromIndividualToGarrison(MobileParty side1Party, CharacterObject subject, Hero individual, int bitCode)
        {
            GetRecruitVolunteerFromIndividual(side1Party, subject, individual, bitCode);
        }
    }

    public class CraftingCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// The reward of a crafting order: a troop for the noble's party.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveTroopToNobleAtWeaponTier(int tier, Hero noble)
        {
            noble.PartyBelongedTo.AddElementToMemberRoster(noble.Culture.BasicTroop, 1);
        }
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns
{
    public class PlayerTownVisitCampaignBehavior : CampaignBehaviorBase
    {
        private Dictionary<string, CampaignTime> _villageLastHostileActionTimeDictionary = new Dictionary<string, CampaignTime>();

        /// <summary>
        /// The main party in a village takes the menu's force-volunteers option: its condition, and
        /// when that enables it, an encounter that forces volunteers and the option's consequence.
        /// </summary>
        public MenuCallbackArgs ForceVolunteers(Settlement village)
        {
            MobileParty.MainParty.CurrentSettlement = village;
            var args = new MenuCallbackArgs();
            game_menu_village_hostile_action_force_volunteers_condition(args);
            if (args.IsEnabled)
            {
                PlayerEncounter.Start();
                PlayerEncounter.Current.ForceVolunteers = true;
                village_force_volunteers_ended_successfully_on_consequence(args);
            }
            return args;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool game_menu_village_hostile_action_force_volunteers_condition(MenuCallbackArgs args)
        {
            if (!Settlement.CurrentSettlement.Notables.Any(n => n.VolunteerTypes.Any(v => v != null)))
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject("{=7Bgs5A16}There are no recruits right now.");
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void village_force_volunteers_ended_successfully_on_consequence(MenuCallbackArgs args)
        {
            TroopRoster roster = TroopRoster.CreateDummyTroopRoster();
            Settlement.CurrentSettlement.TakeVolunteers(roster);
            _villageLastHostileActionTimeDictionary[Settlement.CurrentSettlement.StringId] = CampaignTime.Now;
            PartyScreenManager.OpenScreenAsLoot(roster, TroopRoster.CreateDummyTroopRoster(), Settlement.CurrentSettlement.Name, roster.TotalManCount);
            PlayerEncounter.Current.FinalizeBattle();
        }
    }
}

namespace StoryMode.Behaviors
{
    public class TutorialPhaseCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// The tutorial village's recruit option opens the recruit screen, where the player takes the
        /// troops in the notables' volunteer slots.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void storymode_recruit_volunteers_on_consequence(MenuCallbackArgs args)
        {
            Settlement.CurrentSettlement.TakeVolunteers(MobileParty.MainParty.MemberRoster);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStoryModeTutorialEnded()
        {
        }
    }
}
