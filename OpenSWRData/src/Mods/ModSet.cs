/*
 * Builds an edited copy of the game's SD record tables and TB tables from mods' JSON files. The
 * constructor parses the SD bytes into SdTable objects, copies the TB lists and registers every
 * base record under a "base:XXXXXXXX" id. Apply is called once per mod: it walks that mod's JSON
 * files and sends each record to ApplyRecord, which adds, overrides or removes SD records or
 * queues table and parameter edits, appending problems to the shared error list instead of
 * throwing. Sector references and table replacements are only queued, so Finish must run after
 * every Apply; it resolves them, sets added systems' families and passes everything to
 * GameDefinitions.Build.
 */
using System.Text.Json;
using OpenSWR.Data.Common;
using OpenSWR.Data.Dat;
using static OpenSWR.Data.Dat.GameDefinitions;

namespace OpenSWR.Data.Mods;

/// <summary>One <c>STARWARS.DAT</c>'s worth of mutable copies: SD tables plus the TB tables a mod may edit.</summary>
internal sealed class ModSet
{
    /// <summary>
    /// StringModule stamped on every record this class adds, in place of the base game's module;
    /// the record's name is kept in _names instead of a string id.
    /// </summary>
    private const uint ModModule = 240;

    /// <summary>
    /// SD file name to its parsed, editable table; every edit in this class writes into these
    /// tables.
    /// </summary>
    private readonly Dictionary<string, SdTable> _sd;
    /// <summary>
    /// Working TB data; its lists are rebuilt in the constructor, so replacing or adding entries
    /// here leaves the caller's lists unchanged.
    /// </summary>
    private readonly TbSet _tb;
    /// <summary>
    /// Shared with the caller: every rejected file, record or field adds one line here and loading
    /// carries on.
    /// </summary>
    private readonly List<string> _errors;
    /// <summary>
    /// Full id ("base:0000001A" or "modId:name") to the record's file and Index; removals delete
    /// from it, and lookups for override, remove, from and references all go through it.
    /// </summary>
    private readonly Dictionary<string, (string File, uint Index)> _ids = new();
    /// <summary>
    /// Per-record extras are keyed by file and Index rather than SdRef, because an added system's
    /// Family, and with it its SdRef, is only settled in Finish; RefOf converts the keys there.
    /// </summary>
    private readonly Dictionary<(string File, uint Index), string> _names = new();
    private readonly Dictionary<(string File, uint Index), string> _pictures = new();
    private readonly Dictionary<(string File, uint Index), string> _descriptions = new();
    private readonly Dictionary<(string File, uint Index), string> _models = new();
    /// <summary>
    /// Text telling which mod file last added or edited a record, returned by Finish for validation
    /// messages.
    /// </summary>
    private readonly Dictionary<(string File, uint Index), string> _origin = new();
    // Systems this mod added: their SYSTEMSD Family follows their sector's group, which may be another file's record.
    private readonly HashSet<(string File, uint Index)> _addedSystems = [];
    // Record-valued fields, resolved once every file has been applied (a reference may point at a record a later file adds).
    private readonly List<(string File, uint Index, SdField Field, string Target, string Where)> _refs = [];
    /// <summary>
    /// Upper-case table name to its pending replacement; a later replace of the same table
    /// overwrites the earlier one, and entries are only resolved in Finish.
    /// </summary>
    private readonly Dictionary<string, (string Type, List<RawEntry> Entries, string Where)> _tables = new();
    /// <summary>
    /// Keys are table names, or "G &lt;hex id&gt;" / "S &lt;hex id&gt;" for parameters; values name
    /// the mod and file that last changed them.
    /// </summary>
    private readonly Dictionary<string, string> _tableOrigin = new();

    /// <summary>
    /// The sd dictionary must hold every file that Fields names, or the loop below throws when it
    /// looks the file up.
    /// </summary>
    public ModSet(Dictionary<string, byte[]> sd, TbSet tb, List<string> errors)
    {
        // Each table is parsed from its bytes here and serialized again with ToBytes in Finish.
        _sd = sd.ToDictionary(x => x.Key, x => SdTable.Read(x.Value));
        _tb = new TbSet(
            tb.Tables.ToDictionary(x => x.Key, x => x.Value.ToList()),
            tb.SeedFamilies.ToDictionary(x => x.Key, x => x.Value.ToList()),
            [.. tb.General],
            [.. tb.Side]);
        _errors = errors;
        // Only files listed in Fields get ids, so records of any other loaded SD file cannot be
        // targeted by a mod.
        foreach (var file in Fields.Keys)
            foreach (var r in _sd[file].Records) _ids[BaseId(r.Ref)] = (file, r.Index);
    }

    /// <summary>One line per record of the base game: its id, its record type and its name.</summary>
    public static List<string> BaseIds(GameDefinitions d, IReadOnlyDictionary<int, string> text)
    {
        var lines = new List<string>();
        // Files whose name appears in no RecordType are skipped, so the output lists only records
        // a mod can address.
        foreach (var (file, _, records) in d.SdFiles)
        {
            RecordType? type = Types.FirstOrDefault(t => t.Files.Contains(file));
            if (type is null) continue;
            // Each line is tab-separated; the name column is only filled for records whose
            // StringModule is Records, with a missing text id giving an empty name.
            foreach (var r in records)
                lines.Add($"base:{r.Common.Ref:X8}\t{type.Name}\t{(r.Common.StringModule == Common.Strings.StringModule.Records ? text.GetValueOrDefault((int)r.Common.StringId, "") : "")}");
        }
        return lines;
    }

    /// <summary>
    /// Eight upper-case hex digits, so "base:0x1a" and "base:1A" both normalize through FullId to
    /// "base:0000001A".
    /// </summary>
    private static string BaseId(uint sdRef) => $"base:{sdRef:X8}";

