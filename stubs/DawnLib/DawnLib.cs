// Stand-in for DawnLib (the content library the plug-in registers its terminal command, store
// predicates, pricing and save data through), with only the members the plug-in calls. Terminal
// commands answer their keyword; the save container keeps values in a file per save file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Configuration;
using DunGen.Graph;
using UnityEngine;

namespace Dawn
{
    public class NamespacedKey
    {
        protected NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(@namespace, key);

        public override bool Equals(object obj) => obj is NamespacedKey other && other.Namespace == Namespace && other.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => Namespace + ":" + Key;
    }

    public sealed class NamespacedKey<T> : NamespacedKey
    {
        NamespacedKey(string @namespace, string key) : base(@namespace, key) { }

        public new static NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);
    }

    public interface IProvider<T>
    {
        T Provide();
    }

    public sealed class SimpleProvider<T> : IProvider<T>
    {
        readonly T value;
        public SimpleProvider(T value) => this.value = value;
        public T Provide() => value;
    }

    public class TerminalPurchaseResult
    {
        public bool Purchasable { get; private set; }
        public bool Visible { get; private set; }
        public TerminalNode FailNode { get; private set; }

        public static TerminalPurchaseResult Success() => new TerminalPurchaseResult { Purchasable = true, Visible = true };
        public static TerminalPurchaseResult Hidden() => new TerminalPurchaseResult();

        public TerminalPurchaseResult SetFailNode(TerminalNode node)
        {
            FailNode = node;
            return this;
        }
    }

    /// <summary>
    /// Named text values kept in one save file beside the game's save (a JSON object of
    /// "namespace:key" to text); Set writes the file. A file that can't be read marks the
    /// container as corrupted.
    /// </summary>
    public class PersistentDataContainer
    {
        static readonly List<PersistentDataContainer> corrupted = new List<PersistentDataContainer>();
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly string path;

        /// <summary>The containers whose file could not be read.</summary>
        static IEnumerable<PersistentDataContainer> HasCorruptedData => corrupted;

        internal PersistentDataContainer(string path)
        {
            this.path = path;
            try
            {
                if (File.Exists(path)) values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                corrupted.Add(this);
            }
        }

        public void Set<T>(NamespacedKey key, T value)
        {
            values[key.ToString()] = Convert.ToString(value);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }

        public bool TryGet<T>(NamespacedKey key, out T value)
        {
            value = default;
            if (!values.TryGetValue(key.ToString(), out var stored)) return false;
            value = (T)Convert.ChangeType(stored, typeof(T));
            return true;
        }
    }

    public enum ClearText { None, Result }
    public enum MatchInsert { Above, Below, Replace }
    public enum MatchIndex { First, Last, All }

    public sealed class TerminalCommandBasicInformation
    {
        public TerminalCommandBasicInformation(string commandName, string category, string description, ClearText clearText)
        {
            CommandName = commandName;
            Category = category;
            Description = description;
            ClearText = clearText;
        }

        public string CommandName { get; }
        public string Category { get; }
        public string Description { get; }
        public ClearText ClearText { get; }
    }

    public sealed class DawnEventDrivenCommandInfo
    {
        public TerminalNode ResultNode { get; internal set; }
        internal Action<Terminal, TerminalNode> OnTerminalEvent;
    }

    public sealed class DawnTerminalCommandInfo
    {
        public NamespacedKey<DawnTerminalCommandInfo> Key { get; internal set; }
        public List<string> Keywords { get; internal set; } = new List<string>();
        public DawnEventDrivenCommandInfo EventDrivenCommandInfo { get; internal set; }
    }

    public sealed class TerminalCommandBuilder
    {
        internal readonly DawnTerminalCommandInfo Info = new DawnTerminalCommandInfo();

        public TerminalCommandBuilder SetKeywords(List<string> keywords)
        {
            Info.Keywords = keywords;
            return this;
        }

        public TerminalCommandBuilder DefineEventDrivenCommand(Action<EventDrivenCommandBuilder> build)
        {
            var eventBuilder = new EventDrivenCommandBuilder();
            build(eventBuilder);
            Info.EventDrivenCommandInfo = eventBuilder.Info;
            return this;
        }
    }

    public sealed class EventDrivenCommandBuilder
    {
        internal readonly DawnEventDrivenCommandInfo Info = new DawnEventDrivenCommandInfo { ResultNode = ScriptableObject.CreateInstance<TerminalNode>() };

        public EventDrivenCommandBuilder SetResultNodeDisplayText(Func<string> text)
        {
            Info.ResultNode.displayText = text();
            return this;
        }

        public EventDrivenCommandBuilder SetOnTerminalEvent(Action<Terminal, TerminalNode> onEvent)
        {
            Info.OnTerminalEvent = onEvent;
            return this;
        }
    }

    /// <summary>
    /// Inserts text into a keyword's node next to the first (or last) match of an anchor; the
    /// terminal applies it whenever a line is typed.
    /// </summary>
    public sealed class TerminalTextModifier
    {
        readonly string anchor;
        readonly IProvider<string> text;
        MatchInsert insert = MatchInsert.Below;
        MatchIndex index = MatchIndex.First;
        string keyword;
        TerminalNode node;
        string original;

        public TerminalTextModifier(string anchor, IProvider<string> text)
        {
            this.anchor = anchor;
            this.text = text;
            DawnLib.Modifiers.Add(this);
        }

        public TerminalTextModifier SetNodeFromKeyword(string word)
        {
            keyword = word;
            return this;
        }

        public TerminalTextModifier SetInsertStyle(MatchInsert style)
        {
            insert = style;
            return this;
        }

        public TerminalTextModifier SetIndexStyle(MatchIndex style)
        {
            index = style;
            return this;
        }

        internal void Apply(Terminal terminal)
        {
            var target = terminal.terminalNodes.allKeywords.Find(k => k.word == keyword)?.specialKeywordResult;
            if (target == null) return;
            if (target != node) (node, original) = (target, target.displayText);
            var at = index == MatchIndex.Last ? original.LastIndexOf(anchor, StringComparison.Ordinal) : original.IndexOf(anchor, StringComparison.Ordinal);
            if (at < 0) return;
            var added = text.Provide();
            node.displayText = insert switch
            {
                MatchInsert.Above => original.Insert(at, added),
                MatchInsert.Replace => original.Remove(at, anchor.Length).Insert(at, added),
                _ => original.Insert(at + anchor.Length, added),
            };
        }
    }

    public sealed class DawnDungeonInfo
    {
        public NamespacedKey Key { get; internal set; }
    }

    public sealed class DawnUnlockableItemInfo
    {
        public TerminalNode RequestNode { get; internal set; }
    }

    public static class DawnLib
    {
        static readonly List<DawnTerminalCommandInfo> commands = new List<DawnTerminalCommandInfo>();
        static readonly Dictionary<string, PersistentDataContainer> saves = new Dictionary<string, PersistentDataContainer>();

        public static DawnTerminalCommandInfo DefineTerminalCommand(NamespacedKey<DawnTerminalCommandInfo> key,
            TerminalCommandBasicInformation information, Action<TerminalCommandBuilder> build)
        {
            var builder = new TerminalCommandBuilder();
            build(builder);
            builder.Info.Key = key;
            commands.Add(builder.Info);
            return builder.Info;
        }

        /// <summary>The container of the save file the game has loaded.</summary>
        public static PersistentDataContainer GetCurrentSave()
        {
            var file = GameNetworkManager.Instance?.currentSaveFileName;
            if (file == null) return null;
            if (!saves.TryGetValue(file, out var save))
                saves[file] = save = new PersistentDataContainer(Path.Combine(Application.persistentDataPath, file + ".dawn.json"));
            return save;
        }

        internal static readonly List<TerminalTextModifier> Modifiers = new List<TerminalTextModifier>();

        static DawnLib() => Terminal.CommandHook = RunCommand;

        /// <summary>Finds the command the first typed word belongs to, runs its event and gives its result node.</summary>
        static TerminalNode RunCommand(Terminal terminal, string[] words)
        {
            foreach (var modifier in Modifiers) modifier.Apply(terminal);
            var refused = Dusk.DuskContent.Refresh(terminal, words);
            if (refused != null) return refused;
            foreach (var command in commands)
            {
                if (!command.Keywords.Contains(words[0]) || command.EventDrivenCommandInfo == null) continue;
                var node = command.EventDrivenCommandInfo.ResultNode;
                command.EventDrivenCommandInfo.OnTerminalEvent?.Invoke(terminal, node);
                return node;
            }
            return null;
        }

        public static bool TryGetDawnInfo(this DungeonFlow flow, out DawnDungeonInfo info)
        {
            info = new DawnDungeonInfo { Key = NamespacedKey.From("game", flow.name.ToLowerInvariant()) };
            return true;
        }

        public static DawnUnlockableItemInfo GetDawnInfo(this UnlockableItem unlockable) =>
            unlockable.shopSelectionNode == null ? null : new DawnUnlockableItemInfo { RequestNode = unlockable.shopSelectionNode };
    }
}

