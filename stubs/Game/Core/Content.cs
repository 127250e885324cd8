// Stand-in for the game's own content: the prefabs, items, recipes and raids of content.txt, built once and
// put in ZNetScene, ObjectDB and RandEventSystem as they are made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Reads content.txt beside its assembly the first time any of its four lists is used, and builds
/// status effects, recipes, raids and prefab objects from it, one per line, along with that line's
/// field assignments. Prefabs and their children go under an inactive holder that is kept across
/// scene loads. Assignments run only after every line is read, so a value can name a prefab or
/// child made later. Convert turns each text value into the field's type, with an underscore
/// standing for a space and a double underscore for an underscore. Assign walks dotted field paths
/// and writes struct copies back up the chain, and materials and meshes are cached so that equal
/// names share one object.
/// </summary>
public static class GameContent
{
    private static List<GameObject> s_prefabs;
    private static List<Recipe> s_recipes;
    private static List<StatusEffect> s_effects;
    private static List<RandomEvent> s_events;
    private static GameObject s_holder;

    public static List<GameObject> Prefabs { get { Load(); return s_prefabs; } }
    public static List<Recipe> Recipes { get { Load(); return s_recipes; } }
    public static List<StatusEffect> StatusEffects { get { Load(); return s_effects; } }
    public static List<RandomEvent> Events { get { Load(); return s_events; } }