    // ---- JSON records ----

    /// <summary>Applies a mod's <c>*.json</c> files to this copy. A file that does not parse, or a record that names an
    /// unknown type, an unknown id, or a field its type does not have, is reported as an error; the rest are kept.
    /// Every record of a file is applied before the next file, so a later file can reference what an earlier one added.</summary>
    public void Apply(ModManifest mod)
    {
        // Files are taken in ordinal path order across all subfolders, which makes the order of
        // application, and so which edit wins, fixed regardless of the file system.
        foreach (var path in Directory.GetFiles(mod.Dir, "*.json", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(mod.Dir, path).Replace('\\', '/');
            // Only the manifest at the mod's root is skipped; a mod.json in a subfolder is read as
            // records.
            if (rel == "mod.json") continue;

            JsonDocument doc;
            // Comments and trailing commas are accepted; a read or parse failure drops this whole
            // file and moves on to the next.
            try { doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { _errors.Add($"{mod.Id} {rel}: {e.Message}"); continue; }

            using (doc)
            {
                // The root must be an object whose "records" property is an array; anything else
                // rejects the file without touching any record.
                if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("records", out var list) || list.ValueKind != JsonValueKind.Array)
                {
                    _errors.Add($"{mod.Id} {rel}: expected an object {{\"records\": [ … ]}}.");
                    continue;
                }
                // Counts every array element, including ones that fail, so the reported position
                // matches the element's index in the array.
                var n = 0;
                foreach (var e in list.EnumerateArray())
                {
                    // Exceptions of the listed kinds, for example from JsonElement.GetString on a
                    // non-string value, become one error for this record; earlier changes the
                    // record already made stay in place.
                    try { ApplyRecord(mod, rel, e, n); }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
                    { _errors.Add($"{mod.Id} {rel}: record {n}: {ex.Message}"); }
                    n++;
                }
            }
        }
    }

    /// <summary>
    /// Checks op, type and id in that order and sends the record to table handling, Add, remove or
    /// override; each failure adds one error and returns.
    /// </summary>
    private void ApplyRecord(ModManifest mod, string file, JsonElement e, int position)
    {
        // Starts with the array position and is narrowed to the id once one is present, then to
        // the normalized id, so messages name the record as precisely as known.
        var where = $"{mod.Id} {file}: record {position}";
        if (e.ValueKind != JsonValueKind.Object) { _errors.Add(where + ": not a JSON object."); return; }

        // Returns null both for a missing key and for a key whose value is not a string, so such
        // records fall into the error branches below.
        string? Str(string key) => e.ValueKind is JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var op = Str("op");
        var typeName = Str("type");
        var id = Str("id");
        if (id != null) where = $"{mod.Id} {file}: {id}";
        if (op is not ("add" or "override" or "remove" or "replace")) { _errors.Add(where + ": op: must be add, override, remove or replace."); return; }

        // Table and parameter types have no SD record behind them and follow their own rules in
        // ApplyTable.
        if (typeName is "table" or "seedTable" or "generalParam" or "sideParam") { ApplyTable(mod, file, e, op, typeName, id, where); return; }

        var type = Types.FirstOrDefault(t => t.Name == typeName);
        if (type is null) { _errors.Add(where + ": type: unknown '" + typeName + "' (sector, system, capitalShip, fighter, troop, facility, specialForce, minorCharacter, majorCharacter, mission, table, seedTable, generalParam, sideParam)."); return; }
        if (id is null) { _errors.Add(where + ": id: required."); return; }

        if (op == "add")
        {
            if (!type.Add) { _errors.Add(where + ": " + type.Name + " records cannot be added."); return; }
            // NewId prefixes the mod's id, so two mods can add records with the same plain name
            // without clashing.
            var full = NewId(mod, id, where);
            if (full is null) return;
            // Duplicate ids are rejected, including a second add of the same name within one mod.
            if (_ids.ContainsKey(full)) { _errors.Add(where + ": id: '" + full + "' already exists."); return; }
            Add(mod, file, e, type, full, $"{mod.Id} {file}: {full}");
            return;
        }
        if (op == "replace") { _errors.Add(where + ": op: replace is for tables; use add, override or remove."); return; }

        // A plain name is read as this mod's own id; to edit another mod's record the full
        // "otherMod:name" form is needed.
        var key = FullId(mod, id);
        if (!_ids.TryGetValue(key, out var current)) { _errors.Add(where + ": id: no record '" + key + "' (removed, misspelt, or from a mod loaded later)."); return; }
        // A known id of another type is rejected, so a record cannot be edited with the fields of
        // a type it does not have.
        if (!type.Files.Contains(current.File)) { _errors.Add($"{where}: type: '{key}' is not a {type.Name} record."); return; }
        where = $"{mod.Id} {file}: {key}";

        if (op == "remove")
        {
            if (!type.Remove) { _errors.Add(where + ": " + type.Name + " records cannot be removed."); return; }
            var r = RefOf(current);
            // Protected holds SdRefs of records the game code uses by value; those stay even when
            // their type allows removal.
            if (ModValidator.Protected.Contains(r)) { _errors.Add($"{where}: cannot be removed: the game code refers to {r:X8} directly."); return; }
            var t = _sd[current.File];
            // The id was just found in _ids, so the record is assumed to exist; the null-forgiving
            // operator relies on that.
            t.Records.Remove(t.Find(current.Index)!);
            _ids.Remove(key);
            // Drops every extra and queued reference tied to this file and Index, so a later add
            // that reuses the Index does not inherit them.
            _names.Remove(current); _pictures.Remove(current); _descriptions.Remove(current); _models.Remove(current); _origin.Remove(current); _addedSystems.Remove(current);
            _refs.RemoveAll(x => (x.File, x.Index) == current);
            return;
        }

        // Family and from only make sense when a record is created; on an override they are
        // rejected before any field is written.
        foreach (var k in new[] { "from", "family" })
            if (e.TryGetProperty(k, out _)) { _errors.Add(where + ": " + k + ": only allowed on add (changing a record's family would change its SdRef)."); return; }

        var words = _sd[current.File].Find(current.Index)!;
        if (e.TryGetProperty("producer", out var prod)) SetProducer(words, prod, where);
        SetFields(mod, e, current, words, where);
        // The last mod to touch a record is the one reported as its origin.
        _origin[current] = $"{mod.Id} {file}: {key}";
    }

    /// <summary>
    /// Accepts "name" or "modId:name" and returns "modId:name"; for mod "foo", "bar:x" is rejected
    /// since the remainder "bar:x" contains a colon.
    /// </summary>
    private string? NewId(ModManifest mod, string raw, string where)
    {
        var rest = raw.StartsWith(mod.Id + ":") ? raw[(mod.Id.Length + 1)..] : raw;
        if (rest.Contains(':') || !System.Text.RegularExpressions.Regex.IsMatch(rest, @"^[A-Za-z0-9_.-]+$"))
        { _errors.Add(where + ": id: a new record's id is a plain name (letters, digits, '_', '.', '-'), optionally prefixed '" + mod.Id + ":'."); return null; }
        return mod.Id + ":" + rest;
    }

    /// <summary>
    /// Normalizes a reference: "base:0x1a" parses as hex 1A and becomes "base:0000001A", a "base:"
    /// with non-hex text is kept as given, other text with a colon is kept, and "x" becomes
    /// "modId:x".
    /// </summary>
    private static string FullId(ModManifest mod, string raw)
    {
        if (raw.StartsWith("base:"))
        {
            var h = raw[5..];
            if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
            return uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var r) ? BaseId(r) : raw;
        }
        return raw.Contains(':') ? raw : mod.Id + ":" + raw;
    }

