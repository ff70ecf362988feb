/*
 * Drives the conversion of one addon from the C2 layout into a C3 output folder. C2C3ACReader does
 * the reading and copying, and the C3 writer classes produce the generated files. One constructor
 * handles a plugin or behavior directory: it reads the source, processes the edittime script,
 * checks flags and dependencies, copies files, fits the category to a fixed list, then writes the
 * output scripts, addon and ACE files and a stub runtime or none. The other constructor handles a
 * single effect description file. Problems stop the conversion with ApplicationException or
 * ScirraException, and notes are printed to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using C2C3ACDataTypes;
using System.IO;
using System.Xml.Serialization;

namespace C2C3AddonConverter
{
    /// <summary>
    /// All the work happens in the constructors; instances keep no state.
    /// </summary>
    class C2C3Main
    {
        /// <summary>
        /// Category names accepted for plugins. A requested category is compared with these
        /// ignoring case, and the entry as spelled here is what gets written.
        /// </summary>
        public static string[] pluginCategories = new string[] {
            "data-and-storage",
            "form-controls",
            "general",
            "input",
            "media",
            "monetisation",
            "platform-specific",
            "web",
            "other" };

        /// <summary>
        /// Accepted behavior categories, searched the same way, with 'other' again the fallback.
        /// </summary>
        public static string[] behaviorCatagories = new string[] {
            "attributes",
            "general",
            "movements",
            "other" };

        /// <summary>
        /// Accepted effect categories, used only by the effect constructor.
        /// </summary>
        public static string[] effectCategories = new string[] {
            "blend",
            "color",
            "distortion",
            "normal-mapping",
            "other" };

        /// <summary>
        /// A blank or non-existent source makes the constructor return without doing anything. A
        /// null dest gets a default, while an empty or blank dest throws 'No destination
        /// specified.'. A non-empty category argument overrides the one from the edittime settings.
        /// </summary>
        public C2C3Main(string source, string dest, string category, bool skipScirra, bool isC3Stub, bool skipCommonJSTest)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                DirectoryInfo diSource = new DirectoryInfo(source);
                if (diSource.Exists)
                {
                    if (dest == null)
                    {
                        // Example: for source '/x/plugins/foo' the default is
                        // '/x/plugins/foo/../../C2C3AutoGen/C3_foo', which resolves to
                        // '/x/C2C3AutoGen/C3_foo'.
                        dest = Path.Combine(diSource.FullName + "/../../", "C2C3AutoGen");
                        dest = Path.Combine(dest, "C3_" + diSource.Name);
                    }

                    if (!string.IsNullOrWhiteSpace(dest))
                    {
                        DirectoryInfo diDest = new DirectoryInfo(dest);

                        C2C3ACReader reader = new C2C3ACReader();
                        reader.Read(diSource, diDest);
                        Console.WriteLine("Processing: " + diSource.FullName);

                        C2CommonSettings settings = null;
                        IList<string> dependencies = null;
                        List<string> flagsList = null;

                        // The settings objects are inspected only after ProcessEdittime has run;
                        // skipScirra is passed on to it.
                        reader.ProcessEdittime(skipScirra);

                        // A non-null C2PluginSettings marks the addon as a plugin. Otherwise it is
                        // handled as a behavior, and C2BehaviourSettings is used from here on.
                        if (reader.C2PluginSettings != null)
                        {
                            settings = reader.C2PluginSettings;
                            flagsList = reader.C2PluginSettings.GetFlagsList();
                            if (flagsList != null && flagsList.Count > 0)
                            {
                                int ourSum = 0;

                                // Each flag is matched by substring. A flag containing any of the
                                // listed names counts as known and is passed over; any other flag
                                // is printed with 'NOT DECODED'.
                                foreach (string flag in flagsList)
                                {
                                    if (flag.Contains("isSingleGlobal"))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains("isDeprecated"))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_angle_aces.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_animations.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_appearance_aces.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_deprecated.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_effects.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_nosize.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_position_aces.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_predraw.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_singleglobal.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_size_aces.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_texture.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_tiling.ToString()))
                                    {
                                        continue;
                                    }

                                    if (flag.Contains(C2C3ACDataTypes.C2PluginSettings.PFs.pf_zorder_aces.ToString()))
                                    {
                                        continue;
                                    }

                                    Console.WriteLine("\tNOT DECODED: " + flag);
                                }

                                if (ourSum > 0)
                                {
                                    throw new ApplicationException("Unsupported flags detected.");
                                }
                            }
                        }
                        else
                        {
                            settings = reader.C2BehaviourSettings;
                            flagsList = reader.C2BehaviourSettings.GetFlagsList();
                            if (flagsList != null && flagsList.Count > 0)
                            {
                                int ourSum = 0;

                                // For behaviors, only a flag containing 'isOnlyOne' is known;
                                // every other flag is printed and counted, and a nonzero count
                                // throws after the loop. Example: flags 'isOnlyOne' and 'foo'
                                // print one line for 'foo', leave ourSum at 1 and throw
                                // 'Unsupported flags detected.'.
                                foreach (string flag in flagsList)
                                {
                                    if (flag.Contains("isOnlyOne"))
                                    {
                                        continue;
                                    }

                                    ourSum++;
                                    Console.WriteLine("\tNOT DECODED: " + flag);
                                }

                                if (ourSum > 0)
                                {
                                    throw new ApplicationException("Unsupported flags detected.");
                                }
                            }
                        }

                        if (settings != null)
                        {
                            // The list is built here but used only in the copy loops further down,
                            // after the destination exists.
                            dependencies = settings.BuildDependencyList();
                        }

                        // Unless this test is skipped, code found in common.js stops the
                        // conversion before the image, runtime and other files are copied or
                        // generated.
                        if (!skipCommonJSTest)
                        {
                            if (reader.MayHaveCommonJS())
                            {
                                throw new ApplicationException("Common.js appears to have code in it. It is recommended that this be reviewed, and manually moved to the runtime if appropriate.");
                            }
                        }

                        // Created here so that every copy and write that follows has a folder to
                        // go into.
                        if (!diDest.Exists)
                        {
                            diDest.Create();
                        }

                        reader.ConvertImage();
                        // runtime.js is taken from the top level of the source directory.
                        reader.CopyRuntime(new FileInfo(Path.Combine(diSource.FullName, "runtime.js")));

                        C3FileInfo fileInfo = new C3FileInfo();

                        if (reader.C2PluginSettings != null)
                        {
                            // Each dependency path is resolved against the source directory and
                            // copied with CopyDependency.
                            foreach (string dep in dependencies)
                            {
                                reader.CopyDependency(new FileInfo(Path.Combine(diSource.FullName, dep)));
                            }

                            fileInfo.PluginJS = new FileInfo(Path.Combine(diDest.FullName, "plugin.js"));
                            // An explicit category argument wins; otherwise the one declared in
                            // the plugin settings is used. Lowercasing makes the substring checks
                            // below match the lower-case entries whatever the input case.
                            if (string.IsNullOrEmpty(category))
                            {
                                category = reader.C2PluginSettings.Category;
                            }
                            category = category.ToLower();

                            bool hitYa = false;
                            string maybe = null;

                            // An exact match, ignoring case, ends the search at once. Otherwise
                            // the loop keeps going, and every partial match overwrites maybe, so
                            // the last match in array order wins. Example: 'Web Storage' becomes
                            // 'web storage'. The 'web' entry sets maybe to 'web', but the storage
                            // check fires again on the following 'other' entry, so the result is
                            // 'data-and-storage'.
                            foreach (string cat in pluginCategories)
                            {
                                if (string.Compare(cat, category, true) == 0)
                                {
                                    category = cat;
                                    hitYa = true;
                                    break;
                                }
                                else if (category.Contains(cat))
                                {
                                    maybe = cat;
                                    continue;
                                }
                                else if (category.Contains("storage") || category.Contains("data"))
                                {
                                    maybe = "data-and-storage";
                                    continue;
                                }
                                else if (category.Contains("controls"))
                                {
                                    maybe = "form-controls";
                                    continue;
                                }
                                else if (category.Contains("platform"))
                                {
                                    maybe = "platform-specific";
                                    continue;
                                }
                                else if (category.Contains("graphics"))
                                {
                                    maybe = "general";
                                    continue;
                                }
                            }

                            // Without an exact match the last partial guess is used, or 'other' if
                            // there was none. Either way the change is printed next to the
                            // category from the settings.
                            if (!hitYa)
                            {
                                if (maybe != null)
                                {
                                    category = maybe;
                                    Console.WriteLine("Category translated to '" + category + "'. Was: '" + reader.C2PluginSettings.Category + "'");
                                }
                                else
                                {
                                    category = "other";
                                    Console.WriteLine("Category forced to '" + category + "'. Was: '" + reader.C2PluginSettings.Category + "'");
                                }
                            }
                        }
                        else
                        {
                            // Dependencies are copied as for plugins. The output script is named
                            // behavior.js but is kept in the PluginJS slot.
                            foreach (string dep in dependencies)
                            {
                                reader.CopyDependency(new FileInfo(Path.Combine(diSource.FullName, dep)));
                            }

                            fileInfo.PluginJS = new FileInfo(Path.Combine(diDest.FullName, "behavior.js"));
                            if (string.IsNullOrEmpty(category))
                            {
                                category = reader.C2BehaviourSettings.Category;
                            }
                            category = category.ToLower();

                            bool hitYa = false;
                            string maybe = null;

                            // Behaviors use the same search, with 'movement' mapped to
                            // 'movements'. Example: 'Movement' lowercased does not contain
                            // 'movements', so the keyword check sets maybe and the result is
                            // 'movements'.
                            foreach (string cat in behaviorCatagories)
                            {
                                if (string.Compare(cat, category, true) == 0)
                                {
                                    category = cat;
                                    hitYa = true;
                                    break;
                                }
                                else if (category.Contains(cat))
                                {
                                    maybe = cat;
                                    continue;
                                }
                                else if (category.Contains("movement"))
                                {
                                    maybe = "movements";
                                    continue;
                                }
                            }

                            if (!hitYa)
                            {
                                if (maybe != null)
                                {
                                    category = maybe;
                                    Console.WriteLine("Category translated to '" + category + "'. Was: '" + reader.C2BehaviourSettings.Category + "'");
                                }
                                else
                                {
                                    category = "other";
                                    Console.WriteLine("Category forced to '" + category + "'. Was: '" + reader.C2BehaviourSettings.Category + "'");
                                }
                            }
                        }

                        // These output names are the same for plugins and behaviors.
                        fileInfo.TypeJS = new FileInfo(Path.Combine(diDest.FullName, "type.js"));
                        fileInfo.InstanceJS = new FileInfo(Path.Combine(diDest.FullName, "instance.js"));
                        fileInfo.AcesJson = new FileInfo(Path.Combine(diDest.FullName, @"aces.json"));
                        fileInfo.AddonJson = new FileInfo(Path.Combine(diDest.FullName, @"addon.json"));

                        // Constructing these writer objects is what produces the output files.
                        if (reader.C2PluginSettings != null)
                        {
                            // IsC3Stub is set on the settings before the writers below receive
                            // that object.
                            reader.C2PluginSettings.IsC3Stub = isC3Stub;
                            new C3PluginJS(fileInfo.PluginJS, reader.C2PluginSettings, reader.C2Properties, category);
                            new C3TypeJS(fileInfo.TypeJS, reader.C2PluginSettings);
                            new C3InstanceJS(fileInfo.InstanceJS, reader.C2PluginSettings);
                            new C3AddonJSON(fileInfo.AddonJson, reader.C2PluginSettings);
                        }
                        else
                        {
                            reader.C2BehaviourSettings.IsC3Stub = isC3Stub;
                            new C3BehaviorJS(fileInfo.PluginJS, reader.C2BehaviourSettings, reader.C2Properties, category);
                            new C3TypeJS(fileInfo.TypeJS, reader.C2BehaviourSettings);
                            new C3InstanceJS(fileInfo.InstanceJS, reader.C2BehaviourSettings);
                            new C3AddonJSON(fileInfo.AddonJson, reader.C2BehaviourSettings);
                        }

                        // The reader writes the ACE and language output itself, after the other
                        // files.
                        reader.WriteAces(fileInfo.AcesJson);
                        reader.WriteLangJSON();

                        DirectoryInfo runtime = new DirectoryInfo(Path.Combine(diDest.FullName, "c3runtime"));
                        // With isC3Stub, a c3runtime folder is generated from the converted ACEs.
                        // Without it, any c3runtime folder already in the destination is deleted
                        // with everything in it.
                        if (isC3Stub)
                        {
                            if (reader.C2PluginSettings != null)
                            {
                                // The single-global argument is an exact element match on
                                // 'isSingleGlobal' in the flags list, unlike the substring checks
                                // above; behaviors pass false.
                                C3StubWriter c3stubWriter = new C3StubWriter(runtime, reader.C2PluginSettings.Id, reader.C2PluginSettings.GetFlagsList().Contains("isSingleGlobal"));
                                c3stubWriter.WritePlugin(reader.C3Aces);
                            }
                            else
                            {
                                C3StubWriter c3stubWriter = new C3StubWriter(runtime, reader.C2BehaviourSettings.Id, false);
                                c3stubWriter.WriteBehavior(reader.C3Aces);
                            }
                        }
                        else
                        {
                            if (runtime.Exists)
                            {
                                runtime.Delete(true);
                            }
                        }

                        Trace.WriteLine("");
                    }
                    else
                    {
                        throw new ApplicationException("No destination specified.");
                    }
                }
            }
        }

        /// <summary>
        /// Here source is the path of one effect file, not a directory, and dest is used exactly as
        /// given. When isEffect is false the constructor does nothing.
        /// </summary>
        public C2C3Main(string source, string dest, string category, bool skipScirra, bool isC3Stub, bool skipCommonJSTest, bool isEffect)
        {
            string effectFile = null;
            C2C3ACReader reader = new C2C3ACReader();

            if (isEffect)
            {
                // The file name and its folder are split apart because ReadEffect takes both.
                effectFile = Path.GetFileName(source);
                source = Path.GetDirectoryName(source);
                DirectoryInfo diSource = new DirectoryInfo(source);
                DirectoryInfo diDest = new DirectoryInfo(dest);
                Console.WriteLine("Processing: " + effectFile);

                C2FileInfo fileInfo = reader.ReadEffect(diSource, diDest, effectFile);

                // The effect settings come from deserializing the edittime file that ReadEffect
                // returned.
                C2Effect settings = C2Effect.Read(fileInfo.Edittime);

                // With skipScirra, an author equal, ignoring case, to any of five fixed names
                // stops the conversion with ScirraException.
                if (skipScirra)
                {
                    if (string.Compare(settings.author, "Scirra", true) == 0)
                    {
                        throw new ScirraException();
                    }

                    if (string.Compare(settings.author, "Author Alpha", true) == 0)
                    {
                        throw new ScirraException();
                    }

                    if (string.Compare(settings.author, "Author Beta", true) == 0)
                    {
                        throw new ScirraException();
                    }

                    if (string.Compare(settings.author, "Author Gamma/Studio", true) == 0)
                    {
                        throw new ScirraException();
                    }

                    if (string.Compare(settings.author, "Author Delta", true) == 0)
                    {
                        throw new ScirraException();
                    }
                }

                // Effect categories use the same exact-then-partial search, without keyword
                // mappings: the last partial match wins, and 'other' is the fallback. Example:
                // 'Color Adjust' lowercased contains 'color', so it becomes 'color'.
                if (string.IsNullOrEmpty(category))
                {
                    category = settings.category;
                }
                category = category.ToLower();

                bool hitYa = false;
                string maybe = null;

                foreach (string cat in effectCategories)
                {
                    if (string.Compare(cat, category, true) == 0)
                    {
                        category = cat;
                        hitYa = true;
                        break;
                    }
                    else if (category.Contains(cat))
                    {
                        maybe = cat;
                        continue;
                    }
                }

                if (!hitYa)
                {
                    if (maybe != null)
                    {
                        category = maybe;
                        Console.WriteLine("Category translated to '" + category + "'. Was: '" + settings.category + "'");
                    }
                    else
                    {
                        category = "other";
                        Console.WriteLine("Category forced to '" + category + "'. Was: '" + settings.category + "'");
                    }
                }

                // The parameter list may be absent, in which case this check is skipped. A uniform
                // equal to 'opacity' stops the conversion; the comparison is case-sensitive.
                if (settings.parameters != null)
                {
                    foreach (C2EffectParam param in settings.parameters)
                    {
                        if (param.uniform == "opacity")
                        {
                            throw new ApplicationException("'opacity' is a reserved keyword. Change the source files and try again.");
                        }
                    }
                }

                // The settings are stored on the reader before CopyEffect and WriteLangJSON run.
                reader.C2EffectSettings = settings;
                reader.CopyEffect(fileInfo.Runtime);

                // addon.json goes straight into the destination folder, with the normalized
                // category.
                new C3AddonJSON(new FileInfo(Path.Combine(diDest.FullName, @"addon.json")), settings, category);
                reader.WriteLangJSON();

                Console.WriteLine("Converted: " + effectFile + ", by: " + settings.author);
            }
        }
    }
}
