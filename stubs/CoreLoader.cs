// Stand-in for RimWorld: the def database, the XML def loader, value parsing, [DefOf] binding and type lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static partial class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;
        public static List<T> AllDefsListForReading => defsList;
        public static int DefCount => defsList.Count;

        public static void Add(T def)
        {
            if (defsByName.TryGetValue(def.defName, out T old))
            {
                defsList.Remove(old);
                Log.Warning("Def " + def.defName + " of type " + typeof(T).Name + " was loaded twice; the later one is kept.");
            }
            def.index = (ushort)defsList.Count;
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            if (defName == null)
            {
                return null;
            }
            defsByName.TryGetValue(defName, out T def);
            return def;
        }

        public static T GetRandom()
        {
            return defsList.RandomElement();
        }
    }

    /// <summary>
    /// Finds types by short or full name in the loaded assemblies (Verse, RimWorld and the mod's namespaces).
    /// </summary>
    public static partial class GenTypes
    {
        private static readonly string[] Namespaces = { "Verse", "RimWorld", "Verse.AI", "Verse.Sound", "RimWorld.Planet", "UnityEngine", "Belritec.Ben10" };
        private static readonly Dictionary<string, Type> Cache = new Dictionary<string, Type>();

        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SafeTypes);

        public static IEnumerable<Type> AllSubclassesNonAbstract(this Type baseType)
        {
            return AllTypes.Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract);
        }

        public static IEnumerable<Type> AllTypesWithAttribute<TAttr>() where TAttr : Attribute
        {
            return AllTypes.Where(t => t.IsDefined(typeof(TAttr), false));
        }

        public static Type GetTypeInAnyAssembly(string name)
        {
            if (name.NullOrEmpty())
            {
                return null;
            }
            if (Cache.TryGetValue(name, out Type cached))
            {
                return cached;
            }
            Type found = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = assembly.GetType(name, false);
                for (int i = 0; found == null && i < Namespaces.Length; i++)
                {
                    found = assembly.GetType(Namespaces[i] + "." + name, false);
                }
                if (found != null)
                {
                    break;
                }
            }
            if (found != null)
            {
                Cache[name] = found;
            }
            return found;
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }

    /// <summary>
    /// Turns text from XML or a save file into a value of a given type, and back.
    /// </summary>
    public static partial class ParseHelper
    {
        public static bool HandlesType(Type type)
        {
            return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(Type)
                || typeof(Def).IsAssignableFrom(type) || Nullable.GetUnderlyingType(type) != null
                || (type.IsValueType && type.GetFields(BindingFlags.Public | BindingFlags.Instance).All(f => HandlesType(f.FieldType)));
        }

        public static object FromString(string text, Type type)
        {
            text = text?.Trim();
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                return text.NullOrEmpty() || text == "null" ? null : FromString(text, underlying);
            }
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Replace('|', ','), true);
            }
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Type))
            {
                Type found = GenTypes.GetTypeInAnyAssembly(text);
                if (found == null)
                {
                    Log.Warning("Could not find a type named " + text);
                }
                return found;
            }
            if (typeof(Def).IsAssignableFrom(type))
            {
                return DefRefs.Lookup(type, text);
            }
            if (type == typeof(IntRange))
            {
                return IntRange.FromString(text);
            }
            if (type == typeof(FloatRange))
            {
                return FloatRange.FromString(text);
            }
            if (type.IsValueType)
            {
                return StructFromString(text, type);
            }
            throw new ArgumentException("Cannot parse a " + type.Name + " from text: " + text);
        }

        public static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return s;
                case Def def:
                    return def.defName;
                case Type type:
                    return type.FullName;
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case IntRange ir:
                    return ir.min + "~" + ir.max;
                case FloatRange fr:
                    return ToText(fr.min) + "~" + ToText(fr.max);
                case IFormattable formattable when value.GetType().IsPrimitive:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum)
            {
                return value.ToString();
            }
            if (t.IsValueType)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
                return "(" + string.Join(", ", fields.Select(f => ToText(f.GetValue(value)))) + ")";
            }
            return value.ToString();
        }

        /// <summary>
        /// "(a, b, c[, d])" into the struct's public instance fields in declaration order; missing trailing
        /// parts keep their default (a Color's alpha becomes 1).
        /// </summary>
        private static object StructFromString(string text, Type type)
        {
            string[] parts = text.Trim('(', ')', ' ').Split(',');
            object boxed = Activator.CreateInstance(type);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            if (type == typeof(Color))
            {
                boxed = new Color(0f, 0f, 0f, 1f);
            }
            for (int i = 0; i < parts.Length && i < fields.Length; i++)
            {
                fields[i].SetValue(boxed, FromString(parts[i], fields[i].FieldType));
            }
            return boxed;
        }
    }

    /// <summary>
    /// Def references met while loading XML, resolved by defName once every def is loaded.
    /// </summary>
    internal static class DefRefs
    {
        private static readonly List<Action> Pending = new List<Action>();
        internal static bool Deferring;

        internal static Def Lookup(Type defType, string defName)
        {
            MethodInfo get = typeof(DefDatabase<>).MakeGenericType(DatabaseType(defType)).GetMethod("GetNamedSilentFail");
            Def def = (Def)get.Invoke(null, new object[] { defName });
            if (def == null && !Deferring)
            {
                Log.Error("Could not find a " + defType.Name + " named " + defName);
            }
            return def;
        }

        internal static void Defer(Action resolve)
        {
            Pending.Add(resolve);
        }

        internal static void ResolveAll()
        {
            foreach (Action action in Pending)
            {
                action();
            }
            Pending.Clear();
        }

        /// <summary>
        /// The database a def type lives in: the type itself, unless it is a subclass of a def type that
        /// the loader saw as an XML element (then the element's type).
        /// </summary>
        internal static Type DatabaseType(Type defType)
        {
            Type t = defType;
            while (t != null && t != typeof(Def) && !DefLoader.DatabaseTypes.Contains(t))
            {
                t = t.BaseType;
            }
            return t == null || t == typeof(Def) ? defType : t;
        }
    }

    /// <summary>
    /// Reads Defs XML files: the root element's children are defs; the element name is the def type
    /// (or a Class attribute), each child element sets the field of the same name.
    /// </summary>
    public static partial class DefLoader
    {
        internal static readonly HashSet<Type> DatabaseTypes = new HashSet<Type>();
        private static readonly List<Def> Loaded = new List<Def>();
        private const BindingFlags FieldFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static void LoadFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                LoadFile(file);
            }
        }

        public static void LoadFile(string file)
        {
            // Each file is read on its own as it stands on disk. RimWorld instead merges all def
            // XML and applies mods' patch operations before any def is created; this stub applies
            // no patches.
            XDocument doc = XDocument.Load(file);
            DefRefs.Deferring = true;
            foreach (XElement element in doc.Root.Elements())
            {
                Type dbType = GenTypes.GetTypeInAnyAssembly(element.Name.LocalName);
                if (dbType == null || !typeof(Def).IsAssignableFrom(dbType))
                {
                    Log.Warning(Path.GetFileName(file) + ": unknown def type " + element.Name.LocalName + ", skipped.");
                    continue;
                }
                // Only the Class attribute is read from a def element; Abstract, Name and
                // ParentName are ignored. So in this stub an abstract parent is loaded as an
                // ordinary def, and a child gets none of its parent's fields. RimWorld, unlike
                // this, resolves XML inheritance before it builds defs and does not add abstract
                // defs to the database.
                Type type = ClassOf(element, dbType);
                Def def = (Def)Activator.CreateInstance(type, true);
                Fill(def, element);
                def.shortHash = (ushort)(StableHash(def.defName) % ushort.MaxValue);
                DatabaseTypes.Add(dbType);
                typeof(DefDatabase<>).MakeGenericType(dbType).GetMethod("Add").Invoke(null, new object[] { def });
                Loaded.Add(def);
            }
            DefRefs.Deferring = false;
        }

        /// <summary>
        /// Resolves the def references of everything loaded so far, then lets each def finish itself.
        /// </summary>
        public static void ResolveReferences()
        {
            DefRefs.ResolveAll();
            foreach (Def def in Loaded)
            {
                def.ResolveReferences();
            }
        }

        public static object ObjectFromXml(XElement element, Type type)
        {
            if (!element.HasElements && ParseHelper.HandlesType(type))
            {
                return ParseHelper.FromString(element.Value, type);
            }
            Type concrete = ClassOf(element, type);
            if (concrete.IsAbstract || concrete.IsInterface)
            {
                Log.Warning("Cannot create abstract " + concrete.Name + " from <" + element.Name.LocalName + ">");
                return null;
            }
            object obj = Activator.CreateInstance(concrete, true);
            Fill(obj, element);
            return obj;
        }

        private static void Fill(object obj, XElement element)
        {
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = FindField(obj.GetType(), child.Name.LocalName);
                if (field == null)
                {
                    Log.Warning("<" + element.Name.LocalName + "> has no field " + child.Name.LocalName + " in " + obj.GetType().Name + ", skipped.");
                    continue;
                }
                SetField(obj, field, child);
            }
        }

        private static void SetField(object obj, FieldInfo field, XElement child)
        {
            Type type = field.FieldType;
            if (typeof(Def).IsAssignableFrom(type))
            {
                string defName = child.Value.Trim();
                DefRefs.Defer(() => field.SetValue(obj, DefRefs.Lookup(type, defName)));
                return;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                FillList(list, type.GetGenericArguments()[0], child);
                field.SetValue(obj, list);
                return;
            }
            if ((type == typeof(IntRange) || type == typeof(FloatRange)) && !child.HasElements)
            {
                field.SetValue(obj, ParseHelper.FromString(child.Value, type));
                return;
            }
            object value = ObjectFromXml(child, type);
            if (value != null || !type.IsValueType)
            {
                field.SetValue(obj, value);
            }
        }

        private static void FillList(IList list, Type itemType, XElement element)
        {
            if (itemType == typeof(StatModifier))
            {
                foreach (XElement stat in element.Elements())
                {
                    var modifier = new StatModifier { value = (float)ParseHelper.FromString(stat.Value, typeof(float)) };
                    string statName = stat.Name.LocalName;
                    DefRefs.Defer(() => modifier.stat = (StatDef)DefRefs.Lookup(typeof(StatDef), statName));
                    list.Add(modifier);
                }
                return;
            }
            foreach (XElement li in element.Elements())
            {
                if (typeof(Def).IsAssignableFrom(itemType))
                {
                    int index = list.Count;
                    string defName = li.Value.Trim();
                    list.Add(null);
                    DefRefs.Defer(() => list[index] = DefRefs.Lookup(itemType, defName));
                }
                else
                {
                    list.Add(ObjectFromXml(li, itemType));
                }
            }
        }

        internal static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, FieldFlags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static Type ClassOf(XElement element, Type fallback)
        {
            string className = element.Attribute("Class")?.Value;
            if (className == null)
            {
                return fallback;
            }
            Type type = GenTypes.GetTypeInAnyAssembly(className);
            if (type == null)
            {
                Log.Warning("Could not find class " + className + "; using " + fallback.Name + ".");
                return fallback;
            }
            return type;
        }

        private static uint StableHash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }

    /// <summary>
    /// Fills the static def fields of every [DefOf] class by field name.
    /// </summary>
    public static partial class DefOfHelper
    {
        private static bool binding;
        private static bool bound;

        public static void RebindAllDefOfs()
        {
            binding = true;
            foreach (Type type in GenTypes.AllTypesWithAttribute<DefOf>())
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (!typeof(Def).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    Def def = DefRefs.Lookup(field.FieldType, field.Name);
                    if (def == null)
                    {
                        Log.Warning("[DefOf] " + type.Name + "." + field.Name + " has no " + field.FieldType.Name + " to bind.");
                    }
                    field.SetValue(null, def);
                }
            }
            binding = false;
            bound = true;
        }

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!binding && !bound)
            {
                Log.Warning("Tried to use an uninitialized DefOf of type " + defOf.Name + ".");
            }
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefOf : Attribute
    {
    }
}