    /// <summary>
    /// Creates the record by cloning from or from a blank, places it in the SD file whose family
    /// range holds the chosen family, picks its Index, registers the id and then writes its fields.
    /// </summary>
    private void Add(ModManifest mod, string file, JsonElement e, RecordType type, string id, string where)
    {
        SdEditRecord? from = null;
        string? fromFile = null;
        if (e.TryGetProperty("from", out var fromEl))
        {
            // A non-string from becomes "", which no id matches, so it is reported like a missing
            // record.
            var target = fromEl.ValueKind == JsonValueKind.String ? FullId(mod, fromEl.GetString()!) : "";
            // Only records already in _ids can be cloned, so the source must come from an earlier
            // file, an earlier record, or the base game.
            if (!_ids.TryGetValue(target, out var resolved)) { _errors.Add(where + ": from: no record '" + target + "' (it must be loaded before this record)."); return; }
            if (!type.Files.Contains(resolved.File)) { _errors.Add($"{where}: from: '{target}' is not a {type.Name} record."); return; }
            from = _sd[resolved.File].Find(resolved.Index)!;
            fromFile = resolved.File;
        }
        // The family is inherited from the cloned record, else the type's default; facility's
        // default is 0, which is not in its AddFamilies, so a new facility without from needs a
        // family.
        uint family = from?.Family ?? type.DefaultFamily;
        if (e.TryGetProperty("family", out var famEl))
        {
            // A system's family is set in Finish from its sector, so it cannot be chosen here.
            if (type.Name == "system") { _errors.Add(where + ": family: a system's family follows its sector's group (1 → core 0x90, 2 / 3 → rim 0x92)."); return; }
            // The family must be a number up to 0xff that the type lists as addable; for a fighter
            // only 28 passes.
            if (!TryNumber(famEl, 0xff, out family) || !type.AddFamilies.Contains(family))
            { _errors.Add($"{where}: family: {type.Name} family must be one of {string.Join(", ", type.AddFamilies.Select(f => $"0x{f:X2}"))}."); return; }
        }

        // For other types the target file is the first loaded SD file of this type whose header
        // range FamilyMin ≤ family < FamilyMax holds the family.
        var file2 = type.Name == "system"
            ? "SYSTEMSD"
            : GameDefinitions.LoadedSd.FirstOrDefault(f => _sd[f].Header.FamilyMin <= family && family < _sd[f].Header.FamilyMax && type.Files.Contains(f));
        if (file2 is null || (type.Name != "system" && !type.AddFamilies.Contains(family)))
        { _errors.Add($"{where}: family: required for a new {type.Name} (one of {string.Join(", ", type.AddFamilies.Select(f => $"0x{f:X2}"))}), or use from."); return; }
        // A clone must stay in its source's file, because a record of another file has another
        // field layout.
        if (fromFile is not null && fromFile != file2) { _errors.Add($"{where}: from: '{fromFile}' records have another layout than family 0x{family:X2}."); return; }
        var table = _sd[file2];

        // Systems take the lowest free Index from 100 to 299; if all 200 are used, FirstOrDefault
        // yields 0, which the next line reports.
        var index = file2 == "SYSTEMSD"
            ? Enumerable.Range(100, 200).Select(i => (uint)i).FirstOrDefault(i => table.Find(i) == null)
            : Math.Max(table.Peak, table.Records.Count == 0 ? 0 : table.Records.Max(r => r.Index)) + 1;
        if (index == 0) { _errors.Add(where + ": no free system Index left in 100–299 (at most 200 systems)."); return; }

        // A clone keeps all source fields, producer included, until fields set below overwrite
        // them.
        var rec = from?.Clone() ?? table.NewRecord();
        if (from is null)
        {
            // Only blank records get these starting values; a system additionally starts with
            // Empire and RefinedMaterialCost set to 1.
            rec.Unk04 = 1; rec.Producer = type.Producer;
            if (file2 == "SYSTEMSD") { rec.Set(SdField.Empire, 1); rec.Set(SdField.RefinedMaterialCost, 1); }
        }
        // Index and Family make the record's identity; its string id is cleared because the name
        // comes from _names when the definitions are built.
        rec.Index = index; rec.Family = family; rec.StringId = 0; rec.StringModule = (Common.Strings.StringModule)ModModule;
        // Raising Peak keeps the next add in this file above this Index even if this record is
        // removed later.
        table.Records.Add(rec); table.Peak = Math.Max(table.Peak, index);

        var key = (file2, index);
        // The id is registered before fields are read, so later records of the same file can use
        // this record as from or as a reference.
        _ids[id] = key;
        _origin[key] = where;
        // Marks the system for the family pass in Finish.
        if (file2 == "SYSTEMSD") _addedSystems.Add(key);
        if (e.TryGetProperty("producer", out var prod)) SetProducer(rec, prod, where);
        // A missing name or sector is reported, but the record stays added and its other fields
        // are still applied.
        if (!e.TryGetProperty("name", out _)) _errors.Add(where + ": name: required on add.");
        if (file2 == "SYSTEMSD" && from is null && !e.TryGetProperty("sector", out _)) _errors.Add(where + ": sector: required on add.");
        SetFields(mod, e, key, rec, where);
    }

