// A stand-in for the game's API: the campaign, its world objects, models and menus, written from the
// mod's callers only. It is not the game; it does the game's part so the mod's code can run.
using StoryMode.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.Towns;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.CampaignSystem
{
    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        /// <summary>
        /// These hooks are empty virtual methods in this stub, whereas in the game both are
        /// abstract, so every game behaviour must override them.
        /// </summary>
        public virtual void RegisterEvents()
        {
        }

        public virtual void SyncData(IDataStore dataStore)
        {
        }
    }

    public class CampaignGameStarter : IGameStarter
    {
        public readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => Behaviors.Add(campaignBehavior);
    }

    public class PartyWageModel
    {
        public int GetCharacterWage(int tier) => 5 * tier;

        public int GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero, bool withoutItemCost = false) => 25 * troop.Tier;
    }

    public class VolunteerProductionModel
    {
        /// <summary>
        /// A village notable with power 200 or more offers the culture's elite basic troop.
        /// </summary>
        public CharacterObject GetBasicVolunteer(Hero sellerHero) => sellerHero.CurrentSettlement.IsVillage && sellerHero.Power >= 200 ? sellerHero.Culture.EliteBasicTroop : sellerHero.Culture.BasicTroop;

        /// <summary>
        /// Lower slots fill more often; a notable without power produces nothing.
        /// </summary>
        public float GetDailyVolunteerProductionProbability(Hero hero, int index, Settlement settlement) => 0.1f * (6 - index) * Math.Min(hero.Power, 100f) / 100f;
    }

    public class GameModels
    {
        public PartyWageModel PartyWageModel = new PartyWageModel();
        public VolunteerProductionModel VolunteerProductionModel = new VolunteerProductionModel();
    }

    /// <summary>
    /// Holds whole days copied from Campaign.Day in this stub, whereas the game's CampaignTime
    /// counts ticks of the campaign clock.
    /// </summary>
    public struct CampaignTime
    {
        private readonly int day;

        private CampaignTime(int day)
        {
            this.day = day;
        }

        public static CampaignTime Now => new CampaignTime(Campaign.Current.Day);

        public override string ToString() => "day " + day;
    }

    public class Campaign : GameType
    {
        public static Campaign Current;
        public Game Game;
        public int Day;
        public GameModels Models = new GameModels();
        public List<Settlement> Settlements;
        public List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase> { new RecruitmentCampaignBehavior(), new PlayerTownVisitCampaignBehavior(), new CraftingCampaignBehavior(), new TutorialPhaseCampaignBehavior() };

        public T GetCampaignBehavior<T>() => Behaviors.OfType<T>().First();

        /// <summary>
        /// Starts a new campaign on the world file, or reads a save back into one, as the game does:
        /// the modules' OnGameStart, the notables placed, the save's data, OnGameInitializationFinished.
        /// </summary>
        public static void Start(string worldFile, string saveFile = null)
        {
            Current = new Campaign();
            Current.Game = new Game(Current);
            MBObjectManager.Instance = new MBObjectManager();
            MBObjectManager.Instance.LoadXml(worldFile);
            Current.Settlements = MBObjectManager.Instance.GetObjectTypeList<Settlement>();
            var starter = new CampaignGameStarter();
            foreach (MBSubModuleBase subModule in Module.SubModules)
                subModule.Start(Current.Game, starter);
            Current.Behaviors.AddRange(starter.Behaviors);
            foreach (Hero notable in MBObjectManager.Instance.GetObjectTypeList<Hero>().Where(h => h.IsNotable))
                notable.StayingInSettlement = notable.HomeSettlement;
            if (saveFile != null)
                SaveManager.Load(saveFile, Current.Behaviors);
            foreach (MBSubModuleBase subModule in Module.SubModules)
                subModule.OnGameInitializationFinished(Current.Game);
        }

        public static void End()
        {
            foreach (MBSubModuleBase subModule in Module.SubModules)
                subModule.OnGameEnd(Current.Game);
            Current = null;
        }

        public void Save(string saveFile) => SaveManager.Save(saveFile, Behaviors);

        /// <summary>
        /// A day passes: the notables' volunteers, then each town's garrison.
        /// </summary>
        public void DailyTick()
        {
            Day++;
            GetCampaignBehavior<RecruitmentCampaignBehavior>().UpdateVolunteersOfNotables();
            foreach (Settlement settlement in Settlements.Where(s => s.IsTown))
                settlement.Town.DailyGarrisonAdjustment();
        }
    }

    public class CharacterObject : MBObjectBase
    {
        public int Tier;
        public CharacterObject[] UpgradeTargets;

        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            Tier = (int)node.Attribute("tier");
            UpgradeTargets = ((string)node.Attribute("upgrades") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(objectManager.GetObject<CharacterObject>).ToArray();
        }
    }

    public class CultureObject : MBObjectBase
    {
        public CharacterObject BasicTroop;
        public CharacterObject EliteBasicTroop;

        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            BasicTroop = objectManager.GetObject<CharacterObject>((string)node.Attribute("basic"));
            EliteBasicTroop = objectManager.GetObject<CharacterObject>((string)node.Attribute("elite"));
        }
    }

    public class Clan : MBObjectBase
    {
        public CultureObject Culture;
        public int Tier;
        public Hero Leader;
        public int AutoRecruitmentExpenses;

        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            Culture = objectManager.GetObject<CultureObject>((string)node.Attribute("culture"));
            Tier = (int)node.Attribute("tier");
            Leader = objectManager.GetObject<Hero>((string)node.Attribute("leader"));
        }
    }

    public class Hero : MBObjectBase
    {
        private Settlement stayingInSettlement;
        public CultureObject Culture;
        public Clan Clan;
        public MobileParty PartyBelongedTo;
        public MobileParty PartyBelongedToAsPrisoner;
        public Settlement HomeSettlement;
        public float Power;
        public CharacterObject[] VolunteerTypes = new CharacterObject[6];

        public Settlement StayingInSettlement
        {
            get => stayingInSettlement;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                stayingInSettlement = value;
                value?.Notables.Add(this);
            }
        }

        public Settlement CurrentSettlement => PartyBelongedTo != null ? PartyBelongedTo.CurrentSettlement : stayingInSettlement;

        public bool IsNotable => HomeSettlement != null;

        public bool CanHaveRecruits => IsNotable;

        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            Culture = objectManager.GetObject<CultureObject>((string)node.Attribute("culture"));
            Clan = objectManager.GetObject<Clan>((string)node.Attribute("clan"));
            HomeSettlement = objectManager.GetObject<Settlement>((string)node.Attribute("settlement"));
            Power = (float?)node.Attribute("power") ?? 0;
        }
    }

    public class Settlement : MBObjectBase
    {
        public CultureObject Culture;
        public Clan OwnerClan;
        public Town Town;
        public Village Village;
        public List<Hero> Notables = new List<Hero>();

        public bool IsTown => Town != null;

        public bool IsVillage => Village != null;

        public IEnumerable<Village> BoundVillages => Campaign.Current.Settlements.Where(s => s.IsVillage && s.Village.Bound == this).Select(s => s.Village);

        /// <summary>
        /// The settlement the main party is in.
        /// </summary>
        public static Settlement CurrentSettlement => MobileParty.MainParty.CurrentSettlement;

        public static Settlement Find(string idString) => MBObjectManager.Instance.GetObject<Settlement>(idString);

        /// <summary>
        /// Moves the troops in the notables' volunteer slots into the roster and empties the slots.
        /// </summary>
        internal void TakeVolunteers(TroopRoster roster)
        {
            foreach (Hero notable in Notables)
                for (int i = 0; i < notable.VolunteerTypes.Length; i++)
                    if (notable.VolunteerTypes[i] != null)
                    {
                        roster.AddToCounts(notable.VolunteerTypes[i], 1);
                        notable.VolunteerTypes[i] = null;
                    }
        }

        /// <summary>
        /// A settlement with a garrison is a town, one bound to another is a village.
        /// </summary>
        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            Culture = objectManager.GetObject<CultureObject>((string)node.Attribute("culture"));
            OwnerClan = objectManager.GetObject<Clan>((string)node.Attribute("owner"));
            if (node.Attribute("bound") != null)
                Village = new Village { Settlement = this, Bound = objectManager.GetObject<Settlement>((string)node.Attribute("bound")) };
            if (node.Attribute("garrison") != null)
            {
                Town = new Town { Settlement = this, GarrisonChange = (int)node.Attribute("change"), GarrisonChangeAutoRecruitment = (int)node.Attribute("auto") };
                Town.GarrisonParty = new MobileParty { StringId = "garrison_" + StringId, IsGarrison = true, CurrentSettlement = this, PaymentLimit = (int)node.Attribute("payment") };
                Town.GarrisonParty.Party.PartySizeLimit = (int)node.Attribute("limit");
                Town.GarrisonParty.MemberRoster.Read((string)node.Attribute("garrison"), objectManager);
            }
        }
    }

    public class Village
    {
        public enum VillageStates { Normal, Looted }

        public Settlement Settlement;
        public Settlement Bound;
        public VillageStates VillageState;
    }

    public class Town
    {
        public Settlement Settlement;
        public MobileParty GarrisonParty;
        public int GarrisonChange;
        public int GarrisonChangeAutoRecruitment;
        public bool InRebelliousState;

        public TextObject Name => Settlement.Name;

        /// <summary>
        /// The game's daily change: the garrison gains the culture's basic troops.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DailyGarrisonAdjustment()
        {
            if (GarrisonChange > 0)
                GarrisonParty?.MemberRoster.AddToCounts(Settlement.Culture.BasicTroop, GarrisonChange);
        }

        private void DesertOneTroopFromGarrison()
        {
            TroopRoster roster = GarrisonParty.MemberRoster;
            roster.AddToCounts(roster.Troops.Keys.ElementAt(MBRandom.RandomInt(0, roster.Troops.Count)), -1);
        }
    }

    public class PartyBase
    {
        private readonly MobileParty mobileParty;
        public int PartySizeLimit;

        public PartyBase(MobileParty mobileParty)
        {
            this.mobileParty = mobileParty;
        }

        public int NumberOfAllMembers => mobileParty.MemberRoster.TotalManCount;
    }

    public class MobileParty : MBObjectBase
    {
        public static MobileParty MainParty;
        public Hero LeaderHero;
        public TroopRoster MemberRoster = new TroopRoster();
        public PartyBase Party;
        public Settlement CurrentSettlement;
        public bool IsGarrison;
        public bool UnlimitedWage;
        public int PaymentLimit;

        public MobileParty()
        {
            Party = new PartyBase(this);
        }

        public int LimitedPartySize => Party.PartySizeLimit;

        public int TotalWage => MemberRoster.Troops.Sum(t => Campaign.Current.Models.PartyWageModel.GetCharacterWage(t.Key.Tier) * t.Value);

        /// <summary>
        /// Returns the clan in this stub, whereas the game's MapFaction returns an IFaction, which
        /// for a party whose clan is in a kingdom is that kingdom.
        /// </summary>
        public Clan MapFaction => LeaderHero != null ? LeaderHero.Clan : CurrentSettlement.OwnerClan;

        public void AddElementToMemberRoster(CharacterObject element, int numberToAdd, bool insertAtFront = false) => MemberRoster.AddToCounts(element, numberToAdd, insertAtFront);

        public override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            LeaderHero = objectManager.GetObject<Hero>((string)node.Attribute("leader"));
            LeaderHero.PartyBelongedTo = this;
            Party.PartySizeLimit = (int)node.Attribute("limit");
            MemberRoster.Read((string)node.Attribute("troops"), objectManager);
            if ((bool?)node.Attribute("main") == true)
                MainParty = this;
        }
    }

    public class TroopRoster
    {
        public readonly Dictionary<CharacterObject, int> Troops = new Dictionary<CharacterObject, int>();

        public static TroopRoster CreateDummyTroopRoster() => new TroopRoster();

        public int TotalManCount => Troops.Values.Sum();

        /// <summary>
        /// Only the count changes in this stub; insertAtFront, woundedCount, xpChange and index are
        /// ignored, whereas the game's roster also tracks wounded troops, experience and element
        /// order.
        /// </summary>
        public void AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0, bool removeDepleted = true, int index = -1)
        {
            int total = Troops.GetValueOrDefault(character) + count;
            if (total > 0 || !removeDepleted)
                Troops[character] = total;
            else
                Troops.Remove(character);
        }

        /// <summary>
        /// Reads troops written as id:count;id:count.
        /// </summary>
        internal void Read(string troops, MBObjectManager objectManager)
        {
            foreach (string[] troop in troops.Split(';').Select(t => t.Split(':')))
                AddToCounts(objectManager.GetObject<CharacterObject>(troop[0]), int.Parse(troop[1]));
        }

        public override string ToString() => string.Join(", ", Troops.Select(t => t.Key + " x" + t.Value));
    }

    public class PlayerEncounter
    {
        public static PlayerEncounter Current;
        public bool ForceVolunteers;

        public static void Start() => Current = new PlayerEncounter();

        /// <summary>
        /// Only clears Current in this stub, whereas the game's FinalizeBattle also settles the
        /// encounter's battle before ending it.
        /// </summary>
        public void FinalizeBattle() => Current = null;
    }

    public static class PartyScreenManager
    {
        /// <summary>
        /// The loot screen: the player takes everything it offers into the main party.
        /// </summary>
        public static void OpenScreenAsLoot(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster, TextObject leftPartyName, int leftPartySizeLimit, Action doneHandler = null)
        {
            foreach (KeyValuePair<CharacterObject, int> troop in leftMemberRoster.Troops)
                MobileParty.MainParty.MemberRoster.AddToCounts(troop.Key, troop.Value);
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuCallbackArgs
    {
        public bool IsEnabled = true;
        public TextObject Tooltip;
        public GameMenuOption.LeaveType optionLeaveType;
    }

    public class GameMenuOption
    {
        public enum LeaveType { Default, Leave }
    }

    public static class GameMenu
    {
        public static string CurrentMenuId;

        /// <summary>
        /// Only records the id in this stub, whereas the game's SwitchToMenu also opens that menu
        /// on screen.
        /// </summary>
        public static void SwitchToMenu(string menuId) => CurrentMenuId = menuId;
    }
}
