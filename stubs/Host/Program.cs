// The host: a stand-in for the game's launcher. It loads the module as the game does, starts a campaign
// on a world file, then runs one command a line from standard input through the stand-in's game flows.
using Helpers;
using StoryMode.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

string world = BasePath.Name + "world.xml";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--seed")
        MBRandom.Random = new Random(int.Parse(args[++i]));
    else
        world = args[i];
}
TaleWorlds.MountAndBlade.Module.LoadModule("JusAdBellum");
Campaign.Start(world);

T Get<T>(string id) where T : MBObjectBase => MBObjectManager.Instance.GetObject<T>(id) ?? throw new ArgumentException("no such object: " + id);
void Roster(MobileParty party) => Console.WriteLine($"{party} roster: {party.MemberRoster}");
void TutorialSlots() => Console.WriteLine("tutorial notable's slots: " + string.Join(", ", Settlement.Find("village_ES3_2").Notables.First().VolunteerTypes.Select(v => v?.StringId ?? "-")));

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Split('#')[0].Trim();
    if (line.Length == 0)
        continue;
    Console.WriteLine("> " + line);
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (Campaign.Current == null && w[0] != "load")
            Campaign.Start(world);
        switch (w[0])
        {
            case "day":
                for (int d = w.Length > 1 ? int.Parse(w[1]) : 1; d > 0; d--)
                    Campaign.Current.DailyTick();
                foreach (Settlement town in Campaign.Current.Settlements.Where(s => s.IsTown))
                    Console.WriteLine($"day {Campaign.Current.Day}: {town} garrison: {town.Town.GarrisonParty.MemberRoster}; {town.OwnerClan} auto-recruitment expenses: {town.OwnerClan.AutoRecruitmentExpenses}");
                break;
            case "count":
                Console.WriteLine("volunteers: " + SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(Get<Hero>(w[1]), Get<Settlement>(w[2]), w.Length > 3 ? int.Parse(w[3]) : -1));
                break;
            case "visit":
                Campaign.Current.GetCampaignBehavior<RecruitmentCampaignBehavior>().OnSettlementEntered(Get<MobileParty>(w[1]), Get<Settlement>(w[2]));
                Roster(Get<MobileParty>(w[1]));
                break;
            case "force":
                var townVisit = Campaign.Current.GetCampaignBehavior<PlayerTownVisitCampaignBehavior>();
                MenuCallbackArgs option = townVisit.ForceVolunteers(Get<Settlement>(w[1]));
                var hostileActions = (Dictionary<string, CampaignTime>)typeof(PlayerTownVisitCampaignBehavior).GetField("_villageLastHostileActionTimeDictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(townVisit);
                Console.WriteLine($"force volunteers enabled: {option.IsEnabled}, tooltip: {option.Tooltip}; menu: {GameMenu.CurrentMenuId}; encounter open: {PlayerEncounter.Current != null}; last hostile action: {(hostileActions.TryGetValue(w[1], out CampaignTime time) ? time : "none")}");
                Roster(MobileParty.MainParty);
                break;
            case "craft":
                Campaign.Current.GetCampaignBehavior<CraftingCampaignBehavior>().GiveTroopToNobleAtWeaponTier(int.Parse(w[2]), Get<Hero>(w[1]));
                Roster(Get<Hero>(w[1]).PartyBelongedTo);
                break;
            case "tutorial":
                MobileParty.MainParty.CurrentSettlement = Settlement.Find("village_ES3_2");
                Campaign.Current.GetCampaignBehavior<TutorialPhaseCampaignBehavior>().storymode_recruit_volunteers_on_consequence(new MenuCallbackArgs());
                Roster(MobileParty.MainParty);
                TutorialSlots();
                break;
            case "tutorial-end":
                Campaign.Current.GetCampaignBehavior<TutorialPhaseCampaignBehavior>().OnStoryModeTutorialEnded();
                Roster(MobileParty.MainParty);
                TutorialSlots();
                break;
            case "save":
                Campaign.Current.Save(w[1]);
                Console.WriteLine("saved to " + w[1]);
                break;
            case "load":
                if (Campaign.Current != null)
                    Campaign.End();
                Campaign.Start(world, w[1]);
                Console.WriteLine("loaded " + w[1] + " into a new campaign");
                break;
            case "end":
                Campaign.End();
                Console.WriteLine("campaign ended");
                break;
            default:
                Console.WriteLine(CommandLineFunctionality.CallFunction(line));
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + (e.InnerException ?? e).Message);
    }
}