    /// <summary>
    /// Maps a producer keyword to its pair and writes it; an unknown keyword or JSON null adds an
    /// error and leaves the current producer.
    /// </summary>
    private void SetProducer(SdEditRecord words, JsonElement v, string where)
    {
        (uint Base, uint Count)? producer = v.GetString() switch
        {
            "none" => None,
            "shipyard" => Shipyard,
            "training" => Training,
            "construction" => Construction,
            _ => null,
        };
        if (producer is null) _errors.Add(where + ": producer: one of none, shipyard, training, construction.");
        else words.Producer = producer.Value;
    }

    /// <summary>
    /// Static initializers run in textual order, so these pairs must stay above Types or Types
    /// would capture default tuples.
    /// </summary>
    private static readonly (uint Base, uint Count) None = (0, 0);
    private static readonly (uint Base, uint Count) Shipyard = (40, 41), Training = (41, 42), Construction = (42, 43);

    /// <summary>
    /// Each entry gives a type name, its SD files, the families an add may use, the default family,
    /// the producer a blank record gets, and whether add and remove are allowed.
    /// </summary>
    private static readonly RecordType[] Types =
    [
        new("sector", ["SECTORSD"], [128], 128, None, Add: true, Remove: true),
        new("system", ["SYSTEMSD"], Array.Empty<uint>(), 0, None, Add: true, Remove: true),
        new("capitalShip", ["CAPSHPSD"], [20, 24], 20, Shipyard, Add: true, Remove: true),
        new("fighter", ["FIGHTSD"], [28], 28, Shipyard, Add: true, Remove: true),
        new("troop", ["TROOPSD"], [16], 16, Training, Add: true, Remove: true),
        new("facility", ["DEFFACSD", "MANFACSD", "PROFACSD", "ALLFACSD"], [34, 35, 36, 37, 40, 41, 42, 44, 45], 0, Construction, Add: true, Remove: true),
        new("specialForce", ["SPECFCSD"], [60], 60, Training, Add: true, Remove: true),
        new("minorCharacter", ["MNCHARSD"], [56], 56, None, Add: true, Remove: true),
        new("majorCharacter", ["MJCHARSD"], Array.Empty<uint>(), 0, None, Add: false, Remove: false),
        new("mission", ["MISSNSD"], Array.Empty<uint>(), 0, None, Add: false, Remove: false),
    ];

    // ---- fields ----

    private static readonly (string Name, SdField Fore, SdField Aft, SdField Port, SdField Starboard, SdField Range, SdField Strength)[] WeaponTypes =
    [
        ("turbolaser", SdField.ForeTurbolaser, SdField.AftTurbolaser, SdField.PortTurbolaser, SdField.StarboardTurbolaser, SdField.TurbolaserRange, SdField.TurbolaserAttackStrength),
        ("ionCannon", SdField.ForeIonCannon, SdField.AftIonCannon, SdField.PortIonCannon, SdField.StarboardIonCannon, SdField.IonCannonRange, SdField.IonCannonAttackStrength),
        ("laserCannon", SdField.ForeLaserCannon, SdField.AftLaserCannon, SdField.PortLaserCannon, SdField.StarboardLaserCannon, SdField.LaserCannonRange, SdField.LaserCannonAttackStrength),
    ];

    /// <summary>
    /// Declared after WeaponTypes, which BuildFields needs through CraftFields, because static
    /// fields initialize in order.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Field>> Fields = BuildFields();

    /// <summary>
    /// Every field built this way is a plain 32-bit, non-reference field.
    /// </summary>
    internal static Dictionary<string, Field> ToFields(params (string Name, SdField F)[] fields)
        => fields.ToDictionary(f => f.Name, f => new Field(f.F, false, false));

    internal static IEnumerable<(string Name, SdField F)> CommonFields() => new[]
    {
        ("alliance", SdField.Alliance), ("empire", SdField.Empire),
        ("refinedMaterialCost", SdField.RefinedMaterialCost), ("maintenanceCost", SdField.MaintenanceCost),
        ("researchOrder", SdField.ResearchOrder), ("researchDifficulty", SdField.ResearchDifficulty),
    };

