/*
 * Saves and restores the AI layer's objects as JSON through reflection, in two passes each way.
 * Writer.Fields walks an object's saved fields and gives every entity it meets an index in order
 * of first encounter. Table then emits one record per entity with its type name, the constructor
 * arguments from Args and its own fields, and the table grows while it runs as those fields reach
 * further entities. Reader's constructor first creates every entity from its type name and
 * arguments, so that FillTable can then fill fields that point at any entity, including ones that
 * point back. Both sides name fields through the same cached Layout, so the names written match
 * the names read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// Reflection save/load of the AI layer's reachable object graph.
/// Entities are indexed in order of first encounter; everything else
/// is inlined. Values holding GameObjects go through the game table.
/// </summary>
internal static class AiSave
{
    /// <summary>
    /// Types written once in the entity table and referenced elsewhere by index; anything not
    /// listed here is inlined where it is found. Args must describe, and the Reader constructor
    /// must rebuild, each type listed.
    /// </summary>
    private static readonly Type[] Entities =
    [
        typeof(AiSystem), typeof(AiSector), typeof(AiAgent), typeof(AiFleet), typeof(AiShip),
        typeof(MissionOp), typeof(CharacterOp), typeof(FleetOp),
        typeof(FleetTask), typeof(GarrisonTask),
    ];

    /// <summary>
    /// Per-type cache of saved field names paired with their fields, filled lazily by Layout and
    /// guarded by a lock on this dictionary itself.
    /// </summary>
    private static readonly Dictionary<Type, List<(string Name, FieldInfo Field)>> Layouts = [];

    /// <summary>
    /// Exact type match: a subclass of a listed type is not treated as an entity and falls through
    /// to the other cases in Value and Read.
    /// </summary>
    private static bool IsEntity(Type t) => Array.IndexOf(Entities, t) >= 0;

    // Fields left out of the save, matched by their declared or
    // compiler-generated "<Name>k__BackingField" name.
    private static bool NotSaved(Type t, FieldInfo f) => f.Name switch
    {
        "<Dirty>k__BackingField" or "<NextOpKey>k__BackingField"
            or "<NextTaskKey>k__BackingField" or "<NextFleetOpKey>k__BackingField"
            or "<NextCharacterOpKey>k__BackingField" => true,
        "_fProduct" => t == typeof(DefencePlanner) || t == typeof(TroopPlanner)
            || t == typeof(SystemFighterPlanner) || t == typeof(FleetFighterPlanner)
            || t == typeof(CapitalShipPlanner),
        "_product" => t == typeof(TroopPlanner) || t == typeof(SystemFighterPlanner)
            || t == typeof(FleetFighterPlanner) || t == typeof(CapitalShipPlanner),
        "_cursor" => t == typeof(NamingPlanner),
        _ => false,
    };

    /// <summary>
    /// Fields dropped for every declaring type: delegates, references to the shared world, game and
    /// catalogue services, and a fixed set of names. Because Fill walks the same layout, loading
    /// never touches these, so they keep whatever the reused or uninitialised object already holds.
    /// </summary>
    private static bool Skipped(FieldInfo f)
        => typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(WorldModel)
            || f.FieldType == typeof(GameState) || f.FieldType == typeof(Catalogue)
            || f.FieldType == typeof(Clone) || f.FieldType == typeof(ComputerController)
            || f.Name is "_systemFields" or "_queues" or "_unitFields" or "_frozenContents"
                or "<IssueTrace>k__BackingField" or "<StepTrace>k__BackingField";

    /// <summary>
    /// Builds the ordered list of saved fields for a type, which Writer.Fields and Reader.Fill both
    /// walk, so stored names and the fields they map to stay in step.
    /// </summary>
    private static List<(string, FieldInfo)> Layout(Type t)
    {
        lock (Layouts)
        {
            if (Layouts.TryGetValue(t, out var built))
                return built;

            // Collects the class chain with the most-base class first, so inherited fields come
            // before the ones a subclass adds.
            var line = new List<Type>();
            for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                line.Insert(0, c);

            var result = new List<(string, FieldInfo)>();
            foreach (var c in line)
                foreach (var f in c.GetTypeInfo().DeclaredFields.Where(f => !f.IsStatic))
                {
                    if (Skipped(f) || NotSaved(t, f))
                        continue;

                    // Auto-property backing fields are saved under the property name:
                    // "<Dirty>k__BackingField" becomes "Dirty".
                    string name = f.Name.StartsWith('<')
                        ? f.Name.Substring(1, f.Name.IndexOf('>') - 1)
                        : f.Name;
                    // A name already taken by an earlier base-class field gets its declaring class
                    // as a prefix: if Base and Derived both declare _count, the second is saved as
                    // "Derived._count".
                    if (result.Any(e => e.Item1 == name)) name = c.Name + "." + name;
                    result.Add((name, f));
                }

            // Stored while still under the lock, so concurrent callers build each layout only
            // once.
            return Layouts[t] = result;
        }
    }

    /// <summary>
    /// Maps a type tag back to a type when reading object-typed fields: five primitive and string
    /// types plus every entity, keyed by their short type names such as "Int32" or "AiFleet".
    /// </summary>
    private static readonly Dictionary<string, Type> Tags = new[]
    {
        typeof(int), typeof(uint), typeof(long), typeof(bool), typeof(string)
    }.Concat(Entities).ToDictionary(t => t.Name);

    /// <summary>The type itself when it is a generic dictionary, else null.</summary>
    private static Type? DictionaryOf(Type t)
        => t.IsGenericType && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)) ? t : null;

    /// <summary>Element type of arrays and IEnumerable&lt;T&gt;.</summary>
    private static Type? ElementOf(Type t)
        => t.IsArray ? t.GetElementType()
            : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    /// <summary>Type tag of a value held in an object field: "g" for
    /// game objects, else the name of its type.</summary>
    private static string Tag(object v) => v is GameObject ? "g" : v.GetType().Name;

    /// <summary>
    /// r turns a game object into the number stored for it. Table lists the entities reached by
    /// earlier Fields calls, plus any that their own fields reach in turn.
    /// </summary>
    internal sealed class Writer(Func<GameObject, uint> r)
    {
        /// <summary>
        /// Reference identity, so two entities that compare as equal still get separate ids.
        /// </summary>
        private readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
        private readonly List<object> _order = [];

        /// <summary>
        /// Returns an entity's index and assigns the next one on first sight: the first three
        /// distinct entities met get 0, 1 and 2, however often each recurs.
        /// </summary>
        private int Id(object e)
        {
            if (!_ids.TryGetValue(e, out int id)) { _ids[e] = id = _order.Count; _order.Add(e); }
            return id;
        }

        public JsonArray Table()
        {
            var t = new JsonArray();
            // The count is re-read on each pass because Fields can register more entities; the
            // loop ends only once no new ones appear.
            for (int i = 0; i < _order.Count; i++)
                t.Add(new JsonObject
                {
                    ["t"] = _order[i].GetType().Name,
                    ["a"] = Args(_order[i]),
                    ["f"] = Fields(_order[i]),
                });

            return t;
        }

        /// <summary>
        /// Arguments the Reader constructor needs to recreate each entity before its fields are
        /// filled. Their order must match the positions read there, for example MissionOp writes
        /// key, family, subtype and side as a[0] to a[3].
        /// </summary>
        private JsonArray Args(object e) => e switch
        {
            AiSystem s => [r(s.System)],
            AiSector s => [s.Sector.Definition.Common.Index],
            AiAgent a => [r(a.Agent)],
            AiFleet f => [r(f.Fleet)],
            AiShip s => [r(s.Ship)],
            MissionOp o => [o.Key, o.Class.Family, o.Class.Subtype, (int)o.Side],
            CharacterOp o => [o.Key, o.Type],
            FleetOp o => [o.Key],
            FleetTask t => [t.Type],
            GarrisonTask t => [t.Key],
            _ => throw new NotSupportedException(e.GetType().Name),
        };

        public JsonObject Fields(object o)
        {
            var result = new JsonObject();
            foreach (var (name, f) in Layout(o.GetType()))
            {
                var v = f.GetValue(o);
                result[name] = Value(v, f.FieldType);
            }

            return result;
        }

        /// <summary>
        /// Turns one value into JSON according to its declared type t. It tries, in turn, null,
        /// object-typed slots, scalars and known game types, entities, tuples, dictionaries, other
        /// sequences and finally nested classes of this namespace.
        /// </summary>
        private JsonNode? Value(object? v, Type t)
        {
            if (v == null) return null;
            // A Nullable<T> is handled as its T; a non-null value arrives boxed as T anyway.
            var underlying = Nullable.GetUnderlyingType(t) ?? t;

            // An `object` field keeps no declared type to reload from,
            // so the value carries its own tag.
            if (underlying == typeof(object))
                return new JsonArray(Tag(v), Value(v, v.GetType()));

            switch (v)
            {
                // Enums are written as their numeric value, widened to long so any underlying type
                // fits; Read turns the value back with Enum.ToObject.
                case Enum: return Convert.ToInt64(v);
                case int i: return i;
                case uint u: return u;
                case long i: return i;
                case bool b: return b;
                case double d: return d;
                case string s: return s;
                case GameObject g: return r(g);
                // Stored as their definition index so a rebuilt world can
                // find the same sector.
                case Sector s: return s.Definition.Common.Index;
                // Family and subtype as a pair.
                case OpClass c: return new JsonArray(c.Family, c.Subtype);
            }

            // Entities become their table index, which also queues them for Table.
            if (IsEntity(v.GetType())) return Id(v);

            // Tuples: ordinal slots only.
            if (v is ITuple tup && underlying.IsValueType)
            {
                // Slot types come from the declared tuple type, so an (int, AiFleet) holding 5 and
                // the fleet with id 3 writes [5, 3].
                var slots = underlying.GetGenericArguments();
                var a = new JsonArray();
                for (int i = 0; i < tup.Length; i++) a.Add(Value(tup[i], slots[i]));

                return a;
            }

            var dict = DictionaryOf(underlying);
            if (dict != null)
            {
                var slots = dict.GetGenericArguments();
                var a = new JsonArray();
                // Each entry is written as a [key, value] pair, so keys need not be strings.
                foreach (DictionaryEntry e in (IDictionary)v)
                    a.Add(new JsonArray(Value(e.Key, slots[0]), Value(e.Value, slots[1])));

                return a;
            }

            // Checked after dictionaries because a dictionary is also an enumerable of pairs.
            if (v is IEnumerable en && ElementOf(underlying) != null)
            {
                var a = new JsonArray();
                foreach (object? x in en) a.Add(Value(x, ElementOf(underlying)!));

                return a;
            }

            // Other classes of the AI namespace are inlined as their own field objects, so two
            // references to one such object are written, and later read, as two separate copies.
            if (underlying.Namespace == typeof(AiSave).Namespace && underlying.IsClass)
                return Fields(v);

            throw new NotSupportedException($"AI field type {underlying} cannot be saved.");
        }
    }

    /// <summary>
    /// Rebuilds the AI graph from a saved table in two steps: the constructor creates every entity,
    /// then FillTable or Fill sets fields that may point at any of them.
    /// </summary>
    internal sealed class Reader
    {
        private readonly GameState _game;
        private readonly Func<uint, GameObject?> _o;
        private readonly JsonArray _table;
        /// <summary>
        /// Entity instances by table index; Read resolves entity ids through this array.
        /// </summary>
        private readonly object[] _entities;

        public Reader(GameState game, WorldModel model, Func<uint, GameObject?> o, JsonArray table)
        { _game = game; _o = o; _table = table; _entities = new object[table.Count];
            for (int i = 0; i < table.Count; i++)
            {
                var a = table[i]!["a"]!.AsArray();
                uint G(int k) => a[k]!.GetValue<uint>();
                int I(int k) => a[k]!.GetValue<int>();
                _entities[i] = (string)table[i]!["t"]! switch
                {
                    // Constructor arguments are read from the positions Writer.Args wrote them in;
                    // an unknown op class or entity type name stops the load with
                    // InvalidDataException.
                    nameof(AiSystem) => new AiSystem((StarSystem)o(G(0))!, model),
                    nameof(AiSector) => new AiSector(Sector(G(0))),
                    nameof(AiAgent) => new AiAgent((Agent)o(G(0))!),
                    nameof(AiFleet) => new AiFleet((Fleet)o(G(0))!),
                    nameof(AiShip) => new AiShip(o(G(0))!),
                    nameof(MissionOp) => new MissionOp(I(0), OpClass.Of(G(1), I(2))
                                        ?? throw new InvalidDataException("unknown op class"), (Owner)I(3)),
                    nameof(CharacterOp) => new CharacterOp(I(0), I(1)),
                    nameof(FleetOp) => new FleetOp(I(0)),
                    nameof(FleetTask) => new FleetTask(I(0)),
                    nameof(GarrisonTask) => new GarrisonTask(I(0)),
                    string t => throw new InvalidDataException("unknown AI entity " + t),
                };
            }
        }

        /// <summary>
        /// Finds the sector with the given definition index, throwing from First if no sector in
        /// the game has it.
        /// </summary>
        private Sector Sector(uint index) => _game.Sectors.First(s => s.Definition.Common.Index == index);

        public void FillTable()
        {
            // Fills each entity from its stored field object, matched by position with the
            // instances built in the constructor.
            for (int i = 0; i < _table.Count; i++)
                Fill(_entities[i], _table[i]!["f"]!.AsObject());
        }

        public void Fill(object o, JsonObject j)
        {
            foreach (var (name, f) in AiSave.Layout(o.GetType()))
            {
                // A field missing from the JSON keeps whatever the constructor or uninitialised
                // object left in it.
                if (!j.TryGetPropertyValue(name, out var n))
                    continue;

                // Fixed-size int[] fields are refilled in place; older saves wrote them without
                // their trailing zeros.
                if (n is JsonArray from && f.GetValue(o) is int[] into)
                {
                    // Clearing first leaves entries past the stored length at zero: storing [4, 7]
                    // into a length-5 array gives 4, 7, 0, 0, 0.
                    Array.Clear(into);
                    for (int i = 0; i < from.Count; i++) into[i] = from[i]!.GetValue<int>();
                    continue;
                }

                // The same in-place refill for bool[] fields, where entries past the stored length
                // end up false.
                if (n is JsonArray fromb && f.GetValue(o) is bool[] intob)
                {
                    Array.Clear(intob);
                    for (int i = 0; i < fromb.Count; i++) intob[i] = fromb[i]!.GetValue<bool>();
                    continue;
                }

                // Mutable collections: refill the existing buffer rather
                // than assigning an incompatible type.
                if (n is JsonArray && f.GetValue(o) is not null && f.GetValue(o) is not ITuple
                    && f.GetValue(o) is IEnumerable && f.GetValue(o) is not Array && f.FieldType != typeof(object))
                    Refill(f.GetValue(o)!, n, f.FieldType);
                else
                    f.SetValue(o, Read(n, f.FieldType));
            }
        }

        /// <summary>Refills a mutable collection in place.</summary>
        private void Refill(object collection, JsonNode n, Type t)
        {
            var list = n.AsArray();
            // The dictionary check uses the collection's runtime type, so a field declared as an
            // interface is refilled according to the object it actually holds.
            var dict = DictionaryOf(collection.GetType());
            if (dict != null)
            {
                var slots = dict.GetGenericArguments();
                var target = (IDictionary)collection;

                // Cleared first so the loaded entries replace, rather than add to, what the
                // constructor put there.
                target.Clear();
                foreach (var e in list)
                    target.Add(Read(e![0], slots[0])!, Read(e[1], slots[1])!);
            }
            else
            {
                var type = collection.GetType();
                var elem = ElementOf(type)!;
                // Other collections are driven through their public Clear and Add(T) methods,
                // found by reflection on the runtime type.
                type.GetMethod("Clear")!.Invoke(collection, null);
                var add = type.GetMethod("Add", [elem])!;
                foreach (var e in list)
                    add.Invoke(collection, [Read(e, elem)]);
            }
        }

        /// <summary>
        /// Inverse of Writer.Value: rebuilds a value of declared type t from its JSON, checking
        /// cases in a matching order.
        /// </summary>
        private object? Read(JsonNode? n, Type t)
        {
            if (n == null) return null;
            var underlying = Nullable.GetUnderlyingType(t) ?? t;

            if (underlying == typeof(object))
            {
                // "g" marks a game object; any other tag names its type.
                string tag = (string)n[0]!;
                // An object-typed slot stored as [tag, value] is read as the type the tag names,
                // so ["Int32", 5] gives a boxed 5 and ["g", 12] gives game object 12.
                return Read(n[1], tag == "g" ? typeof(GameObject) : AiSave.Tags[tag]);
            }

            if (underlying.IsEnum) return Enum.ToObject(underlying, n.GetValue<long>());
            // Primitives and strings go through System.Text.Json, which also covers the double
            // values Value writes.
            if (underlying.IsPrimitive || underlying == typeof(string))
                return n.Deserialize(underlying);

            // Game-object ids are resolved by the supplied lookup, whose result may be null.
            if (typeof(GameObject).IsAssignableFrom(underlying)) return _o(n.GetValue<uint>());
            if (underlying == typeof(Sector)) return Sector(n.GetValue<uint>());
            if (underlying == typeof(OpClass)) return OpClass.Of(n[0]!.GetValue<uint>(), n[1]!.GetValue<int>());
            // Entities resolve to the instances built in the constructor, so the same id read
            // twice yields the same object.
            if (AiSave.IsEntity(underlying)) return _entities[n.GetValue<int>()];

            // Arrays are rebuilt at their stored length.
            if (underlying.IsArray)
            {
                var list = n.AsArray();
                var array = Array.CreateInstance(underlying.GetElementType()!, list.Count);
                for (int i = 0; i < list.Count; i++) array.SetValue(Read(list[i], underlying.GetElementType()!), i);
                return array;
            }

            if (underlying.IsValueType && typeof(ITuple).IsAssignableFrom(underlying))
            {
                var slots = underlying.GetGenericArguments();
                return Activator.CreateInstance(underlying, slots
                    .Select((x, i) => Read(n[i], x)).ToArray());
            }

            // Collections not already held by a field are created with their parameterless
            // constructor and then refilled.
            if (DictionaryOf(underlying) != null || (underlying.IsGenericType && ElementOf(underlying) != null))
            {
                var col = Activator.CreateInstance(underlying)!;
                Refill(col, n, underlying);
                return col;
            }

            if (underlying.Namespace == typeof(AiSave).Namespace && underlying.IsClass)
            {
                // Fill an uninitialised instance: no constructor runs.
                var o = RuntimeHelpers.GetUninitializedObject(underlying);
                Fill(o, n.AsObject());
                return o;
            }

            throw new InvalidDataException($"AI field type {underlying} cannot be loaded.");
        }
    }
}