namespace Dusk
{
    using Dawn;

    public abstract class DuskTerminalPredicate : ScriptableObject
    {
        public abstract void Register(NamespacedKey namespacedKey);
        public abstract TerminalPurchaseResult CanPurchase();
    }

    public abstract class DuskPricingStrategy : ScriptableObject, IProvider<int>
    {
        public abstract void Register(NamespacedKey id);
        public abstract int Provide();
    }

    /// <summary>
    /// The store entries (items and ship furniture) the content loader registered with their
    /// definition, pricing and predicate. Before each typed line the prices are provided again;
    /// "buy <name>" gives the request node of the first entry of that name its predicate lets
    /// through, or the fail node of the first one refused (the terminal's "nothing by that name"
    /// node without one).
    /// </summary>
    public static class DuskContent
    {
        static readonly List<(string name, TerminalNode request, Action<int> price, DuskPricingStrategy pricing, DuskTerminalPredicate predicate)> entries = new();

        static ConfigFile config;

        public static void RegisterItem(NamespacedKey key, DuskItemDefinition definition, Item item, TerminalNode request, DuskPricingStrategy pricing,
            DuskTerminalPredicate predicate) =>
            Register(key, definition, item.itemName, request, price => item.creditsWorth = price, pricing, predicate);

        public static void RegisterUnlockable(NamespacedKey key, DuskUnlockableDefinition definition, UnlockableItem unlockable, TerminalNode request,
            TerminalNode confirmed, DuskPricingStrategy pricing, DuskTerminalPredicate predicate) =>
            Register(key, definition, unlockable.unlockableName, request, price => request.itemCost = confirmed.itemCost = price, pricing, predicate);

