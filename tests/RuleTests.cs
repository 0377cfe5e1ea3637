/*
 * Checks the mod's rules at their edges: descriptor validation at campaign start, the disabled
 * force-volunteers option, NPC recruit choice, the weighted random pick, and the console command's
 * argument handling. The tests share TestGame's seeded campaigns and static state with JobTests.
 */
using JusAdBellum.CultureUnitLists;
using JusAdBellum.Extensions;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;

namespace JusAdBellum.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Five troop ids, one for each column of a share row.
        /// </summary>
        private static readonly string[] EmpireTroops = { "imperial_recruit", "imperial_infantryman", "imperial_trained_infantryman", "imperial_veteran_infantryman", "imperial_vigla_recruit" };

        /// <summary>
        /// Enumerable.Repeat puts the same array object in all five rows, so every row of a
        /// descriptor built from it has the same shares.
        /// </summary>
        private static float[][] Rows(params float[] row) => Enumerable.Repeat(row, 5).ToArray();

        [Fact]
        public void CampaignStartTakesSharesThatRoundAndRefusesABadDescriptor()
        {
            CultureDescriptor empire = Jab.descriptorList[0];
            try
            {
                Jab.descriptorList[0] = new CultureDescriptor("Empire", EmpireTroops, Rows(0f, 0f, 0.02f, 0.53f, 0.45f));
                TestGame.Start();
                Jab.descriptorList[0] = new CultureDescriptor("Empire", EmpireTroops, Rows(0.5f, 0.25f, 0f, 0f, 0f));
                Assert.StartsWith("disposition does not equal 1", Assert.Throws<Exception>(() => TestGame.Start()).Message);
                Jab.descriptorList[0] = new CultureDescriptor("Empire", EmpireTroops.Take(4).Append("imperial_no_such_troop").ToArray(), Rows(0.5f, 0f, 0f, 0f, 0.5f));
                Assert.StartsWith("Noble can recruit non-existing unit", Assert.Throws<Exception>(() => TestGame.Start()).Message);
                Jab.descriptorList[0] = new CultureDescriptor("Rome", EmpireTroops, Rows(1f, 0f, 0f, 0f, 0f));
                Assert.Throws<ArgumentNullException>(() => TestGame.Start());
            }
            finally
            {
                Jab.descriptorList[0] = empire;
            }
        }

        [Fact]
        public void ForceVolunteersStaysDisabledWhenNoNotableHasRecruits()
        {
            TestGame.Start();
            Jab.Nov[TestGame.Get<Hero>("notable_pella")].pesants = 0;
            MenuCallbackArgs option = Campaign.Current.GetCampaignBehavior<PlayerTownVisitCampaignBehavior>().ForceVolunteers(Settlement.Find("village_E1_2"));
            Assert.False(option.IsEnabled);
            Assert.Equal("There are no recruits right now.", option.Tooltip.ToString());
            Assert.Equal("0  |  0", Jab.Nov[TestGame.Get<Hero>("notable_pella")].ToString());
            Assert.Equal(5, MobileParty.MainParty.MemberRoster.TotalManCount);
        }

        [Fact]
        public void NpcRecruitIsNullOnAnEmptyPoolAndNobleOnlyForAClanWhoseRowHasNobles()
        {
            TestGame.Start();
            Hero notable = TestGame.Get<Hero>("notable_olvia");
            CultureDescriptor empire = Jab.CD[notable.Culture];
            Jab.Nov[notable].pesants = 0;
            Assert.Null(empire.GetRecruitForNPCParty(TestGame.Get<MobileParty>("party_empire_6"), notable, false));

            Jab.Nov[notable].pesants = Jab.Nov[notable].nobles = 100;
            CharacterObject noble = empire.GetUnitFromTier(UnitType.NobleUnit);
            Assert.DoesNotContain(noble, Enumerable.Range(0, 50).Select(_ => empire.GetRecruitForNPCParty(TestGame.Get<MobileParty>("party_empire_2"), notable, false)));
            int nobles = Enumerable.Range(0, 50).Count(_ => empire.GetRecruitForNPCParty(TestGame.Get<MobileParty>("party_empire_6"), notable, false) == noble);
            Assert.InRange(nobles, 1, 49);
            Assert.Equal(100 - nobles, Jab.Nov[notable].nobles);
        }

        [Fact]
        public void WeightedRandomPicksByWeight()
        {
            MBRandom.Random = new Random(1);
            int[] picks = Enumerable.Range(0, 1000).Select(_ => WeightedRandom.GetNumberWeighted(new[] { 0.25f, 0f, 0.75f })).ToArray();
            Assert.DoesNotContain(1, picks);
            Assert.InRange(picks.Count(p => p == 2), 700, 800);
            Assert.Equal(0, WeightedRandom.GetNumberWeighted(new[] { 0f, 0f }));
        }

        [Fact]
        public void RouteLogsAnswersAMissingOrWrongValueAndKeepsTheRouting()
        {
            TestGame.Start();
            string shown = TestGame.Screen(() =>
            {
                CommandLineFunctionality.CallFunction("jas.routeLogs ON_SCREEN");
                Assert.Equal("error no arg given", CommandLineFunctionality.CallFunction("jas.routeLogs"));
                Assert.Equal("wrong enum value SIDEWAYS", CommandLineFunctionality.CallFunction("jas.routeLogs SIDEWAYS"));
                TestGame.Start();
            });
            Assert.Contains("Core :: cleared numberOfVolunteers", shown);
        }
    }
}