    /// <summary>
    /// Produces 18 paths in the form "arc.weapon", such as "fore.turbolaser" or
    /// "attackStrength.ionCannon", matching what Flatten yields for nested JSON objects.
    /// </summary>
    internal static IEnumerable<(string Name, SdField F)> WeaponFields()
    {
        var l = new List<(string, SdField)>();
        l.AddRange(WeaponTypes.Select(w => ("fore." + w.Name, w.Fore)));
        l.AddRange(WeaponTypes.Select(w => ("aft." + w.Name, w.Aft)));
        l.AddRange(WeaponTypes.Select(w => ("port." + w.Name, w.Port)));
        l.AddRange(WeaponTypes.Select(w => ("starboard." + w.Name, w.Starboard)));
        l.AddRange(WeaponTypes.Select(w => ("range." + w.Name, w.Range)));
        l.AddRange(WeaponTypes.Select(w => ("attackStrength." + w.Name, w.Strength)));
        return l;
    }

    internal static IEnumerable<(string Name, SdField F)> CraftFields()
    {
        var l = new List<(string, SdField)>();
        l.AddRange(CommonFields());
        l.Add(("unk30", SdField.CombatValue));
        l.Add(("unk34", SdField.Detection));
        l.Add(("shieldStrength", SdField.ShieldStrength));
        l.Add(("unk3C", SdField.Speed));
        l.Add(("maneuverability", SdField.Maneuverability));
        l.Add(("hyperdrive", SdField.Hyperdrive));
        l.Add(("hyperdriveIfDamaged", SdField.HyperdriveIfDamaged));
        l.AddRange(WeaponFields());
        l.Add(("totalAttackStrength", SdField.TotalAttackStrength));
        return l;
    }

    internal static IEnumerable<(string Name, SdField F)> SkillFields() => new[]
    {
        ("diplomacy.base", SdField.DiplomacyBase), ("diplomacy.variance", SdField.DiplomacyVariance),
        ("espionage.base", SdField.EspionageBase), ("espionage.variance", SdField.EspionageVariance),
        ("shipDesign.base", SdField.ShipDesignBase), ("shipDesign.variance", SdField.ShipDesignVariance),
        ("troopTraining.base", SdField.TroopTrainingBase), ("troopTraining.variance", SdField.TroopTrainingVariance),
        ("facilityDesign.base", SdField.FacilityDesignBase), ("facilityDesign.variance", SdField.FacilityDesignVariance),
        ("combat.base", SdField.CombatBase), ("combat.variance", SdField.CombatVariance),
        ("leadership.base", SdField.LeadershipBase), ("leadership.variance", SdField.LeadershipVariance),
        ("loyalty.base", SdField.LoyaltyBase), ("loyalty.variance", SdField.LoyaltyVariance),
    };

    /// <summary>
    /// Maps each editable SD file to its JSON field paths; a path missing here is reported as
    /// unknown in SetFields.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Field>> BuildFields()
    {
        // Shared by both character files; these keys replace the ones CommonFields gives.
        var common = new (string, SdField)[]
        {
            ("alliance", SdField.Alliance), ("empire", SdField.Empire), ("unk20", SdField.CharacterUnk20),
            ("unk24", SdField.CharacterUnk24), ("unk28", SdField.CharacterUnk28), ("unk2C", SdField.CharacterUnk2C),
        };

        var jedi = new List<(string, SdField)>(common);
        jedi.AddRange(SkillFields());
        jedi.Add(("jediProbability", SdField.JediProbability));
        jedi.Add(("isKnownJedi", SdField.IsKnownJedi));
        jedi.Add(("jediLevel.base", SdField.JediLevelBase));
        jedi.Add(("jediLevel.variance", SdField.JediLevelVariance));
        jedi.Add(("canBeAdmiral", SdField.CanBeAdmiral));
        jedi.Add(("canBeCommander", SdField.CanBeCommander));
        jedi.Add(("canBeGeneral", SdField.CanBeGeneral));
        jedi.Add(("isUnableToBetray", SdField.IsUnableToBetray));
        jedi.Add(("isJediTrainer", SdField.IsJediTrainer));
        // One dictionary serves both major and minor characters, so they accept the same fields.
        var jediFields = ToFields(jedi.ToArray());

        var fac = new List<(string, SdField)>();
        fac.AddRange(CommonFields());
        fac.Add(("bombardmentDefense", SdField.FacilityBombardmentDefense));
        fac.Add(("processingRate", SdField.ProcessingRate));
        var facFields = ToFields(fac.ToArray());

        // The second Field flag marks 16-bit fields written with SetU16, and the third marks a
        // sector reference resolved in Finish.
        return new Dictionary<string, Dictionary<string, Field>>
        {
            ["SECTORSD"] = new()
            {
                ["group"] = new(SdField.SectorGroup, false, false), ["galaxySize"] = new(SdField.SectorGalaxySize, false, false),
                ["x"] = new(SdField.SectorX, true, false), ["y"] = new(SdField.SectorY, true, false),
            },
            ["SYSTEMSD"] = new()
            {
                ["sector"] = new(SdField.SystemSector, false, true), ["systemPicture"] = new(SdField.SystemPicture, false, false),
                ["unk20"] = new(SdField.SystemUnk20, false, false), ["x"] = new(SdField.SystemX, true, false),
                ["y"] = new(SdField.SystemY, true, false), ["unk28"] = new(SdField.SystemUnk28, false, false),
            },
            ["CAPSHPSD"] = ToFields(
            [
                .. CraftFields(), ("hull", SdField.Hull), ("tractorBeamPower", SdField.TractorBeamPower),
                ("tractorBeamRange", SdField.TractorBeamRange), ("gravityWell", SdField.GravityWell),
                ("interdictionStrength", SdField.InterdictionStrength), ("bombardment", SdField.Bombardment),
                ("damageControl", SdField.DamageControl), ("weaponRechargeRate", SdField.WeaponRechargeRate),
                ("shieldRechargeRate", SdField.ShieldRechargeRate), ("fighterCapacity", SdField.FighterCapacity),
                ("troopCapacity", SdField.TroopCapacity), ("unkC4", SdField.CapitalShipUnkC4),
            ]),
            ["FIGHTSD"] = ToFields(
            [
                .. CraftFields(), ("unk98", SdField.Torpedoes), ("unk9C", SdField.TorpedoRange),
                ("squadronSize", SdField.SquadronSize), ("unkA4", SdField.FighterBombardment),
            ]),
            ["TROOPSD"] = ToFields(
            [
                .. CommonFields(), ("unk30", SdField.CombatValue), ("unk34", SdField.Detection),
                ("bombardmentDefense", SdField.TroopBombardmentDefense), ("attackStrength", SdField.TroopAttackStrength),
                ("defenseStrength", SdField.TroopDefenseStrength),
            ]),
            ["ALLFACSD"] = ToFields([.. CommonFields(), ("bombardmentDefense", SdField.FacilityBombardmentDefense)]),
            ["MANFACSD"] = facFields,
            ["PROFACSD"] = facFields,
            ["DEFFACSD"] = ToFields(
            [
                .. CommonFields(), ("bombardmentDefense", SdField.FacilityBombardmentDefense), ("attackStrength", SdField.DefenseAttackStrength),
                ("shieldStrength", SdField.DefenseShieldStrength),
            ]),
            ["MJCHARSD"] = jediFields,
            ["MNCHARSD"] = jediFields,
            ["SPECFCSD"] = ToFields(
            [
                .. CommonFields(), .. SkillFields(), ("missionMask", SdField.SpecialForceMissionMask),
            ]),
            ["MISSNSD"] = ToFields(("alliance", SdField.Alliance), ("empire", SdField.Empire), ("specialForceMask", SdField.MissionSpecialForceMask)),
        };
    }

