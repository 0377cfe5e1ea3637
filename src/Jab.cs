/*
 * A Bannerlord mod that tracks volunteer state per notable hero and validates culture recruitment
 * tables. When the submodule loads, it fills the static descriptorList from MainCultures and
 * applies every Harmony patch in the assembly. A campaign then gets one shared JabBeh behavior
 * whose numberOfVolunteers dictionary is written to and read from save files. After campaign
 * initialization, that behavior maps cultures to descriptors and checks their dispositions, and
 * game end clears both dictionaries. The Hero setter patch adds a Volunteers entry for a
 * qualifying notable whenever its StayingInSettlement value is set.
 */
using HarmonyLib;
using JusAdBellum.CultureUnitLists;
using JusAdBellum.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace JusAdBellum
{
    class JabBeh : CampaignBehaviorBase
    {
        /// <summary>
        /// Keyed by hero and persisted through SyncData, which works because JabSaveDefiner
        /// registers both Volunteers and this dictionary type.
        /// </summary>
        public Dictionary<Hero, Volunteers> numberOfVolunteers = new Dictionary<Hero, Volunteers>();
        public Dictionary<CultureObject, CultureDescriptor> cultureDescriptors = new Dictionary<CultureObject, CultureDescriptor>();

        /// <summary>
        /// Matches each descriptor to a culture by comparing CultureName with the culture's display
        /// name. If no name matches, Find returns null and Add throws on the null key. Two
        /// descriptors for the same culture make Add throw on the duplicate key.
        /// </summary>
        public void BuildDescriptorsDictionary(List<CultureDescriptor> descriptorList)
        {
            MBObjectManager objManager = MBObjectManager.Instance;
            List<CultureObject> cultures = objManager.GetObjectTypeList<CultureObject>().ToList();
            foreach (CultureDescriptor descriptor in descriptorList)
            {
                // Each descriptor builds its character list before it is registered, so later unit
                // lookups can resolve.
                descriptor.BuildCharacterList();
                cultureDescriptors.Add(cultures.Find(x => x.Name.ToString() == descriptor.CultureName), descriptor);
            }
        }
        public override void RegisterEvents()
        {
        }
        public override void SyncData(IDataStore dataStore)
        {
            // Passing the field by ref lets loading replace the whole dictionary with the saved
            // one, while saving writes the current one.
            dataStore.SyncData("numberOfVolunteers", ref numberOfVolunteers);
            JL.Log(JLT.Core, String.Format("Loaded directory from save file, count: {0} ", numberOfVolunteers.Count));
        }
        /// <summary>
        /// For each culture, this checks the noble clan tiers against the culture itself and then
        /// tier 0 against the looters culture. Each disposition array is indexed by UnitType. For
        /// example, {0.5, 0.5, 0} sums to 1 and passes, but the check throws if index 1 is positive
        /// and GetUnitFromTier((UnitType)1) returns null.
        /// </summary>
        internal void CheckAllDescriptors()
        {
            var Enumerator = cultureDescriptors.GetEnumerator();
            // Looked up by display name. Here it stands in as the clan culture for the mercenary
            // check below.
            CultureObject merc = MBObjectManager.Instance.GetObjectTypeList<CultureObject>().ToList().Find(x => x.Name.ToString() == "looters");
            while (Enumerator.MoveNext())
            {
                float[] unitDisposition = null;
                // Covers clan tiers 3 through 6 inclusive.
                for (int tier = 3; tier < 7; tier++)
                {
                    unitDisposition = Enumerator.Current.Value.GetDispositionForClan(tier, Enumerator.Current.Key);
                    // Shares must sum to 1, up to float rounding. Any other sum throws and stops
                    // campaign initialization.
                    if (Math.Abs(unitDisposition.Sum() - 1) > 0.0001f)
                        throw new Exception(String.Format("disposition does not equal 1, Clan Culture: {0}, clan tier: {1}", Enumerator.Current.Key.Name, tier));
                    for (int i = 0; i < unitDisposition.Length; i++)
                    {
                        if (unitDisposition[i] > 0 && Enumerator.Current.Value.GetUnitFromTier((UnitType)i) == null)
                            throw new Exception(String.Format("Noble can recruit non-existing unit, Culture: {0}, clan tier: {1}, Unit type: {2}", Enumerator.Current.Key.Name, tier, (UnitType)i));
                    }
                }
                // Tier 0 with a culture other than the descriptor's own yields the mercenary
                // disposition, which must pass the same sum and unit checks.
                unitDisposition = Enumerator.Current.Value.GetDispositionForClan(0, merc);
                if (Math.Abs(unitDisposition.Sum() - 1) > 0.0001f)
                    throw new Exception(String.Format("disposition does not equal 1 for mercenary, Culture: {0}, clan tier: {1}", Enumerator.Current.Key.Name, 0));
                for (int i = 0; i < unitDisposition.Length; i++)
                {
                    if (unitDisposition[i] > 0 && Enumerator.Current.Value.GetUnitFromTier((UnitType)i) == null)
                        throw new Exception(String.Format("Noble can recruit non-existing unit for different culture, Culture: {0}, clan tier: {1}, Unit type: {2}", Enumerator.Current.Key.Name, 0, (UnitType)i));
                }
            }
        }
        /// <summary>
        /// Units are released before the map is emptied, so the next campaign can rebuild it from
        /// descriptorList.
        /// </summary>
        internal void ClearCultureDescriptors()
        {
            var enumerator = cultureDescriptors.GetEnumerator();
            while (enumerator.MoveNext())
            {
                enumerator.Current.Value.ClearUnits();
            }
            cultureDescriptors.Clear();
        }
    }



    public class Jab : MBSubModuleBase
    {
        readonly Harmony H = new Harmony("mod.bannerlord.jus_ad_bellum");
        public static List<CultureDescriptor> descriptorList = new List<CultureDescriptor>();
        /// <summary>
        /// A single static instance is shared across games, so its dictionaries keep their contents
        /// until OnGameEnd clears them.
        /// </summary>
        private static readonly JabBeh CoreBehavior = new JabBeh();
        public static Dictionary<Hero, Volunteers> Nov 
            {
            get => CoreBehavior.numberOfVolunteers;
            set => CoreBehavior.numberOfVolunteers = value;
            }
        public static Dictionary<CultureObject, CultureDescriptor> CD {
            get => CoreBehavior.cultureDescriptors;
            set => CoreBehavior.cultureDescriptors = value;
            }


        public static int MAX_PESANT_RECRUITS = 8;
        public static int MAX_NOBLE_RECRUITS = 4;

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            if (gameStarterObject is CampaignGameStarter campaignGameStarter)
            {
                // Only campaigns receive the behavior, so SyncData and the volunteer dictionary
                // are used only there.
                campaignGameStarter.AddBehavior(CoreBehavior);
            }
        }

        public override void OnGameInitializationFinished(Game game)
        {
            if (game.GameType is TaleWorlds.CampaignSystem.Campaign)
            {
                // Building must come first because the check walks the dictionary. descriptorList
                // was already filled in OnSubModuleLoad.
                CoreBehavior.BuildDescriptorsDictionary(descriptorList);
                CoreBehavior.CheckAllDescriptors();
                game.GameTextManager.LoadGameTexts(BasePath.Name + "Modules/JusAdBellum/ModuleData/module_strings.xml");
            }
        }

        protected override void OnSubModuleLoad()
        {
            // Harmony's log is sent to this module file. The previous log is deleted before
            // PatchAll writes a new one.
            Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", BasePath.Name + "Modules/JusAdBellum/LoggingLoggerLoggedLog.log");
            File.Delete(BasePath.Name + "Modules/JusAdBellum/LoggingLoggerLoggedLog.log");
            descriptorList.AddRange(MainCultures.Descriptors);
            H.PatchAll();
        }

        public override void OnGameEnd(Game game)
        {
            // Logs the count before clearing, so the message shows how many entries this game
            // held.
            JL.Log(JLT.Core, String.Format("cleared numberOfVolunteers {0}", Nov.Count));
            CoreBehavior.ClearCultureDescriptors();
            Nov.Clear();
        }
    }
    class JabSaveDefiner : SaveableTypeDefiner
    {
        public JabSaveDefiner() : base(42666420) { }

        protected override void DefineClassTypes()
        {
            // Volunteers gets local id 1 within this definer's base id.
            AddClassDefinition(typeof(Volunteers), 1);
        }
        protected override void DefineContainerDefinitions()
        {
            ConstructContainerDefinition(typeof(Dictionary<Hero, Volunteers>));
        }
    }

    //*****************Hero***************************
    [HarmonyPatch(typeof(Hero))]
    public class HeroPatch
    {

        /// <summary>
        /// Only notables that are in a settlement, not in a party, not held prisoner and able to
        /// have recruits get an entry. Add throws if the hero already has one; the catch logs it
        /// and keeps the existing entry.
        /// </summary>
        public static void AddNumberOfVolunteersAndVolunteersToNotable(Hero notable)
        {
            if (notable.CurrentSettlement != null && notable.PartyBelongedTo == null && notable.PartyBelongedToAsPrisoner == null)
            {
                if (notable.IsNotable && notable.CanHaveRecruits)
                {
                    try
                    {
                        Jab.Nov.Add(notable, new Volunteers());
                        JL.Log(JLT.numberOfVolunteers, String.Format("added number of volunteers to {0}, current count: {1}", notable.Name, Jab.Nov.Count));
                    }
                    catch
                    {
                        JL.Log(JLT.numberOfVolunteers, String.Format("notable allready exist in dictionary, name: {0}, current count: {1}", notable.Name, Jab.Nov.Count));
                    }
                }
            }
        }

        /// <summary>
        /// Runs after every assignment to StayingInSettlement, so the entry is added the first time
        /// a qualifying notable is placed.
        /// </summary>
        [HarmonyPatch("StayingInSettlement", MethodType.Setter)]
        [HarmonyPostfix]

        static void StayingInSettlementOfNotablePostfix(Hero __instance)
        {
            AddNumberOfVolunteersAndVolunteersToNotable(__instance);
        }
    }
}
