// A stand-in for the game's API: the engine's core, library, text, object and module types, written
// from the mod's callers only. It is not the game; it does the game's part so the mod's code can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Localization;

namespace TaleWorlds.Core
{
    public abstract class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public class Game
    {
        public GameType GameType;
        public GameTextManager GameTextManager = new GameTextManager();

        public Game(GameType gameType)
        {
            GameType = gameType;
        }
    }

    public class GameTextManager
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public void LoadGameTexts(string path)
        {
            foreach (XElement s in XDocument.Load(path).Descendants("string"))
                texts[(string)s.Attribute("id")] = (string)s.Attribute("text");
        }
    }

    /// <summary>
    /// Every random number of the game comes from Random, which the host or a test may seed.
    /// </summary>
    public static class MBRandom
    {
        public static Random Random = new Random();

        public static float RandomFloat => (float)Random.NextDouble();

        public static int RandomInt(int minValue, int maxValue) => Random.Next(minValue, maxValue);

        public static int RoundRandomized(float f)
        {
            int whole = (int)Math.Floor(f);
            return whole + (RandomFloat < f - whole ? 1 : 0);
        }
    }

    public static class Extensions
    {
        public static T GetRandomElement<T>(this IReadOnlyList<T> list) => list.Count > 0 ? list[MBRandom.RandomInt(0, list.Count)] : default;
    }
}

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        /// <summary>
        /// The game folder: here the folder of the running host or test, ending in '/'.
        /// </summary>
        public static string Name => AppContext.BaseDirectory;
    }

    public class InformationMessage
    {
        public string Information;

        public InformationMessage(string information)
        {
            Information = information;
        }
    }

    public static class InformationManager
    {
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }

    public static class CommandLineFunctionality
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class CommandLineArgumentFunction : Attribute
        {
            public string Name;
            public string GroupName;

            public CommandLineArgumentFunction(string name, string groupname)
            {
                Name = name;
                GroupName = groupname;
            }
        }

        /// <summary>
        /// The console: the first word names the function as group.name, the others are its arguments.
        /// </summary>
        public static string CallFunction(string line)
        {
            List<string> words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (Assembly assembly in MountAndBlade.Module.Assemblies)
                foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    var function = method.GetCustomAttribute<CommandLineArgumentFunction>();
                    if (function != null && function.GroupName + "." + function.Name == words[0])
                        return (string)method.Invoke(null, new object[] { words.Skip(1).ToList() });
                }
            return "Could not find the command " + words[0];
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string value;

        public TextObject(string value)
        {
            this.value = value;
        }

        public bool Equals(string text) => value == text;

        /// <summary>
        /// The text without its {=id} prefix.
        /// </summary>
        public override string ToString() => value.StartsWith("{=") ? value.Substring(value.IndexOf('}') + 1) : value;
    }
}

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        public string StringId;
        public TextObject Name;

        /// <summary>
        /// Reads this object's attributes; the objects it names already exist in the manager.
        /// </summary>
        public virtual void Deserialize(MBObjectManager objectManager, XElement node)
        {
            Name = new TextObject((string)node.Attribute("name") ?? StringId);
        }

        public override string ToString() => StringId;
    }

    /// <summary>
    /// Holds the world's objects by id, loaded from a world file whose element names are the types.
    /// </summary>
    public class MBObjectManager
    {
        public static MBObjectManager Instance;
        private readonly Dictionary<string, MBObjectBase> objects = new Dictionary<string, MBObjectBase>();

        public T GetObject<T>(string id) where T : MBObjectBase => id != null && objects.TryGetValue(id, out MBObjectBase o) ? o as T : null;

        public List<T> GetObjectTypeList<T>() => objects.Values.OfType<T>().ToList();

        public void LoadXml(string path)
        {
            List<XElement> nodes = XDocument.Load(path).Root.Elements().ToList();
            foreach (XElement node in nodes)
            {
                var o = (MBObjectBase)Activator.CreateInstance(typeof(MBObjectManager).Assembly.GetType("TaleWorlds.CampaignSystem." + node.Name.LocalName));
                o.StringId = (string)node.Attribute("id");
                objects.Add(o.StringId, o);
            }
            foreach (XElement node in nodes)
                objects[(string)node.Attribute("id")].Deserialize(this, node);
        }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad()
        {
        }

        protected virtual void OnGameStart(Core.Game game, Core.IGameStarter gameStarterObject)
        {
        }

        public virtual void OnGameInitializationFinished(Core.Game game)
        {
        }

        public virtual void OnGameEnd(Core.Game game)
        {
        }

        internal void Load() => OnSubModuleLoad();

        internal void Start(Core.Game game, Core.IGameStarter starter) => OnGameStart(game, starter);
    }

    /// <summary>
    /// Loads modules as the game does: Modules/ID/SubModule.xml names each DLL in bin/ and the class
    /// to create.
    /// </summary>
    public static class Module
    {
        public static readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();
        public static readonly List<Assembly> Assemblies = new List<Assembly>();

        public static void LoadModule(string id)
        {
            string folder = Library.BasePath.Name + "Modules/" + id + "/";
            foreach (XElement sub in XDocument.Load(folder + "SubModule.xml").Descendants("SubModule"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, "bin", (string)sub.Element("DLLName").Attribute("value")));
                var subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType((string)sub.Element("SubModuleClassType").Attribute("value")));
                Assemblies.Add(assembly);
                SubModules.Add(subModule);
                subModule.Load();
            }
        }
    }
}