    private static void Load()
    {
        if (s_prefabs != null) { return; }
        s_prefabs = new List<GameObject>();
        s_recipes = new List<Recipe>();
        s_effects = new List<StatusEffect>();
        s_events = new List<RandomEvent>();
        // Prefabs are templates: they sit under an inactive holder, so they never run.
        s_holder = new GameObject("_GamePrefabs");
        UnityEngine.Object.DontDestroyOnLoad(s_holder);
        s_holder.SetActive(false);
        string file = Path.Combine(Path.GetDirectoryName(typeof(GameContent).Assembly.Location), "content.txt");
        var fields = new List<KeyValuePair<object, string[]>>();
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) { continue; }
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts[0] == "statuseffect")
            {
                // An optional class name gives the effect its kind (SE_Burning, SE_Poison, ...).
                var se = parts.Length > 2 ? (StatusEffect)Activator.CreateInstance(ComponentType(parts[2])) : ScriptableObject.CreateInstance<StatusEffect>();
                se.name = parts[1];
                s_effects.Add(se);
                continue;
            }
            if (parts[0] == "recipe")
            {
                var r = ScriptableObject.CreateInstance<Recipe>();
                r.name = parts[1];
                s_recipes.Add(r);
                fields.Add(new KeyValuePair<object, string[]>(r, parts.Skip(2).ToArray()));
                continue;
            }
            if (parts[0] == "event")
            {
                var e = new RandomEvent { m_name = parts[1] };
                s_events.Add(e);
                fields.Add(new KeyValuePair<object, string[]>(e, parts.Skip(2).ToArray()));
                continue;
            }
            // "prefab/child/..." is a child object of a prefab, not a prefab itself.
            int slash = parts[0].LastIndexOf('/');
            var go = new GameObject(parts[0].Substring(slash + 1));
            go.transform.SetParent(slash < 0 ? s_holder.transform : Find(parts[0].Substring(0, slash)).transform, false);
            if (parts.Length > 1 && parts[1] != "-")
            {
                foreach (string c in parts[1].Split(',')) { go.AddComponent(ComponentType(c)); }
            }
            if (slash < 0) { s_prefabs.Add(go); }
            fields.Add(new KeyValuePair<object, string[]>(go, parts.Skip(2).ToArray()));
        }
        // Field values are set once every prefab exists, so they can name each other.
        foreach (KeyValuePair<object, string[]> kv in fields)
        {
            foreach (string assign in kv.Value) { Assign(kv.Key, assign); }
        }
    }

    private static Type ComponentType(string name)
    {
        return typeof(GameContent).Assembly.GetType(name) ?? typeof(Component).Assembly.GetType("UnityEngine." + name)
            ?? throw new InvalidDataException("content.txt: unknown component " + name);
    }

    // "Component.field.field=value" or "layer=NAME" on a prefab, "field=value" on a recipe or a raid.
    private static void Assign(object target, string assign)
    {
        int eq = assign.IndexOf('=');
        string[] path = assign.Substring(0, eq).Split('.');
        string value = assign.Substring(eq + 1);
        if (target is GameObject g && path[0] == "layer") { g.layer = LayerMask.NameToLayer(value); return; }
        object obj = target;
        int i = 0;
        if (target is GameObject go) { obj = go.GetComponent(ComponentType(path[0])); i = 1; }
        var chain = new List<KeyValuePair<object, FieldInfo>>();
        for (; i < path.Length; i++)
        {
            FieldInfo f = obj.GetType().GetField(path[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The engine's components keep their values in properties.
            PropertyInfo pr = f == null && i == path.Length - 1 ? obj.GetType().GetProperty(path[i]) : null;
            if (pr != null) { pr.SetValue(obj, Convert(value, pr.PropertyType)); break; }
            if (f == null) { throw new InvalidDataException("content.txt: no field " + assign); }
            if (i == path.Length - 1) { f.SetValue(obj, Convert(value, f.FieldType)); break; }
            object next = f.GetValue(obj);
            if (next == null) { next = Activator.CreateInstance(f.FieldType, true); f.SetValue(obj, next); }
            chain.Add(new KeyValuePair<object, FieldInfo>(obj, f));
            obj = next;
        }
        // A struct on the way (damage values) was changed in a boxed copy: put each copy back.
        for (int k = chain.Count - 1; k >= 0; k--)
        {
            if (chain[k].Value.FieldType.IsValueType) { chain[k].Value.SetValue(chain[k].Key, k + 1 < chain.Count ? chain[k + 1].Key : obj); }
        }
    }

    private static object Convert(string value, Type t)
    {
        value = value.Replace('_', ' ').Replace("  ", "_");
        if (t == typeof(string)) { return value; }
        if (t.IsEnum) { return Enum.Parse(t, value.Replace('|', ','), true); }
        if (t == typeof(GameObject)) { return Find(value); }
        if (typeof(Component).IsAssignableFrom(t)) { return Find(value).GetComponent(t); }
        if (t == typeof(List<GameObject>)) { return value.Split(',').Select(Find).ToList(); }
        if (typeof(StatusEffect).IsAssignableFrom(t)) { return s_effects.Find(e => e.name == value); }
        if (t == typeof(List<ItemDrop>)) { return value.Split(',').Select(v => Find(v).GetComponent<ItemDrop>()).ToList(); }
        if (t == typeof(Sprite)) { return new Sprite { name = value }; }
        // Materials and meshes are shared by name, as the game's assets are.
        if (t == typeof(Material)) { return Asset(value, () => new Material((Shader)null) { name = value }); }
        if (t == typeof(Mesh)) { return Asset(value, () => new Mesh { name = value }); }
        if (t == typeof(Sprite[])) { return value.Split(',').Select(v => new Sprite { name = v }).ToArray(); }
        if (t == typeof(List<DropTable.DropData>))
        {
            // Item:min:max, ...
            return value.Split(',').Select(r => r.Split(':')).Select(r => new DropTable.DropData
            {
                m_item = Find(r[0]), m_stackMin = int.Parse(r[1], CultureInfo.InvariantCulture), m_stackMax = int.Parse(r[2], CultureInfo.InvariantCulture), m_weight = 1f,
            }).ToList();
        }
        if (t == typeof(Piece.Requirement[]))
        {
            // Item:amount[:perLevel], ...
            return value.Split(',').Select(r => r.Split(':')).Select(r => new Piece.Requirement
            {
                m_resItem = Find(r[0]).GetComponent<ItemDrop>(),
                m_amount = int.Parse(r[1], CultureInfo.InvariantCulture),
                m_amountPerLevel = r.Length > 2 ? int.Parse(r[2], CultureInfo.InvariantCulture) : 0,
            }).ToArray();
        }
        if (t == typeof(List<SpawnSystem.SpawnData>))
        {
            // Prefab:max:groupMin:groupMax, ...
            return value.Split(',').Select(s => s.Split(':')).Select(s => new SpawnSystem.SpawnData
            {
                m_name = s[0], m_prefab = Find(s[0]), m_maxSpawned = int.Parse(s[1], CultureInfo.InvariantCulture),
                m_groupSizeMin = int.Parse(s[2], CultureInfo.InvariantCulture), m_groupSizeMax = int.Parse(s[3], CultureInfo.InvariantCulture),
            }).ToList();
        }
        if (t == typeof(List<CharacterDrop.Drop>))
        {
            // Item:min:max:chance, ...
            return value.Split(',').Select(r => r.Split(':')).Select(r => new CharacterDrop.Drop
            {
                m_prefab = Find(r[0]), m_amountMin = int.Parse(r[1], CultureInfo.InvariantCulture), m_amountMax = int.Parse(r[2], CultureInfo.InvariantCulture),
                m_chance = float.Parse(r[3], CultureInfo.InvariantCulture),
            }).ToList();
        }
        if (t == typeof(List<Fermenter.ItemConversion>))
        {
            // From:To:produced, ...
            return value.Split(',').Select(c => c.Split(':')).Select(c => new Fermenter.ItemConversion
            {
                m_from = Find(c[0]).GetComponent<ItemDrop>(),
                m_to = Find(c[1]).GetComponent<ItemDrop>(),
                m_producedItems = int.Parse(c[2], CultureInfo.InvariantCulture),
            }).ToList();
        }
        return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
    }

    private static readonly Dictionary<string, UnityEngine.Object> s_assets = new Dictionary<string, UnityEngine.Object>();

    private static UnityEngine.Object Asset(string name, Func<UnityEngine.Object> make)
    {
        if (!s_assets.TryGetValue(name, out UnityEngine.Object a)) { a = s_assets[name] = make(); }
        return a;
    }

    // A prefab by name, or a child of one by "prefab/child/...".
    private static GameObject Find(string name)
    {
        string[] path = name.Split('/');
        GameObject go = s_prefabs.FirstOrDefault(p => p.name == path[0]);
        Transform t = go != null && path.Length > 1 ? go.transform.Find(string.Join("/", path.Skip(1).ToArray())) : go?.transform;
        return t != null ? t.gameObject : throw new InvalidDataException("content.txt: unknown prefab " + name);
    }
}
