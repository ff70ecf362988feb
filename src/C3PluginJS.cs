/*
 * Writes the editor script of a plugin or behaviour as JavaScript text: a class registered under
 * SDK.Plugins or SDK.Behaviors by the add-on id. Its constructor sets the add-on's info, file
 * dependencies, flags and properties. The constructor writes everything to fi in one pass.
 * Property turns each C2Properties into one SDK.PluginProperty call, and flagCalls turns the flags
 * from GetFlagsList into SDK calls. C3BehaviorJS only narrows the settings type; the output
 * depends on whether settings is a behaviour, not on which class was built.
 */
using System.Collections.Generic;
using System.IO;
using C2C3ACDataTypes;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Writes the editor's plugin.js in its constructor: the add-on class with its info, file
    /// dependencies, flags and properties. Names, descriptions and help URL come from the lang file.
    /// </summary>
    class C3PluginJS
    {
        /// <summary>
        /// The flags that C2C3Main knows, each with the SDK call that stands for it.
        /// </summary>
        private static Dictionary<string, string> flagCalls = new Dictionary<string, string>
        {
            { "pf_position_aces", "AddCommonPositionACEs()" },
            { "pf_size_aces", "AddCommonSizeACEs()" },
            { "pf_angle_aces", "AddCommonAngleACEs()" },
            { "pf_appearance_aces", "AddCommonAppearanceACEs()" },
            { "pf_zorder_aces", "AddCommonZOrderACEs()" },
            { "pf_effects", "SetSupportsEffects(true)" },
            { "pf_predraw", "SetMustPreDraw(true)" },
            { "pf_tiling", "SetIsTiled(true)" },
            { "pf_animations", "SetHasAnimations(true)" },
            { "pf_texture", "SetHasImage(true)" },
            { "pf_nosize", "SetIsResizable(false)" },
            { "isSingleGlobal", "SetIsSingleGlobal(true)" },
            { "isDeprecated", "SetIsDeprecated(true)" },
            { "isOnlyOne", "SetIsOnlyOneAllowed(true)" }
        };

        public C3PluginJS(FileInfo fi, C2CommonSettings settings, List<C2Properties> properties, string category)
        {
            // The kind decides the SDK namespace and base class, SDK.Plugins with SDK.IPluginBase
            // or SDK.Behaviors with SDK.IBehaviorBase. It also decides whether the plugin-only
            // type and rotation calls are written.
            bool behavior = settings is C2BehaviourSettings;
            string kind = behavior ? "Behavior" : "Plugin";

            using (TextWriter writer = new StreamWriter(fi.FullName))
            {
                writer.WriteLine("\"use strict\";");
                writer.WriteLine("{");
                writer.WriteLine(string.Format("\tconst PLUGIN_ID = \"{0}\";", settings.Id));
                // For the id MyPlug this gives const PLUGIN_CLASS = SDK.Plugins.MyPlug = class
                // MyPlugPlugin extends SDK.IPluginBase, so the id has to be a valid JavaScript
                // identifier.
                writer.WriteLine(string.Format("\tconst PLUGIN_CLASS = SDK.{0}s.{1} = class {1}{0} extends SDK.I{0}Base", kind, settings.Id));
                writer.WriteLine("\t{");
                writer.WriteLine("\t\tconstructor()");
                writer.WriteLine("\t\t{");
                writer.WriteLine("\t\t\tsuper(PLUGIN_ID);");
                // The lang context is the lower-cased kind and id, e.g. "plugins.myplug", so the
                // lang file has to key the add-on by its lower-cased id; the relative keys such as
                // ".name" are looked up inside it.
                writer.WriteLine(string.Format("\t\t\tSDK.Lang.PushContext(\"{0}s.\" + PLUGIN_ID.toLowerCase());", kind.ToLower()));
                writer.WriteLine("\t\t\tthis._info.SetName(lang(\".name\"));");
                writer.WriteLine("\t\t\tthis._info.SetDescription(lang(\".description\"));");
                writer.WriteLine("\t\t\tthis._info.SetHelpUrl(lang(\".help-url\"));");
                writer.WriteLine(string.Format("\t\t\tthis._info.SetVersion(\"{0}\");", settings.Version));
                writer.WriteLine(string.Format("\t\t\tthis._info.SetCategory(\"{0}\");", category));
                writer.WriteLine(string.Format("\t\t\tthis._info.SetAuthor(\"{0}\");", settings.Author));
                if (!behavior)
                {
                    // Any type other than "world", null included, gives an object plugin;
                    // rotatable is true only for the exact text "true".
                    writer.WriteLine(string.Format("\t\t\tthis._info.SetPluginType(\"{0}\");", settings.Type == "world" ? "world" : "object"));
                    writer.WriteLine(string.Format("\t\t\tthis._info.SetIsRotatable({0});", (settings.Rotatable == "true").ToString().ToLower()));
                }
                // As in addon.json, the icon is declared only if icon.png already exists next to
                // fi.
                if (File.Exists(Path.Combine(fi.DirectoryName, "icon.png")))
                {
                    writer.WriteLine("\t\t\tthis._info.SetIcon(\"icon.png\", \"image/png\");");
                }
                // A C3 stub adds c3 to the supported runtimes, in step with the c3runtime files
                // that addon.json lists for it.
                writer.WriteLine(string.Format("\t\t\tthis._info.SetSupportedRuntimes([\"c2\"{0}]);", settings.IsC3Stub ? ", \"c3\"" : ""));

                foreach (string dependency in settings.BuildDependencyList())
                {
                    // A dependency ending in .css, in any case, is external CSS and any other is
                    // an external script; both are named by file name alone, as in the file-list.
                    writer.WriteLine(string.Format("\t\t\tthis._info.AddFileDependency({{ filename: \"{0}\", type: \"{1}\" }});", Path.GetFileName(dependency), dependency.ToLower().EndsWith(".css") ? "external-css" : "external-script"));
                }

                // Flags with no entry in flagCalls are skipped. pf_singleglobal, pf_deprecated and
                // bf_onlyone arrive renamed by GetFlagsList, which is why the dictionary holds
                // them under their C3 names.
                foreach (string flag in settings.GetFlagsList())
                {
                    if (flagCalls.ContainsKey(flag))
                    {
                        writer.WriteLine(string.Format("\t\t\tthis._info.{0};", flagCalls[flag]));
                    }
                }

                // A second context is pushed so that property ids are looked up under the add-on's
                // properties; the two PopContext calls below balance both pushes.
                writer.WriteLine("\t\t\tSDK.Lang.PushContext(\".properties\");");
                writer.WriteLine("\t\t\tthis._info.SetProperties([");
                // Properties are joined by commas with no trailing comma; with no properties,
                // SetProperties gets an empty array.
                List<string> lines = properties.ConvertAll(property => "\t\t\t\t" + Property(property));
                if (lines.Count > 0)
                {
                    writer.WriteLine(string.Join(",\n", lines));
                }
                writer.WriteLine("\t\t\t]);");
                writer.WriteLine("\t\t\tSDK.Lang.PopContext(); // .properties");
                writer.WriteLine("\t\t\tSDK.Lang.PopContext();");
                writer.WriteLine("\t\t}");
                writer.WriteLine("\t};");
                writer.WriteLine();
                writer.WriteLine("\tPLUGIN_CLASS.Register(PLUGIN_ID, PLUGIN_CLASS);");
                writer.WriteLine("}");
            }
        }

        /// <summary>
        /// The SDK.PluginProperty of a C2 property. Texts, fonts and combos take their initial
        /// value as a string, the other types as written.
        /// </summary>
        private static string Property(C2Properties property)
        {
            string type = property.GetPropertyType();
            string value = property.InitialValue;

            // A combo's initial value and its items are lower-cased, so an initial "Off" with
            // items Off|On gives { initialValue: "off", items: ["off", "on"] }.
            if (property.ComboItems != null)
            {
                value = string.Format("{{ initialValue: \"{0}\", items: [\"{1}\"] }}", value.ToLower(), string.Join("\", \"", property.ComboItems.ConvertAll(item => item.ToLower())));
            }
            else if (type == "link")
            {
                // A link property always gets an empty callback run for each instance; its C2
                // initial value is not used.
                value = "{ linkCallback: function (sdkInstance) {}, callbackType: \"for-each-instance\" }";
            }
            else if (type == "text" || type == "font")
            {
                // Text and font values are wrapped in quotes as they stand; other types, such as
                // the integer 77 or a color expression, go in unquoted.
                value = "\"" + value + "\"";
            }

            // A group, or any property whose value is null or empty, is written with its type and
            // id only.
            if (type == "group" || string.IsNullOrEmpty(value))
            {
                return string.Format("new SDK.PluginProperty(\"{0}\", \"{1}\")", type, property.GetPropertyID());
            }

            return string.Format("new SDK.PluginProperty(\"{0}\", \"{1}\", {2})", type, property.GetPropertyID(), value);
        }
    }

    /// <summary>
    /// Writes the editor's behavior.js: the plugin.js of a behaviour.
    /// </summary>
    class C3BehaviorJS : C3PluginJS
    {
        /// <summary>
        /// Passing behaviour settings makes the base write the behaviour form; addon.json lists
        /// this file as behavior.js.
        /// </summary>
        public C3BehaviorJS(FileInfo fi, C2BehaviourSettings settings, List<C2Properties> properties, string category) : base(fi, settings, properties, category)
        {
        }
    }
}
