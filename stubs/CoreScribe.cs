// Stand-in for RimWorld: saving and loading objects to XML files (Scribe and the Scribe_* look-ups).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    /// <summary>
    /// LookMode has five values here; RimWorld's LookMode also has LocalTargetInfo, TargetInfo,
    /// GlobalTargetInfo and BodyPart, which this stub cannot save or load.
    /// </summary>
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public partial interface IExposable
    {
        void ExposeData();
    }

    public partial interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    /// <summary>
    /// Saving writes one XML element per look-up. Loading reads the file in three passes over the same
    /// ExposeData calls: values and deep objects, then cross references by load ID, then post-load init.
    /// </summary>
    public static partial class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;

        private static XElement curNode;
        private static readonly Stack<XElement> parents = new Stack<XElement>();
        private static readonly List<object> loadedObjects = new List<object>();
        private static readonly Dictionary<string, object> loadedById = new Dictionary<string, object>();
        private static readonly Dictionary<(XElement, string), object> pendingIds = new Dictionary<(XElement, string), object>();

        public static void SaveToFile(string path, string documentElementName, Action exposeAll)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var root = new XElement(documentElementName);
            mode = LoadSaveMode.Saving;
            curNode = root;
            try
            {
                exposeAll();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
                parents.Clear();
            }
            new XDocument(root).Save(path);
        }

        public static void LoadFromFile(string path, Action exposeAll)
        {
            XElement root = XDocument.Load(path).Root;
            try
            {
                foreach (LoadSaveMode phase in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = phase;
                    curNode = root;
                    parents.Clear();
                    exposeAll();
                    if (phase == LoadSaveMode.LoadingVars)
                    {
                        RegisterLoadIds();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
                parents.Clear();
                loadedObjects.Clear();
                loadedById.Clear();
                pendingIds.Clear();
            }
        }

        /// <summary>
        /// Lets an object created outside a Scribe_* call during loading be found by references.
        /// </summary>
        public static void RegisterLoadedObject(object obj)
        {
            if (obj != null)
            {
                loadedObjects.Add(obj);
            }
        }

        internal static XElement Child(string label)
        {
            return curNode?.Element(label);
        }

        internal static XElement AddChild(string label, string text = null)
        {
            var element = new XElement(label);
            if (text != null)
            {
                element.Value = text;
            }
            curNode.Add(element);
            return element;
        }

        internal static bool IsNull(XElement element)
        {
            return element == null || element.Attribute("IsNull")?.Value == "True";
        }

        internal static void AddNull(string label)
        {
            AddChild(label).SetAttributeValue("IsNull", "True");
        }

        internal static void Enter(XElement node)
        {
            parents.Push(curNode);
            curNode = node;
        }

        internal static void Exit()
        {
            curNode = parents.Pop();
        }

        internal static void ExposeInside(XElement node, object obj)
        {
            if (!(obj is IExposable exposable))
            {
                Log.Error("Cannot save or load " + obj.GetType().Name + " deeply: it is not IExposable.");
                return;
            }
            Enter(node);
            try
            {
                exposable.ExposeData();
            }
            finally
            {
                Exit();
            }
        }

        internal static void SaveDeep(XElement node, object obj)
        {
            node.SetAttributeValue("Class", obj.GetType().FullName);
            ExposeInside(node, obj);
        }

        internal static object LoadDeep(XElement node, Type type, object[] ctorArgs)
        {
            string className = node.Attribute("Class")?.Value;
            Type concrete = className == null ? type : GenTypes.GetTypeInAnyAssembly(className) ?? type;
            object obj = ctorArgs != null && ctorArgs.Length > 0
                ? Activator.CreateInstance(concrete, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, ctorArgs, null)
                : Activator.CreateInstance(concrete, true);
            ExposeInside(node, obj);
            loadedObjects.Add(obj);
            return obj;
        }

        internal static string LoadIdOf(object obj)
        {
            if (obj is ILoadReferenceable referenceable)
            {
                return referenceable.GetUniqueLoadID();
            }
            Log.Error("Cannot save a reference to " + obj.GetType().Name + ": it is not ILoadReferenceable.");
            return null;
        }

        internal static void SetPending(string label, object ids)
        {
            pendingIds[(curNode, label)] = ids;
        }

        internal static object TakePending(string label)
        {
            pendingIds.TryGetValue((curNode, label), out object ids);
            return ids;
        }

        internal static object Resolve(string id)
        {
            if (id == null)
            {
                return null;
            }
            if (!loadedById.TryGetValue(id, out object obj))
            {
                Log.Warning("Could not resolve reference to object with load ID " + id + ".");
            }
            return obj;
        }

        private static void RegisterLoadIds()
        {
            foreach (object obj in loadedObjects)
            {
                if (obj is ILoadReferenceable referenceable)
                {
                    string id = referenceable.GetUniqueLoadID();
                    if (id != null)
                    {
                        loadedById[id] = obj;
                    }
                }
            }
        }
    }

    public static partial class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    if (value == null)
                    {
                        Scribe.AddNull(label);
                    }
                    else
                    {
                        Scribe.AddChild(label, ParseHelper.ToText(value));
                    }
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.Child(label);
                if (element == null)
                {
                    value = defaultValue;
                }
                else if (Scribe.IsNull(element))
                {
                    value = default;
                }
                else
                {
                    value = (T)ParseHelper.FromString(element.Value, typeof(T));
                }
            }
        }
    }

    public static partial class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            Scribe_Values.Look(ref value, label);
        }
    }

    public static partial class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target == null)
                {
                    Scribe.AddNull(label);
                }
                else
                {
                    Scribe.SaveDeep(Scribe.AddChild(label), target);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.Child(label);
                target = Scribe.IsNull(element) ? default : (T)Scribe.LoadDeep(element, typeof(T), ctorArgs);
            }
            else if (Scribe.mode != LoadSaveMode.Inactive && target != null)
            {
                XElement element = Scribe.Child(label);
                if (!Scribe.IsNull(element))
                {
                    Scribe.ExposeInside(element, target);
                }
            }
        }
    }

    public static partial class Scribe_References
    {
        /// <summary>
        /// saveDestroyedThings is ignored here, so a destroyed thing is still written by its load
        /// ID. In RimWorld, a reference to a destroyed thing is saved as null unless the flag is
        /// set.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : class
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                string id = refee == null ? null : Scribe.LoadIdOf(refee);
                if (id == null)
                {
                    Scribe.AddNull(label);
                }
                else
                {
                    Scribe.AddChild(label, id);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.Child(label);
                Scribe.SetPending(label, Scribe.IsNull(element) ? null : element.Value);
                refee = null;
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = Scribe.Resolve(Scribe.TakePending(label) as string) as T;
            }
        }
    }

    public static partial class Scribe_Collections
    {
        /// <summary>
        /// Only lists are handled here. RimWorld's Scribe_Collections also has overloads for hash
        /// sets and dictionaries, among others.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined)
            {
                lookMode = typeof(Def).IsAssignableFrom(typeof(T)) ? LookMode.Def
                    : typeof(IExposable).IsAssignableFrom(typeof(T)) && !typeof(T).IsValueType ? LookMode.Deep
                    : LookMode.Value;
            }
            XElement element;
            switch (Scribe.mode)
            {
                case LoadSaveMode.Saving:
                    if (list == null)
                    {
                        Scribe.AddNull(label);
                        return;
                    }
                    element = Scribe.AddChild(label);
                    foreach (T item in list)
                    {
                        var li = new XElement("li");
                        element.Add(li);
                        if (item == null)
                        {
                            li.SetAttributeValue("IsNull", "True");
                        }
                        else if (lookMode == LookMode.Deep)
                        {
                            Scribe.SaveDeep(li, item);
                        }
                        else
                        {
                            li.Value = lookMode == LookMode.Reference ? Scribe.LoadIdOf(item) ?? "" : ParseHelper.ToText(item);
                        }
                    }
                    break;
                case LoadSaveMode.LoadingVars:
                    element = Scribe.Child(label);
                    if (Scribe.IsNull(element))
                    {
                        list = null;
                        return;
                    }
                    list = new List<T>();
                    var ids = new List<string>();
                    foreach (XElement li in element.Elements("li"))
                    {
                        bool isNull = Scribe.IsNull(li);
                        switch (lookMode)
                        {
                            case LookMode.Deep:
                                list.Add(isNull ? default : (T)Scribe.LoadDeep(li, typeof(T), ctorArgs));
                                break;
                            case LookMode.Reference:
                                ids.Add(isNull ? null : li.Value);
                                break;
                            default:
                                list.Add(isNull ? default : (T)ParseHelper.FromString(li.Value, typeof(T)));
                                break;
                        }
                    }
                    if (lookMode == LookMode.Reference)
                    {
                        Scribe.SetPending(label, ids);
                    }
                    break;
                case LoadSaveMode.ResolvingCrossRefs:
                case LoadSaveMode.PostLoadInit:
                    element = Scribe.Child(label);
                    if (Scribe.IsNull(element))
                    {
                        return;
                    }
                    if (lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs && Scribe.TakePending(label) is List<string> refIds)
                    {
                        list = new List<T>();
                        foreach (string id in refIds)
                        {
                            if (Scribe.Resolve(id) is T found)
                            {
                                list.Add(found);
                            }
                        }
                    }
                    else if (lookMode == LookMode.Deep && list != null)
                    {
                        int i = 0;
                        foreach (XElement li in element.Elements("li"))
                        {
                            if (i < list.Count && list[i] != null)
                            {
                                Scribe.ExposeInside(li, list[i]);
                            }
                            i++;
                        }
                    }
                    break;
            }
        }
    }
}
