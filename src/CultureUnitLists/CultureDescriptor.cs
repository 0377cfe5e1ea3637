using JusAdBellum.Extensions;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;

namespace JusAdBellum.CultureUnitLists
{
    /// <summary>
    /// The troops of one culture, by UnitType, and the shares in which clans recruit them.
    /// </summary>
    public class CultureDescriptor
    {
        public string CultureName;
        private readonly string[] unitIds;
        /// <summary>
        /// Rows of shares per UnitType: clan tiers 3 to 6 of this culture, then clans of any other.
        /// </summary>
        private readonly float[][] dispositions;
        private CharacterObject[] units;
        private CharacterObject[] tutorialUnits;

        public CultureDescriptor(string cultureName, string[] unitIds, float[][] dispositions)
        {
            CultureName = cultureName;
            this.unitIds = unitIds;
            this.dispositions = dispositions;
        }

        public void BuildCharacterList()
        {
            // An id the game lacks gives null, which CheckAllDescriptors reports.
            units = unitIds.Select(id => MBObjectManager.Instance.GetObject<CharacterObject>(id)).ToArray();
        }

        public void ClearUnits()
        {
            units = null;
        }

        public CharacterObject GetUnitFromTier(UnitType type)
        {
            return units[(int)type];
        }

        /// <summary>
        /// Tiers below 3 take tier 3's row, above 6 take tier 6's.
        /// </summary>
        public float[] GetDispositionForClan(int clanTier, CultureObject clanCulture)
        {
            if (clanCulture == null || clanCulture.Name.ToString() != CultureName)
                return dispositions[4];
            return dispositions[Math.Min(Math.Max(clanTier, 3), 6) - 3];
        }

        public bool CanNPCRecruitNobleUnits(Hero hero, CultureObject settlementCulture)
        {
            return GetDispositionForClan(hero.Clan.Tier, settlementCulture)[(int)UnitType.NobleUnit] > 0;
        }

        public CharacterObject GetRecruitForTown()
        {
            return GetUnitFromTier(UnitType.Unit1);
        }

        /// <summary>
        /// Draws a UnitType by the shares of the party leader's clan and takes it from the notable's
        /// pool: nobles for the noble troop, peasants for the others. Null when that pool is empty.
        /// </summary>
        public CharacterObject GetRecruitForNPCParty(MobileParty party, Hero notable, bool isTown)
        {
            Clan clan = party.LeaderHero?.Clan ?? party.CurrentSettlement.OwnerClan;
            UnitType type = (UnitType)WeightedRandom.GetNumberWeighted(GetDispositionForClan(clan.Tier, clan.Culture));
            Volunteers pool = Jab.Nov[notable];
            if (type == UnitType.NobleUnit)
            {
                if (pool.nobles <= 0)
                    return null;
                pool.nobles--;
            }
            else
            {
                if (pool.pesants <= 0)
                    return null;
                pool.pesants--;
            }
            return GetUnitFromTier(type);
        }

        /// <summary>
        /// Puts this culture's first tier troop into every volunteer slot of the current settlement's
        /// first notable, so that the tutorial's recruit screen offers it.
        /// </summary>
        public void PrepareTutorialUnits()
        {
            Hero notable = Settlement.CurrentSettlement.Notables.First();
            tutorialUnits = Enumerable.Repeat(GetUnitFromTier(UnitType.Unit1), notable.VolunteerTypes.Length).ToArray();
            tutorialUnits.CopyTo(notable.VolunteerTypes, 0);
        }

        public void ClearTutorialUnits()
        {
            tutorialUnits = null;
        }
    }
}