    /// <summary>
    /// Keys handled apart from the field table; a record-level key here is never looked up in
    /// Fields.
    /// </summary>
    private static readonly string[] Reserved = ["op", "type", "id", "from", "name", "picture", "description", "model", "family", "producer"];

    /// Sets a record's fields from its JSON object. When a ship's or fighter's weapon counts are set, every attack strength
    /// the record does not set itself is recomputed from them.
    private void SetFields(ModManifest mod, JsonElement e, (string File, uint Index) key, SdEditRecord words, string where)
    {
        // Paths set by this record are collected so the weapon totals below are recomputed only
        // where the record gave no value itself.
        var fields = Fields[key.File];
        var set = new HashSet<string>();

        foreach (var p in e.EnumerateObject())
        {
            // Only name, picture, model and description are stored here; the other reserved keys
            // were handled by the caller and are skipped.
            if (Reserved.Contains(p.Name))
            {
                switch (p.Name)
                {
                    case "name":
                        // The name is trimmed; an empty or whitespace-only string is an error and
                        // keeps any earlier name.
                        if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString()!.Trim().Length > 0) _names[key] = p.Value.GetString()!.Trim();
                        else _errors.Add(where + ": name: a non-empty string.");
                        break;
                    case "picture":
                    {
                        // ModLoader.ModFile reports its own errors and returns null on failure, in
                        // which case no picture is recorded.
                        var f = ModLoader.ModFile(mod.Dir, p.Value, [".png"], where, "picture", _errors);
                        if (f != null) _pictures[key] = f;
                        break;
                    }
                    case "model":
                    {
                        var f = ModLoader.ModFile(mod.Dir, p.Value, [".glb", ".gltf"], where, "model", _errors);
                        if (f != null) _models[key] = f;
                        break;
                    }
                    case "description":
                        if (p.Value.ValueKind == JsonValueKind.String) _descriptions[key] = p.Value.GetString()!;
                        else _errors.Add(where + ": description: a string.");
                        break;
                }
                continue;
            }

            // Nested objects are walked into dotted paths, so {"fore":{"turbolaser":2}} sets
            // "fore.turbolaser".
            foreach (var (path, v) in Flatten(p.Name, p.Value))
            {
                // An unknown path is reported and skipped; the record's other fields are still
                // written.
                if (!fields.TryGetValue(path, out var f)) { _errors.Add($"{where}: {path}: unknown field for {key.File} records."); continue; }
                set.Add(path);
                if (f.Ref)
                {
                    if (v.ValueKind != JsonValueKind.String) { _errors.Add(where + ": " + path + ": a record id string."); continue; }
                    // References are only queued, because the target sector may be added by a
                    // later file or mod.
                    _refs.Add((key.File, key.Index, f.Name, FullId(mod, v.GetString()!), where + ": " + path));
                    continue;
                }
                // 16-bit fields accept up to 0xffff and others up to int.MaxValue; out-of-range
                // values are rejected rather than truncated.
                if (!TryNumber(v, f.U16 ? 0xffff : int.MaxValue, out var n)) { _errors.Add($"{where}: {path}: an integer 0–{(f.U16 ? 0xffff : int.MaxValue)} (or \"0x…\")."); continue; }
                if (f.U16) words.SetU16(f.Name, (ushort)n); else words.Set(f.Name, n);
            }
        }

