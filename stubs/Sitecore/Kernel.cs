// Stand-in for Sitecore XP's kernel (Sitecore.Kernel.dll), which no registry serves: only the types and members
// that Sitecore.ML.Extension calls, plus the few that the host (the example or a test) uses to play Sitecore's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Rules;
using Sitecore.Rules.Conditions;

namespace Sitecore
{
    public static class Context
    {
        public static Security.Accounts.User User { get; set; } = new Security.Accounts.User();

        public static Database Database { get; set; }
    }
}

namespace Sitecore.Security.Accounts
{
    public class User
    {
        public bool IsAuthenticated { get; set; }
    }
}

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        /// <summary>
        /// Log here writes one timestamped line per call to this settable TextWriter, standard
        /// error by default; Sitecore's Log has no such property and writes through its logging
        /// configuration.
        /// </summary>
        public static TextWriter Writer { get; set; } = Console.Error;

        public static void Info(string message, object owner) { Write("INFO", message, null, owner); }

        public static void Warn(string message, object owner) { Write("WARN", message, null, owner); }

        public static void Warn(string message, Exception exception, object owner) { Write("WARN", message, exception, owner); }

        public static void Error(string message, object owner) { Write("ERROR", message, null, owner); }

        public static void Error(string message, Exception exception, object owner) { Write("ERROR", message, exception, owner); }

        private static void Write(string level, string message, Exception exception, object owner)
        {
            Writer.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {level} [{owner}] {message}" + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}

namespace Sitecore.Configuration
{
    public static class Settings
    {
        private static readonly Dictionary<string, string> _settings = new Dictionary<string, string>();

        public static string GetSetting(string name)
        {
            lock (_settings) { return _settings.TryGetValue(name, out var value) ? value : ""; }
        }

        public static void SetSetting(string name, string value)
        {
            lock (_settings) { _settings[name] = value; }
        }
    }

    public static class Factory
    {
        private static readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        /// <summary>
        /// The assert argument is ignored, and an unregistered path gives null; in Sitecore, assert
        /// set to true makes a missing object throw.
        /// </summary>
        public static object CreateObject(string configPath, bool assert)
        {
            lock (_objects) { return _objects.TryGetValue(configPath, out var value) ? value : null; }
        }

        public static void AddObject(string configPath, object value)
        {
            lock (_objects) { _objects[configPath] = value; }
        }
    }
}

namespace Sitecore.Caching
{
    public class Cache
    {
        private readonly Dictionary<string, KeyValuePair<object, DateTime>> _entries = new Dictionary<string, KeyValuePair<object, DateTime>>();

        /// <summary>
        /// Name and maxSize are ignored, so this cache never evicts by size, unlike Sitecore's,
        /// which keeps within its maximum size.
        /// </summary>
        public Cache(string name, long maxSize)
        {
        }

        public object GetValue(string key)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(key, out var entry) && entry.Value > DateTime.UtcNow)
                {
                    return entry.Key;
                }
                _entries.Remove(key);
                return null;
            }
        }

        /// <summary>
        /// Expiry is fixed when the entry is added and GetValue never extends it, so the sliding
        /// expiration acts as an absolute one; a true sliding expiration is renewed on each access.
        /// </summary>
        public void Add(string key, object value, TimeSpan slidingExpiration)
        {
            lock (_entries) { _entries[key] = new KeyValuePair<object, DateTime>(value, DateTime.UtcNow.Add(slidingExpiration)); }
        }
    }
}

namespace Sitecore.Xml
{
    public static class XmlUtil
    {
        public static XmlNode AddElement(string name, XmlNode parent)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            return parent.AppendChild(doc.CreateElement(name));
        }

        public static void SetAttribute(string name, string value, XmlNode node)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
    }
}

