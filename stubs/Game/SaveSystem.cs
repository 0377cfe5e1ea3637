// A stand-in for the game's API: the save system, written from the mod's callers only. It is not the
// game's; it writes each behaviour's SyncData data to a JSON file and reads it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SaveableRootClassAttribute : Attribute
    {
        public int SaveId;

        public SaveableRootClassAttribute(int saveId)
        {
            SaveId = saveId;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SaveableFieldAttribute : Attribute
    {
        public int LocalSaveId;

        public SaveableFieldAttribute(int localSaveId)
        {
            LocalSaveId = localSaveId;
        }
    }

    /// <summary>
    /// Each subclass names the classes and containers of its module that may be saved.
    /// </summary>
    public abstract class SaveableTypeDefiner
    {
        internal static readonly HashSet<Type> Defined = new HashSet<Type>();

        /// <summary>
        /// saveBaseId is dropped in this stub; in the game, each definer keeps it as the base that
        /// its type ids are added to.
        /// </summary>
        protected SaveableTypeDefiner(int saveBaseId)
        {
        }

        protected virtual void DefineClassTypes()
        {
        }

        protected virtual void DefineContainerDefinitions()
        {
        }

        /// <summary>
        /// The saveId is ignored here and the type only joins the Defined set; the game registers
        /// the type under its definer's base id plus this saveId.
        /// </summary>
        protected void AddClassDefinition(Type type, int saveId) => Defined.Add(type);

        protected void ConstructContainerDefinition(Type type) => Defined.Add(type);

        internal static void LearnTypes()
        {
            foreach (Type definer in MountAndBlade.Module.Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(SaveableTypeDefiner))))
            {
                var instance = (SaveableTypeDefiner)Activator.CreateInstance(definer, true);
                instance.DefineClassTypes();
                instance.DefineContainerDefinitions();
            }
        }
    }

    public static class SaveManager
    {
        public static void Save(string path, List<CampaignBehaviorBase> behaviors)
        {
            SaveableTypeDefiner.LearnTypes();
            var file = new JsonObject();
            foreach (CampaignBehaviorBase behavior in behaviors)
            {
                var store = new DataStore(new JsonObject(), false);
                behavior.SyncData(store);
                file[behavior.GetType().FullName] = store.Data;
            }
            File.WriteAllText(path, file.ToJsonString());
        }

        public static void Load(string path, List<CampaignBehaviorBase> behaviors)
        {
            SaveableTypeDefiner.LearnTypes();
            JsonNode file = JsonNode.Parse(File.ReadAllText(path));
            foreach (CampaignBehaviorBase behavior in behaviors)
                if (file[behavior.GetType().FullName] is JsonObject data)
                    behavior.SyncData(new DataStore(data, true));
        }
    }

    /// <summary>
    /// World objects are written by id, defined classes by their [SaveableField] members, defined
    /// containers by their entries; any other type is refused.
    /// </summary>
    internal class DataStore : IDataStore
    {
        internal readonly JsonObject Data;
        private readonly bool loading;

        internal DataStore(JsonObject data, bool loading)
        {
            Data = data;
            this.loading = loading;
        }

        public bool SyncData<T>(string key, ref T data)
        {
            if (!loading)
                Data[key] = Write(data);
            else if (Data.ContainsKey(key))
                data = (T)Read(Data[key], typeof(T));
            return true;
        }

        private static IEnumerable<(FieldInfo field, string id)> SavedFields(Type type)
        {
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => (field: f, saved: f.GetCustomAttribute<SaveableFieldAttribute>()))
                .Where(f => f.saved != null)
                .Select(f => (f.field, f.saved.LocalSaveId.ToString()));
        }

        private static void CheckDefined(Type type)
        {
            if (!SaveableTypeDefiner.Defined.Contains(type))
                throw new InvalidOperationException("No SaveableTypeDefiner defines " + type);
        }

        private static JsonNode Write(object value)
        {
            if (value == null)
                return null;
            if (value is MBObjectBase worldObject)
                return worldObject.StringId;
            if (value is string || value.GetType().IsPrimitive)
                return JsonSerializer.SerializeToNode(value, value.GetType());
            CheckDefined(value.GetType());
            if (value is IDictionary dictionary)
            {
                var entries = new JsonArray();
                foreach (DictionaryEntry entry in dictionary)
                    entries.Add(new JsonArray(Write(entry.Key), Write(entry.Value)));
                return entries;
            }
            var fields = new JsonObject();
            foreach ((FieldInfo field, string id) in SavedFields(value.GetType()))
                fields[id] = Write(field.GetValue(value));
            return fields;
        }

        private static object Read(JsonNode node, Type type)
        {
            if (node == null)
                return null;
            if (typeof(MBObjectBase).IsAssignableFrom(type))
                return MBObjectManager.Instance.GetObject<MBObjectBase>((string)node);
            if (type == typeof(string) || type.IsPrimitive)
                return node.Deserialize(type);
            CheckDefined(type);
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                Type[] types = type.GetGenericArguments();
                foreach (JsonNode entry in node.AsArray())
                    dictionary.Add(Read(entry[0], types[0]), Read(entry[1], types[1]));
                return dictionary;
            }
            object value = RuntimeHelpers.GetUninitializedObject(type);
            foreach ((FieldInfo field, string id) in SavedFields(type))
                field.SetValue(value, Read(node[id], field.FieldType));
            return value;
        }
    }
}