        // Runs only for ships and fighters, and only when some arc count was set by this record.
        if (key.File is "CAPSHPSD" or "FIGHTSD" && set.Any(s => s.Split('.')[0] is "fore" or "aft" or "port" or "starboard"))
        {
            // Example: fore 2, aft 1, port 0, starboard 1 turbolasers give a turbolaser attack
            // strength of 4; arc counts not set here keep their earlier values.
            foreach (var w in WeaponTypes)
                if (!set.Contains("attackStrength." + w.Name))
                    words.Set(w.Strength, words.Get(w.Fore) + words.Get(w.Aft) + words.Get(w.Port) + words.Get(w.Starboard));
            // The total is the sum of the three attack strengths, including any the record set
            // itself.
            if (!set.Contains("totalAttackStrength"))
                words.Set(SdField.TotalAttackStrength, WeaponTypes.Aggregate(0u, (sum, w) => sum + words.Get(w.Strength)));
        }
    }

    /// <summary>
    /// Arrays are not walked, so an array value reaches TryNumber as is and is reported.
    /// </summary>
    private static IEnumerable<(string Path, JsonElement Value)> Flatten(string name, JsonElement v) =>
        v.ValueKind == JsonValueKind.Object ? v.EnumerateObject().SelectMany(p => Flatten(name + "." + p.Name, p.Value)) : [(name, v)];

    /// <summary>
    /// Accepts a JSON integer, a "0x" hex string, or a boolean as 1 or 0, within 0 to max: "0x1F"
    /// gives 31, -1 fails; on failure n stays 0.
    /// </summary>
    private static bool TryNumber(JsonElement v, long max, out uint n)
    {
        n = 0;
        long value;
        if (v.ValueKind == JsonValueKind.Number) { if (!v.TryGetInt64(out value)) return false; }
        else if (v.ValueKind == JsonValueKind.String && v.GetString() is { } s && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        { if (!long.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out value)) return false; }
        else if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) value = v.GetBoolean() ? 1 : 0;
        else return false;
        if (value < 0 || value > max) return false;
        n = (uint)value;
        return true;
    }

    // ---- tables ----

    /// A table name, or a parameter id (base-16 digits or a "0x" prefix): the full record. Tables are replaced whole;
    /// parameters are only overridden.
    private void ApplyTable(ModManifest mod, string file, JsonElement e, string op, string type, string? id, string where)
    {
        // Parameters, seed tables and plain tables all need an id; parameters are edited at once,
        // while tables are queued for Finish.
        if (id is null) { _errors.Add(where + ": id: required (table name, e.g. \"SYFCCRTB\", or parameter id \"0x1E32\")."); return; }
        if (type is "generalParam" or "sideParam")
        {
            if (op != "override") { _errors.Add(where + ": op: parameters can only be overridden."); return; }
            var list = type == "generalParam" ? _tb.General : _tb.Side;
            // The "0x" prefix is optional; both "0x1E32" and "1E32" are read as hex.
            var digits = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            var i = uint.TryParse(digits ? id[2..] : id, System.Globalization.NumberStyles.HexNumber, null, out var pid)
                ? list.FindIndex(p => p.ParamId == pid) : -1;
            if (i < 0) { _errors.Add($"{where}: id: no {type} '{id}' in {(type == "generalParam" ? "GNPRTB" : "SDPRTB")}."); return; }

            // The array is cloned before editing, so a failed value leaves the stored parameter
            // unchanged.
            var values = (int[])list[i].Values.Clone();
            // "value" fills every column with one number; otherwise "values" must have exactly as
            // many elements as the parameter has columns.
            if (e.TryGetProperty("value", out var one))
            {
                if (!TryNumber(one, int.MaxValue, out var num)) { _errors.Add(where + ": value: an integer ≥ 0."); return; }
                Array.Fill(values, (int)num);
            }
            else if (e.TryGetProperty("values", out var many) && many.ValueKind == JsonValueKind.Array && many.GetArrayLength() == values.Length)
            {
                var i2 = 0;
                foreach (var v in many.EnumerateArray())
                {
                    if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out values[i2])) { _errors.Add($"{where}: values[{i2}]: an integer."); return; }
                    i2++;
                }
            }
            else { _errors.Add($"{where}: value (every column) or values (array of {values.Length}) required."); return; }
            // The changed parameter replaces the old list entry through a with-expression on the
            // record.
            list[i] = list[i] with { Values = values };
            _tableOrigin[$"{(type == "generalParam" ? "G" : "S")} {list[i].ParamId:X}"] = $"{mod.Id} {file}";
            return;
        }

        // Table names are matched upper-case, so "syfcctb" and "SYFCCTB" name the same table.
        var up = id.ToUpperInvariant();
        var seed = type == "seedTable";
        // An unknown name lists every valid one in order, drawn from seed families or plain tables
        // depending on the type.
        if (seed ? !_tb.SeedFamilies.ContainsKey(up) : !_tb.Tables.ContainsKey(up)) { _errors.Add($"{where}: id: no {type} '{id}' (" + string.Join(", ", seed ? _tb.SeedFamilies.Keys.Order() : (IEnumerable<string>)_tb.Tables.Keys.Order()) + ")."); return; }
        if (op != "replace") { _errors.Add(where + ": op: tables can only be replaced as a whole."); return; }
        if (!e.TryGetProperty("entries", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0) { _errors.Add(where + ": entries: a non-empty array."); return; }

        // A record id, null, or an integer; anything else is kept as "" and reported when resolved.
        object Item(JsonElement v) =>
            v.ValueKind == JsonValueKind.String ? FullId(mod, v.GetString()!)
            : v.ValueKind == JsonValueKind.Null ? null!
            : v.TryGetInt32(out var i) ? (object)i : "";

        var entries = new List<RawEntry>();
        var n = 0;
        foreach (var row in rows.EnumerateArray())
        {
            var rowWhere = $"{where}: entries[{n++}]";
            // A row without an integer key is reported and dropped; the table is still replaced by
            // the remaining rows.
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("key", out var key) || !key.TryGetInt32(out var k))
            { _errors.Add(rowWhere + ": key: an integer."); continue; }

            if (seed)
            {
                uint count = 1;
                // Count defaults to 1; an invalid count is reported and, as TryNumber zeroes its
                // output, the row keeps count 0.
                if (row.TryGetProperty("count", out var cv) && !TryNumber(cv, 1000, out count)) _errors.Add(rowWhere + ": count: an integer 0–1000.");
                if (!row.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
                { _errors.Add(rowWhere + ": items: a non-empty array (first item = container ship / fleet id, or null)."); continue; }
                entries.Add(new RawEntry(k, null, count, items.EnumerateArray().Select(Item).ToArray()));
            }
            else
            {
                // A plain-table row without value gets 0.
                object value = row.TryGetProperty("value", out var v) ? Item(v) : 0;
                entries.Add(new RawEntry(k, value, 0, []));
            }
        }
        // Replaces any earlier queued replacement of this table, so the last file loaded wins.
        _tables[up] = (type, entries, where);
        _tableOrigin[up] = mod.Id + " " + file;
    }

    /// <summary>
    /// Returns 0 when the record is gone, which happens after a removal.
    /// </summary>
    private uint RefOf((string File, uint Index) key)
    {
        var r = _sd[key.File].Find(key.Index);
        return r is null ? 0 : r.Ref;
    }

    /// <summary>
    /// Plain tables use Value; seed tables use Count and Items. Values are null, an int, or a
    /// normalized id string until ResolveRef turns them into numbers.
    /// </summary>
    private sealed record RawEntry(int Key, object? Value, uint Count, object[] Items);

    // ---- output ----

    /// <summary>Resolves references, closes the table edits, and builds the finished definitions, with every record's
    /// and table's origin for validation.</summary>
    public (GameDefinitions Definitions, Dictionary<string, string> Origins) Finish(IReadOnlyList<ModManifest> mods)
    {
        // A queued reference whose holder was removed is skipped; otherwise the target must be a
        // known sector, and the field receives that sector's Index rather than its SdRef.
        foreach (var (file, index, field, target, where) in _refs)
        {
            var r = _sd[file].Find(index);
            if (r is null) continue;
            if (!_ids.TryGetValue(target, out var sector)) { _errors.Add(where + ": no record '" + target + "'."); continue; }
            if (sector.File != "SECTORSD") { _errors.Add(where + ": '" + target + "' is not a sector."); continue; }
            r.Set(field, sector.Index);
        }

        // A new system's SYSTEMSD Family follows its sector, and a sector may come from another file.
        var groups = _sd["SECTORSD"].Records.ToDictionary(r => r.Index, r => r.Get(SdField.Alliance));
        // A system's Alliance value is looked up among sector Indexes: a value of 1 gives Family
        // 0x90, anything else, including no matching sector, gives 0x92.
        foreach (var key in _addedSystems)
        {
            var sys = _sd["SYSTEMSD"].Find(key.Index);
            if (sys != null)
                sys.Family = groups.TryGetValue(sys.Get(SdField.Alliance), out var group) && group == 1 ? 0x90u : 0x92u;
        }

        // Queued tables replace the working ones now, since their ids can refer to records added
        // by any mod.
        foreach (var ((type, entries, where), table) in _tables.Select(k => (k.Value, k.Key)))
        {
            // Seed entries are numbered from 1 in row order, and each item resolves to an SdRef; a
            // null item becomes 0.
            if (type == "seedTable")
                _tb.SeedFamilies[table] = entries.Select((en, i) => new SeedFamilyTableEntry((uint)(i + 1), 1, en.Key, en.Count, 1,
                    en.Items.Select((it, j) => new SeedItem(1, 0, new SdRef(ResolveRef(it, $"{where}: entries[{i}].items[{j}]")))).ToArray())).ToList();
            else
                _tb.Tables[table] = entries.Select((en, i) => new TableEntry((uint)(i + 1), 1, en.Key, (int)ResolveRef(en.Value, $"{where}: entries[{i}].value"))).ToList();
        }

        // Extras are keyed by SdRef only now, after system families are final; the galaxy picture
        // comes from the last mod that sets one.
        var defs = GameDefinitions.Build(
            _sd.ToDictionary(x => x.Key, x => x.Value.ToBytes()),
            _tb,
            mods.Select(m => (m.Id, m.Version)).ToList(),
            _names.ToDictionary(x => RefOf(x.Key), x => x.Value),
            _pictures.ToDictionary(x => RefOf(x.Key), x => x.Value),
            _descriptions.ToDictionary(x => RefOf(x.Key), x => x.Value),
            _models.ToDictionary(x => RefOf(x.Key), x => x.Value),
            mods.LastOrDefault(m => m.GalaxyPicture != null)?.GalaxyPicture);

        // Record origins are keyed by their SdRef in eight hex digits, next to the table and
        // parameter keys.
        var origins = new Dictionary<string, string>(_tableOrigin);
        foreach (var (key, by) in _origin) origins[RefOf(key).ToString("X8")] = by;
        return (defs, origins);
    }

    /// <summary>
    /// Null gives 0, an int is reinterpreted as uint, and an id string gives its record's SdRef; an
    /// unknown id, or the "" kept for unusable values, is reported and yields 0.
    /// </summary>
    private uint ResolveRef(object? v, string where)
    {
        switch (v)
        {
            case null:
                return 0;
            case int n:
                return (uint)n;
            case string s when _ids.TryGetValue(s, out var key):
                return RefOf(key);
        }
        _errors.Add(where + ": no record '" + v + "'.");
        return 0;
    }
}