namespace Sitecore.Pipelines.RenderField
{
    public class RenderFieldArgs : PipelineArgs
    {
        // The host's rendering of a field: a link field value becomes an anchor tag, other values stay as they are.
        public RenderFieldArgs(Item item, string fieldValue)
        {
            Item = item;
            FieldValue = fieldValue;
            // Sitecore's RenderFieldArgs produce no markup on construction, because its
            // renderField processors fill Result; here a <link> value is already an anchor before
            // any processor runs.
            Result.FirstPart = fieldValue;
            if (fieldValue.StartsWith("<link"))
            {
                var field = new XmlDocument();
                field.LoadXml(fieldValue);
                Result.FirstPart = "<a href=\"" + field.DocumentElement.GetAttribute("url") + "\">" + field.DocumentElement.GetAttribute("text");
                Result.LastPart = "</a>";
            }
        }

        public Item Item { get; }

        public string FieldValue { get; }

        public RenderFieldResult Result { get; } = new RenderFieldResult();
    }

    public class RenderFieldResult
    {
        public string FirstPart { get; set; }

        public string LastPart { get; set; }

        public override string ToString() { return FirstPart + LastPart; }
    }
}

namespace Sitecore.Data
{
    [Serializable]
    public class ID
    {
        public ID(Guid guid) { Guid = guid; }

        public ID(string id) : this(System.Guid.Parse(id)) { }

        public Guid Guid { get; }

        public static ID NewID => new ID(System.Guid.NewGuid());

        public override bool Equals(object obj) { return obj is ID other && other.Guid == Guid; }

        public override int GetHashCode() { return Guid.GetHashCode(); }

        public override string ToString() { return Guid.ToString("B").ToUpperInvariant(); }
    }

    public class Version
    {
        public int Number { get; set; } = 1;
    }

    public class ItemData
    {
        public FieldList Fields { get; } = new FieldList();
    }

    public class FieldList
    {
        private readonly Dictionary<ID, string> _values = new Dictionary<ID, string>();

        public string this[ID fieldId]
        {
            get { return _values.TryGetValue(fieldId, out var value) ? value : null; }
            set { _values[fieldId] = value; }
        }

        public ID[] GetFieldIDs() { return _values.Keys.ToArray(); }
    }

    public class Database
    {
        private static readonly Dictionary<string, Database> _databases = new Dictionary<string, Database>();

        private readonly Dictionary<ID, Item> _items = new Dictionary<ID, Item>();

        private Database(string name) { Name = name; }

        public string Name { get; }

        public static Database GetDatabase(string name)
        {
            lock (_databases)
            {
                if (!_databases.TryGetValue(name, out var database))
                {
                    database = _databases[name] = new Database(name);
                }
                return database;
            }
        }

        // Host side: puts an item into this database, under a parent item when one is given.
        public Item AddItem(string name, Item parent = null, ID id = null, TemplateItem template = null)
        {
            var item = new Item(id ?? ID.NewID, name, parent, template ?? new TemplateItem());
            _items[item.ID] = item;
            return item;
        }

        public Item GetItem(ID id)
        {
            return _items.TryGetValue(id, out var item) ? item : null;
        }