        // Each definition's cost is bound in the library's content config, whose value then wins.
        static void Register(NamespacedKey key, DuskContentDefinition definition, string name, TerminalNode request, Action<int> price,
            DuskPricingStrategy pricing, DuskTerminalPredicate predicate)
        {
            config ??= new ConfigFile(Path.Combine(BepInEx.BaseUnityPlugin.ConfigDirectory, "DawnLib.content.cfg"), true);
            definition.Config = new DuskConfig { Cost = config.Bind(key.ToString(), "Cost", definition.Cost, "The store price.") };
            pricing.Register(key);
            predicate.Register(key);
            entries.Add((name.ToLowerInvariant(), request, price, pricing, predicate));
        }

        internal static TerminalNode Refresh(Terminal terminal, string[] words)
        {
            foreach (var entry in entries) entry.price(entry.pricing.Provide());
            if (words.Length < 2 || !"buy".StartsWith(words[0])) return null;
            var typed = string.Join(" ", words, 1, words.Length - (int.TryParse(words[^1], out _) && words.Length > 2 ? 2 : 1));
            TerminalNode refused = null;
            foreach (var entry in entries.FindAll(e => e.name.StartsWith(typed)))
            {
                var result = entry.predicate.CanPurchase();
                if (result.Purchasable) return entry.request;
                refused ??= result.FailNode ?? terminal.terminalNodes.specialNodes[11];
            }
            return refused;
        }
    }

    public class DuskConfig
    {
        public ConfigEntry<int> Cost;
    }

    /// <summary>A content definition's cost, and the config the library binds for it at registration.</summary>
    public abstract class DuskContentDefinition : ScriptableObject
    {
        public int Cost;
        public DuskConfig Config;
    }

    public class DuskItemDefinition : DuskContentDefinition { }

    public class DuskUnlockableDefinition : DuskContentDefinition { }
}
