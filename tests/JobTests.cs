using HarmonyLib;
using Helpers;
using JusAdBellum.CultureUnitLists;
using StoryMode.Behaviors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JusAdBellum.Tests
{
    /// <summary>
    /// Loads the module once, as the game does, and starts seeded campaigns on the stand-in's world.
    /// </summary>
    static class TestGame
    {
        public static readonly string World = BasePath.Name + "world.xml";
        /// <summary>
        /// The static constructor seeds this file with an "old session" marker, so a test can check
        /// that loading the module rewrote it.
        /// </summary>
        public static readonly string LogFile = BasePath.Name + "Modules/JusAdBellum/LoggingLoggerLoggedLog.log";

        /// <summary>
        /// Runs once, on the first use of TestGame. The marker is written before LoadModule, so
        /// whatever LoadModule does to the log file is visible afterwards.
        /// </summary>
        static TestGame()
        {
            File.WriteAllText(LogFile, "old session\n");
            TaleWorlds.MountAndBlade.Module.LoadModule("JusAdBellum");
        }

        /// <summary>
        /// MBRandom is replaced before Campaign.Start, so the random draws made while the campaign
        /// starts repeat for the same seed; the default seed of 1 makes every plain Start
        /// identical.
        /// </summary>
        public static void Start(int seed = 1)
        {
            if (Campaign.Current != null)
                Campaign.End();
            MBRandom.Random = new Random(seed);
            Campaign.Start(World);
        }

        /// <summary>
        /// Hands back whatever GetObject gives for an unknown id; unlike the host's helper, it does
        /// not throw.
        /// </summary>
        public static T Get<T>(string id) where T : MBObjectBase => MBObjectManager.Instance.GetObject<T>(id);

        /// <summary>
        /// GetValueOrDefault gives 0 when the troop is not in the roster, so an absent troop counts
        /// as zero rather than failing.
        /// </summary>
        public static int Count(MobileParty party, string troop) => party.MemberRoster.Troops.GetValueOrDefault(Get<CharacterObject>(troop));

        /// <summary>
        /// A missing log file reads as an empty string.
        /// </summary>
        public static string Log() => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

        /// <summary>
        /// Runs the action and gives back what it printed on the screen; the log goes back to the file.
        /// </summary>
        public static string Screen(Action action)
        {
            TextWriter stdout = Console.Out;
            var screen = new StringWriter();
            Console.SetOut(screen);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(stdout);
                CommandLineFunctionality.CallFunction("jas.routeLogs TO_FILE");
            }
            return screen.ToString();
        }
    }

    public class JobTests
    {
        /// <summary>
        /// Looks up the running campaign's behavior instance, so it must be called after
        /// TestGame.Start.
        /// </summary>
        private static T Behavior<T>() => Campaign.Current.GetCampaignBehavior<T>();

        [Fact]
        public void ModuleLoadDeletesTheOldLogRoutesHarmonysLogAndAppliesEveryPatch()
        {
            TestGame.Start();
            Assert.DoesNotContain("old session", TestGame.Log());
            Assert.Equal(TestGame.LogFile, Environment.GetEnvironmentVariable("HARMONY_LOG_FILE"));
            // Only patches owned by the mod's Harmony id are kept, so patches from other owners
            // cannot change the list.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("mod.bannerlord.jus_ad_bellum")).Select(m => m.Name);
            // Ten names are expected, in ordinal order, where capitalised method names sort before
            // the lowercase menu and property names. Adding or dropping any patch fails this
            // equality.
            Assert.Equal(new[] { "DailyGarrisonAdjustment", "GetRecruitActionsForParty", "GiveTroopToNobleAtWeaponTier", "NumberOfVolunteersCanBeRecruitedFrom", "OnStoryModeTutorialEnded", "UpdateVolunteersOfNotables",
                "game_menu_village_hostile_action_force_volunteers_condition", "set_StayingInSettlement", "storymode_recruit_volunteers_on_consequence", "village_force_volunteers_ended_successfully_on_consequence" },
                patched.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void CampaignStartGivesEveryNotableAPoolAndBuildsEveryDescriptor()
        {
            TestGame.Start();
            List<Hero> notables = MBObjectManager.Instance.GetObjectTypeList<Hero>().Where(h => h.IsNotable).ToList();
            Assert.Equal(notables.OrderBy(h => h.StringId), Jab.Nov.Keys.OrderBy(h => h.StringId));
            Assert.All(Jab.Nov.Values, v => Assert.Equal("8  |  0", v.ToString()));
            Assert.Equal(new[] { "Empire", "Sturgia", "Aserai", "Vlandia", "Battania", "Khuzait" }, Jab.CD.Values.Select(d => d.CultureName));
            // For each culture, the descriptor's noble unit must be that culture's elite basic
            // troop.
            Assert.All(Jab.CD, d => Assert.Equal(d.Key.EliteBasicTroop, d.Value.GetUnitFromTier(UnitType.NobleUnit)));
        }

        [Fact]
        public void DailyGrowthFillsPoolsAndNoblesOnlyForEliteNotablesOutsideRebellion()
        {
            // Day one checks that nothing grows: after emptying every pool and marking town_E1
            // rebellious, one tick leaves all pools at 0 | 0. Ten calm days then check growth. The
            // hero with zero power stays empty while every other pool gains between 1 and
            // MAX_PESANT_RECRUITS peasants. Of the three notables checked, only notable_olvia
            // fills its nobles, and it fills them to MAX_NOBLE_RECRUITS.
            TestGame.Start();
            Hero powerless = TestGame.Get<Hero>("notable_town_2");
            powerless.Power = 0;
            foreach (Volunteers pool in Jab.Nov.Values)
                pool.pesants = 0;
            Town town = Settlement.Find("town_E1").Town;
            town.InRebelliousState = true;
            Campaign.Current.DailyTick();
            Assert.All(Jab.Nov.Values, v => Assert.Equal("0  |  0", v.ToString()));

            town.InRebelliousState = false;
            for (int day = 0; day < 10; day++)
                Campaign.Current.DailyTick();
            Assert.All(Jab.Nov.Where(n => n.Key != powerless), n => Assert.InRange(n.Value.pesants, 1, Jab.MAX_PESANT_RECRUITS));
            Assert.Equal(0, Jab.Nov[powerless].pesants);
            Assert.Equal(Jab.MAX_NOBLE_RECRUITS, Jab.Nov[TestGame.Get<Hero>("notable_olvia")].nobles);
            Assert.Equal(0, Jab.Nov[TestGame.Get<Hero>("notable_pella")].nobles);
            Assert.Equal(0, Jab.Nov[TestGame.Get<Hero>("notable_town_1")].nobles);
        }

        [Fact]
        public void VolunteerCountAddsNoblesForTheSameCultureAndAppliesTheWageLimit()
        {
            TestGame.Start();
            Settlement olvia = Settlement.Find("village_E1_1");
            // Olvia's notable starts with 8 peasants, so with these 3 nobles lord_empire_6 sees 8
            // + 3 = 11. lord_empire_3 shares the culture but still sees only the 8 peasants, and
            // so does the Sturgian lord. With the wage limit of 15, every peasant at wage 20 is
            // over the limit and every noble at wage 10 is within it, leaving 3.
            Jab.Nov[olvia.Notables[0]].nobles = 3;
            Assert.Equal(11, SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(TestGame.Get<Hero>("lord_empire_6"), olvia));
            Assert.Equal(8, SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(TestGame.Get<Hero>("lord_empire_3"), olvia));
            Assert.Equal(8, SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(TestGame.Get<Hero>("lord_sturgia_6"), olvia));
            // Peasants are priced as tier 4 (wage 20), the noble troop as its own tier 2 (wage 10).
            Assert.Equal(3, SettlementHelper.NumberOfVolunteersCanBeRecruitedFrom(TestGame.Get<Hero>("lord_empire_6"), olvia, 15));
        }

        [Fact]
        public void LordsRecruitTheirCulturesTroopsFromNotablesPools()
        {
            // The 10 subtracted below is the party's size before the visit. Olvia's pool holds 8 +
            // 4 = 12 recruits before it, so the party's gain must equal what left the pool. For
            // example, a pool ending at 3 | 1 means 8 men joined. Every troop in the roster, old
            // or new, must be one of the Empire descriptor's units.
            TestGame.Start();
            MobileParty party = TestGame.Get<MobileParty>("party_empire_6");
            Settlement olvia = Settlement.Find("village_E1_1");
            Volunteers pool = Jab.Nov[olvia.Notables[0]];
            pool.nobles = 4;
            Behavior<RecruitmentCampaignBehavior>().OnSettlementEntered(party, olvia);
            Assert.True(party.MemberRoster.TotalManCount > 10);
            Assert.Equal(party.MemberRoster.TotalManCount - 10, 12 - pool.pesants - pool.nobles);
            CultureDescriptor empire = Jab.CD[olvia.Culture];
            Assert.All(party.MemberRoster.Troops.Keys, t => Assert.Contains(t, Enum.GetValues<UnitType>().Select(empire.GetUnitFromTier)));
        }

        [Fact]
        public void GarrisonGrowsRecruitsFromPeasantPoolsAtTheOwnersCostAndDesertsOverItsLimit()
        {
            // The 50 subtracted below is the garrison's starting size, so one tick grows it by 1
            // or 2. The loop ticks until the owner clan first pays for recruitment, for at most 60
            // days. It then expects a cost of 25 and exactly one pool that is one peasant short of
            // full.
            TestGame.Start();
            TroopRoster garrison = Settlement.Find("town_E1").Town.GarrisonParty.MemberRoster;
            Clan owner = TestGame.Get<Clan>("clan_empire_6");
            Campaign.Current.DailyTick();
            Assert.InRange(garrison.TotalManCount, 52, 53);
            for (int day = 0; day < 60 && owner.AutoRecruitmentExpenses == 0; day++)
                Campaign.Current.DailyTick();
            Assert.Equal(25, owner.AutoRecruitmentExpenses);
            Assert.Single(Jab.Nov.Values, v => v.pesants == Jab.MAX_PESANT_RECRUITS - 1);

            // Pushing the garrison 30 men over its size and ticking once must bring it down to 60
            // or 61, which is the desertion over the limit.
            garrison.AddToCounts(TestGame.Get<CharacterObject>("imperial_recruit"), 30);
            Campaign.Current.DailyTick();
            Assert.InRange(garrison.TotalManCount, 60, 61);

            TestGame.Start();
            Settlement town = Settlement.Find("town_E1");
            // In a fresh campaign, town_E1's notables hold 16 recruits, two pools of 8, so the
            // garrison's gain over 50 must equal what left those pools.
            Behavior<RecruitmentCampaignBehavior>().OnSettlementEntered(town.Town.GarrisonParty, town);
            Assert.InRange(town.Town.GarrisonParty.MemberRoster.TotalManCount, 51, 60);
            Assert.Equal(town.Town.GarrisonParty.MemberRoster.TotalManCount - 50, 16 - town.Notables.Sum(n => Jab.Nov[n].pesants + Jab.Nov[n].nobles));
            // With no garrison party, the daily tick must finish without throwing; any exception
            // fails the test.
            town.Town.GarrisonParty = null;
            Campaign.Current.DailyTick();
        }

        [Fact]
        public void ForcingVolunteersTakesNoblesThenTierTwoUnitsUpToThreeANotable()
        {
            // With olvia's pool at 8 | 1, forcing takes the noble first and then two peasants,
            // three in all, leaving 6 | 0. The main party gains 1 noble unit
            // (imperial_vigla_recruit) and 2 tier-two units (imperial_infantryman).
            TestGame.Start();
            Settlement olvia = Settlement.Find("village_E1_1");
            Jab.Nov[olvia.Notables[0]].nobles = 1;
            var townVisit = Behavior<PlayerTownVisitCampaignBehavior>();
            MenuCallbackArgs option = townVisit.ForceVolunteers(olvia);
            Assert.True(option.IsEnabled);
            Assert.Null(option.Tooltip);
            Assert.Equal("6  |  0", Jab.Nov[olvia.Notables[0]].ToString());
            Assert.Equal(1, TestGame.Count(MobileParty.MainParty, "imperial_vigla_recruit"));
            Assert.Equal(2, TestGame.Count(MobileParty.MainParty, "imperial_infantryman"));
            // Reads the behavior's private record of hostile actions by reflection; forcing must
            // stamp the village with the current day, "day 0".
            var hostileActions = (Dictionary<string, CampaignTime>)typeof(PlayerTownVisitCampaignBehavior).GetField("_villageLastHostileActionTimeDictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(townVisit);
            Assert.Equal("day 0", hostileActions["village_E1_1"].ToString());
            Assert.Equal("village", GameMenu.CurrentMenuId);
            Assert.Null(PlayerEncounter.Current);

            // Pella's notable has no nobles, so forcing there takes three peasants and its pool
            // goes from 8 to 5.
            Assert.True(townVisit.ForceVolunteers(Settlement.Find("village_E1_2")).IsEnabled);
            Assert.Equal("5  |  0", Jab.Nov[TestGame.Get<Hero>("notable_pella")].ToString());
        }

        [Fact]
        public void CraftingOrderGivesTheNobleATroopTierStepsAboveTheBasicTroop()
        {
            // Weapon tier 2 yields one imperial_trained_infantryman and weapon tier 6 one
            // imperial_veteran_infantryman, both added to the noble's party.
            TestGame.Start();
            Hero noble = TestGame.Get<Hero>("lord_empire_4");
            Behavior<CraftingCampaignBehavior>().GiveTroopToNobleAtWeaponTier(2, noble);
            Behavior<CraftingCampaignBehavior>().GiveTroopToNobleAtWeaponTier(6, noble);
            Assert.Equal(1, TestGame.Count(noble.PartyBelongedTo, "imperial_trained_infantryman"));
            Assert.Equal(1, TestGame.Count(noble.PartyBelongedTo, "imperial_veteran_infantryman"));
        }

        [Fact]
        public void TutorialOffersTheCulturesUnitsAndItsEndEmptiesTheSlots()
        {
            // The main party starts with 5 men, so after the emptied pool is refilled to 8, each
            // volunteer slot adds one imperial_recruit on top of the 5. Filling slot 2 before the
            // tutorial ends checks that ending it clears occupied slots too.
            TestGame.Start();
            Hero notable = TestGame.Get<Hero>("notable_tutorial");
            Jab.Nov[notable].pesants = 0;
            MobileParty.MainParty.CurrentSettlement = Settlement.Find("village_ES3_2");
            Behavior<TutorialPhaseCampaignBehavior>().storymode_recruit_volunteers_on_consequence(new MenuCallbackArgs());
            Assert.Equal(8, Jab.Nov[notable].pesants);
            Assert.Equal(5 + notable.VolunteerTypes.Length, TestGame.Count(MobileParty.MainParty, "imperial_recruit"));

            notable.VolunteerTypes[2] = TestGame.Get<CharacterObject>("imperial_recruit");
            Behavior<TutorialPhaseCampaignBehavior>().OnStoryModeTutorialEnded();
            Assert.All(notable.VolunteerTypes, Assert.Null);
        }

        [Fact]
        public void SaveAndLoadRestoreThePools()
        {
            // The pool is changed to 7 peasants after the save, so reading back 3 | 2 proves the
            // values came from the file. A pool count of 6 shows loading did not add duplicate
            // pools.
            TestGame.Start();
            string saveFile = BasePath.Name + "test.sav";
            Jab.Nov[TestGame.Get<Hero>("notable_kovel")].pesants = 3;
            Jab.Nov[TestGame.Get<Hero>("notable_kovel")].nobles = 2;
            Campaign.Current.Save(saveFile);
            Jab.Nov[TestGame.Get<Hero>("notable_kovel")].pesants = 7;
            Campaign.End();
            Campaign.Start(TestGame.World, saveFile);
            Assert.Equal("3  |  2", Jab.Nov[TestGame.Get<Hero>("notable_kovel")].ToString());
            Assert.Equal(6, Jab.Nov.Count);
        }

        [Fact]
        public void GameEndClearsPoolsAndDescriptorsAndTheNextCampaignRebuildsThem()
        {
            // Ending the campaign must empty both static dictionaries, and the next Start must
            // refill them to six entries each.
            TestGame.Start();
            Campaign.End();
            Assert.Empty(Jab.Nov);
            Assert.Empty(Jab.CD);
            TestGame.Start();
            Assert.Equal(6, Jab.Nov.Count);
            Assert.Equal(6, Jab.CD.Count);
        }

        [Fact]
        public void ConsoleRoutesTheModsLogToTheScreenNowhereOrTheFile()
        {
            TestGame.Start();
            // Each action routes the log and then restarts the campaign; the restart writes the
            // "cleared numberOfVolunteers 6" line, since ending the previous campaign clears its
            // six pools.
            Action routeAndRestart(string route) => () =>
            {
                Assert.Equal("success", CommandLineFunctionality.CallFunction("jas.routeLogs " + route));
                TestGame.Start();
            };
            // The file is read before the ON_SCREEN run and compared after the TO_DEV_NULL run, so
            // neither run may write to it. Only the TO_FILE run appends the line, and none of the
            // three may reach the screen except the ON_SCREEN one.
            string file = TestGame.Log();
            Assert.Contains("Core :: cleared numberOfVolunteers 6", TestGame.Screen(routeAndRestart("ON_SCREEN")));
            Assert.Empty(TestGame.Screen(routeAndRestart("TO_DEV_NULL")));
            Assert.Equal(file, TestGame.Log());
            Assert.Empty(TestGame.Screen(routeAndRestart("TO_FILE")));
            Assert.EndsWith("Core :: cleared numberOfVolunteers 6\n", TestGame.Log());
        }
    }
}