        public Item GetItem(string pathOrId)
        {
            if (Guid.TryParse(pathOrId, out var guid))
            {
                return GetItem(new ID(guid));
            }
            return _items.Values.FirstOrDefault(i => string.Equals(i.Paths.FullPath, pathOrId, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        public string Name { get; set; } = "en";
    }
}

namespace Sitecore.Data.Items
{
    public class Item
    {
        private readonly List<Item> _children = new List<Item>();

        internal Item(ID id, string name, Item parent, TemplateItem template)
        {
            ID = id;
            Name = name;
            Parent = parent;
            Template = template;
            Paths = new ItemPath(this);
            parent?._children.Add(this);
        }

        public ID ID { get; }

        public string Name { get; }

        public Item Parent { get; }

        public IEnumerable<Item> Children => _children;

        public IEnumerable<Item> GetChildren() { return _children.ToList(); }

        public ItemPath Paths { get; }

        /// <summary>
        /// Every item reports language en and version number 1 here, however it was created;
        /// Sitecore items carry their own language and version.
        /// </summary>
        public Globalization.Language Language { get; } = new Globalization.Language();

        public Data.Version Version { get; } = new Data.Version();

        public TemplateItem Template { get; }

        public ItemData InnerData { get; } = new ItemData();
    }

    public class ItemPath
    {
        private readonly Item _item;

        internal ItemPath(Item item) { _item = item; }

        public string FullPath => (_item.Parent == null ? "" : _item.Parent.Paths.FullPath) + "/" + _item.Name;

        /// <summary>
        /// ContentPath equals FullPath in this stub; in Sitecore it is the path below the content
        /// root.
        /// </summary>
        public string ContentPath => FullPath;
    }

    public class TemplateItem
    {
        public TemplateItem(params TemplateFieldItem[] ownFields) { OwnFields = ownFields; }

        public TemplateFieldItem[] OwnFields { get; }
    }

    public class TemplateFieldItem
    {
        public TemplateFieldItem(ID id, string type)
        {
            ID = id;
            Type = type;
        }

        public ID ID { get; }

        public string Type { get; }
    }
}

namespace Sitecore.Rules
{
    public class RuleContext
    {
    }

    public class Rule<T> where T : RuleContext
    {
        public ID UniqueId { get; set; } = ID.NewID;

        public RuleCondition<T> Condition { get; set; }

        public List<Actions.RuleAction<T>> Actions { get; } = new List<Actions.RuleAction<T>>();
    }

    public class RuleList<T> where T : RuleContext
    {
        public List<Rule<T>> Rules { get; } = new List<Rule<T>>();

        // Runs each rule: when its condition holds, its actions are applied.
        public void Run(T ruleContext)
        {
            foreach (var rule in Rules)
            {
                if (rule.Condition == null || rule.Condition.Evaluate(ruleContext))
                {
                    rule.Actions.ForEach(a => a.Apply(ruleContext));
                }
            }
        }
    }
}

namespace Sitecore.Rules.Conditions
{
    public abstract class RuleCondition<T> where T : RuleContext
    {
        public string UniqueId { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();

        public abstract bool Evaluate(T ruleContext);
    }

    public class AndCondition<T> : RuleCondition<T> where T : RuleContext
    {
        public AndCondition(RuleCondition<T> leftOperand, RuleCondition<T> rightOperand)
        {
            LeftOperand = leftOperand;
            RightOperand = rightOperand;
        }

        public RuleCondition<T> LeftOperand { get; }

        public RuleCondition<T> RightOperand { get; }

        public override bool Evaluate(T ruleContext)
        {
            return LeftOperand.Evaluate(ruleContext) && RightOperand.Evaluate(ruleContext);
        }
    }
}

namespace Sitecore.Rules.Actions
{
    public abstract class RuleAction<T> where T : RuleContext
    {
        public string UniqueId { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();

        public abstract void Apply(T ruleContext);
    }
}

namespace Sitecore.Layouts
{
    public class RenderingReference
    {
        public Database Database { get; set; }

        public string UniqueId { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();

        public string Placeholder { get; set; }

        public RenderingSettings Settings { get; } = new RenderingSettings();
    }

    public class RenderingSettings
    {
        public string DataSource { get; set; }

        public RuleList<Rules.ConditionalRenderings.ConditionalRenderingsRuleContext> Rules { get; } = new RuleList<Rules.ConditionalRenderings.ConditionalRenderingsRuleContext>();
    }
}

namespace Sitecore.Rules.ConditionalRenderings
{
    public class ConditionalRenderingsRuleContext : RuleContext
    {
        public ConditionalRenderingsRuleContext(Layouts.RenderingReference reference) { Reference = reference; }

        public Layouts.RenderingReference Reference { get; }
    }
}

namespace Sitecore.Framework.Conditions
{
    public static class Condition
    {
        public static ConditionValidator<T> Requires<T>(T value, string argumentName)
        {
            return new ConditionValidator<T>(value, argumentName);
        }
    }

    public class ConditionValidator<T>
    {
        internal ConditionValidator(T value, string argumentName)
        {
            Value = value;
            ArgumentName = argumentName;
        }

        public T Value { get; }

        public string ArgumentName { get; }
    }

    public static class ValidatorExtensions
    {
        public static ConditionValidator<T> IsNotNull<T>(this ConditionValidator<T> validator) where T : class
        {
            if (validator.Value == null)
            {
                throw new ArgumentNullException(validator.ArgumentName);
            }
            return validator;
        }
    }
}
