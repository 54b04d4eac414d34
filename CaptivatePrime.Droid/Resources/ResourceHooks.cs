/*
 * Hands the app's resources to the Android platform layer when this assembly loads: the layouts
 * and values (embedded in this assembly as res/layout/*.xml and res/values/*.xml) and the ids of
 * the generated Resource class. It sets LayoutInflater.LayoutLoader (layout id to its XML),
 * LayoutInflater.IdResolver (id name to id), Resources.ValueLoader (value id to its text) and
 * Resources.IdentifierLoader (name and type to id). The view classes that the layouts name are
 * looked up by class name, as Android's inflater does, and registered in
 * LayoutInflater.ViewFactories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using AndroidResources = Android.Content.Res.Resources;

namespace CaptivatePrime.Droid
{
    static class ResourceHooks
    {
        // The names of Resource's nested classes that differ from the resource type they hold.
        static readonly Dictionary<string, string> typeNames = new Dictionary<string, string>
        {
            ["Attribute"] = "attr",
            ["Dimension"] = "dimen",
            ["Animation"] = "anim",
            ["Boolean"] = "bool",
        };

        // Packages where Android's inflater looks for a view class given without one.
        static readonly string[] viewNamespaces = { "Android.Widget.", "Android.Views.", "Android.Webkit." };

        static readonly object gate = new object();
        static Dictionary<(string Type, string Name), int> ids;
        static Dictionary<int, XElement> layouts;
        static Dictionary<int, string> values;
        static readonly HashSet<string> viewClassesDone = new HashSet<string>();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            LayoutInflater.LayoutLoader = LoadLayout;
            LayoutInflater.IdResolver = name => Identifier(name, "id");
            AndroidResources.ValueLoader = LoadValue;
            AndroidResources.IdentifierLoader = Identifier;
        }

        static void EnsureLoaded()
        {
            lock (gate)
            {
                if (ids != null)
                {
                    return;
                }
                var names = new Dictionary<(string, string), int>();
                foreach (var nested in typeof(Resource).GetNestedTypes())
                {
                    var type = typeNames.TryGetValue(nested.Name, out var t) ? t : nested.Name.ToLowerInvariant();
                    foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.FieldType == typeof(int))
                        {
                            names[(type, field.Name)] = (int)field.GetValue(null);
                        }
                    }
                }
                var assembly = typeof(ResourceHooks).Assembly;
                var layoutTable = new Dictionary<int, XElement>();
                var valueTable = new Dictionary<int, string>();
                foreach (var resource in assembly.GetManifestResourceNames())
                {
                    var path = resource.Replace('\\', '/');
                    if (!path.StartsWith("res/") || !path.EndsWith(".xml"))
                    {
                        continue;
                    }
                    XElement xml;
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    {
                        xml = XElement.Load(stream);
                    }
                    var folder = path.Split('/')[1].Split('-')[0];
                    if (folder == "layout" && names.TryGetValue(("layout", Path.GetFileNameWithoutExtension(path)), out var layoutId))
                    {
                        layoutTable[layoutId] = xml;
                    }
                    else if (folder == "values")
                    {
                        foreach (var item in xml.Elements().Where(item => !item.HasElements))
                        {
                            var type = item.Name.LocalName == "item" ? (string)item.Attribute("type") : item.Name.LocalName;
                            var name = (string)item.Attribute("name");
                            if (type != null && name != null && names.TryGetValue((type, name.Replace('.', '_')), out var valueId))
                            {
                                valueTable[valueId] = item.Value.Trim();
                            }
                        }
                    }
                }
                layouts = layoutTable;
                values = valueTable;
                ids = names;
            }
        }

        /// <summary>The id of a resource: name may be "type/name" or "package:type/name".</summary>
        static int Identifier(string name, string defType)
        {
            EnsureLoaded();
            var colon = name.IndexOf(':');
            if (colon >= 0)
            {
                if (name.Substring(0, colon) == "android")
                {
                    return 0;
                }
                name = name.Substring(colon + 1);
            }
            var slash = name.IndexOf('/');
            var type = slash >= 0 ? name.Substring(0, slash) : defType;
            name = name.Substring(slash + 1);
            return type != null && ids.TryGetValue((type, name.Replace('.', '_')), out var id) ? id : 0;
        }

        static XElement LoadLayout(int id)
        {
            EnsureLoaded();
            if (!layouts.TryGetValue(id, out var xml))
            {
                return null;
            }
            RegisterViewClasses(xml);
            return xml;
        }

        /// <summary>A value's text, with references such as "@color/x" followed to their value.</summary>
        static string LoadValue(int id)
        {
            EnsureLoaded();
            for (var depth = 0; depth < 10 && values.TryGetValue(id, out var text); depth++)
            {
                if (!text.StartsWith("@") || text.StartsWith("@android:"))
                {
                    return text;
                }
                id = Identifier(text.Substring(1), null);
            }
            return null;
        }

        static void RegisterViewClasses(XElement xml)
        {
            foreach (var element in xml.DescendantsAndSelf())
            {
                var name = element.Name.LocalName;
                lock (gate)
                {
                    if (!viewClassesDone.Add(name))
                    {
                        continue;
                    }
                }
                var viewClass = FindViewClass(name);
                if (viewClass != null)
                {
                    LayoutInflater.ViewFactories[name.Substring(name.LastIndexOf('.') + 1)] =
                        context => (View)Activator.CreateInstance(viewClass, context);
                }
            }
        }

        /// <summary>
        /// The class that a layout element names: a bare name is a platform view, a dotted one the
        /// full name of a class (compared without case, as Java's package names are lower case).
        /// </summary>
        static Type FindViewClass(string name)
        {
            bool Fits(Type type)
            {
                return type != null && typeof(View).IsAssignableFrom(type) && !type.IsAbstract &&
                    type.GetConstructor(new[] { typeof(Context) }) != null;
            }
            if (!name.Contains('.'))
            {
                return viewNamespaces.Select(space => typeof(View).Assembly.GetType(space + name)).FirstOrDefault(Fits);
            }
            foreach (var assembly in Assemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(type => type != null).ToArray();
                }
                var found = types.FirstOrDefault(type => string.Equals(type.FullName, name, StringComparison.OrdinalIgnoreCase) && Fits(type));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The loaded assemblies, and those this assembly references (loaded here if need be).</summary>
        static IEnumerable<Assembly> Assemblies()
        {
            var seen = new HashSet<string>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                seen.Add(assembly.GetName().Name);
                yield return assembly;
            }
            foreach (var reference in typeof(ResourceHooks).Assembly.GetReferencedAssemblies())
            {
                if (!seen.Add(reference.Name))
                {
                    continue;
                }
                Assembly assembly = null;
                try
                {
                    assembly = Assembly.Load(reference);
                }
                catch (Exception)
                {
                }
                if (assembly != null)
                {
                    yield return assembly;
                }
            }
        }
    }
}
