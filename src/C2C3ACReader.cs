/*
 * Converts a legacy addon folder into the newer addon layout. It finds the source files, parses
 * the edit-time script line by line into settings, properties and ACE entries, and writes the
 * icon, the copied scripts and an en-US language JSON into a destination folder. Read or
 * ReadEffect must run first, because they fill the file-info record and the Destination folder
 * that every later method uses. ProcessEdittime then fills the settings objects, the C2Properties
 * list and C3Aces, which WriteAces and WriteLangJSON later serialize. All of this state lives in
 * instance fields, so one reader holds one addon at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace C2C3AddonConverter
{
internal class C2C3ACReader
    {
        /// <summary>
        /// Filled in file order by the property-list state of ProcessEdittime; WriteLangJSON writes
        /// the entries in that same order, one key per entry.
        /// </summary>
        public List<C2C3ACDataTypes.C2Properties> C2Properties = new List<C2C3ACDataTypes.C2Properties>();
        /// <summary>
        /// Collects conditions, actions and expressions as ProcessEdittime meets them. It also
        /// supplies the category names and ACE lists that WriteLangJSON reads back.
        /// </summary>
        public C2C3ACDataTypes.C3AcesJSON C3Aces = new C2C3ACDataTypes.C3AcesJSON();

        /// <summary>
        /// Replaced on each Read or ReadEffect call. Its Edittime, Runtime and Icon entries stay
        /// null when the matching file was not found. ProcessEdittime, ConvertImage and
        /// MayHaveCommonJS all read from it.
        /// </summary>
        C2C3ACDataTypes.C2FileInfo C2FileInfo;

        /// <summary>
        /// Created by ProcessEdittime only when a behaviour settings block is seen; WriteLangJSON
        /// uses it only when C2PluginSettings is null.
        /// </summary>
        public C2C3ACDataTypes.C2BehaviourSettings C2BehaviourSettings;
        /// <summary>
        /// Created by ProcessEdittime when a plugin settings block is seen; in WriteLangJSON it
        /// takes priority over the behaviour and effect settings.
        /// </summary>
        public C2C3ACDataTypes.C2PluginSettings C2PluginSettings;
        /// <summary>
        /// Only read in this class. WriteLangJSON falls back to it when neither settings object
        /// above was created, and then writes an effects entry.
        /// </summary>
        public C2Effect C2EffectSettings;

        /// <summary>
        /// Output folder for icon.png, the copied scripts and the lang subfolder; it is set by Read
        /// or ReadEffect, and every copy and write method needs it.
        /// </summary>
        DirectoryInfo Destination;

        /// <summary>
        /// Scans only the top level of diSource and matches file names case-insensitively, so
        /// EDITTIME.JS is taken as the edit-time script. A file that is not found leaves its entry
        /// in C2FileInfo null.
        /// </summary>
        public void Read(DirectoryInfo diSource, DirectoryInfo diDestination)
        {
            C2FileInfo = new C2C3ACDataTypes.C2FileInfo();

            Destination = diDestination;

            // Read the folder
            FileInfo[] fi = diSource.GetFiles();
            // GetFiles gives an empty array for an empty folder, and the loop is then skipped.
            if (fi != null && fi.Length > 0)
            {
                // Go through the files, sorting it out
                foreach (FileInfo fiCur in fi)
                {
                    string fileName = fiCur.Name;
                    if (String.Compare(fileName, "edittime.js", true) == 0)
                    {
                        C2FileInfo.Edittime = fiCur;
                    }
                    else if (String.Compare(fileName, "runtime.js", true) == 0)
                    {
                        C2FileInfo.Runtime = fiCur;
                    }
                    else if (String.Compare(fileName, "pluginicon.ico", true) == 0)
                    {
                        C2FileInfo.Icon = fiCur;
                    }
                }
            }

            // The cleaner gets the destination's parent folder, written as the destination path
            // followed by a ../ segment.
            string destination = Destination.FullName + "/../";

            new C2C3Cleaner(C2FileInfo, new DirectoryInfo(destination));
        }

        /// <summary>
        /// Effects are found by a base name instead of by fixed file names. baseFileName.fx becomes
        /// the Runtime entry and baseFileName.xml the Edittime entry, so for base name blur, the
        /// files blur.fx and blur.xml are looked up directly in diSource. A file that does not
        /// exist leaves its entry null. The record is stored in the field and also returned.
        /// </summary>
        public C2C3ACDataTypes.C2FileInfo ReadEffect(DirectoryInfo diSource, DirectoryInfo diDestination, string baseFileName)
        {
            C2FileInfo = new C2C3ACDataTypes.C2FileInfo();

            Destination = diDestination;

            // Read the folder

            string fxFile = baseFileName + ".fx";
            string xmlFile = baseFileName + ".xml";
            
            FileInfo fi = new FileInfo(Path.Combine(diSource.FullName,fxFile));
            if (fi.Exists)
            {
                C2FileInfo.Runtime = fi;
            }

            fi = new FileInfo(Path.Combine(diSource.FullName,xmlFile));
            if (fi.Exists)
            {
                C2FileInfo.Edittime = fi;
            }

            return C2FileInfo;
        }

        /// <summary>
        /// Does nothing when Read found no icon. Any load or save error, such as an unreadable
        /// icon, is written to the trace output and swallowed, so conversion goes on without
        /// icon.png.
        /// </summary>
        public void ConvertImage()
        {
            if (C2FileInfo.Icon != null)
            {
                try
                {
                    // Convert the icon to PNG
                    using (System.Drawing.Image im = System.Drawing.Image.FromFile(C2FileInfo.Icon.FullName))
                    {
                        // The icon is written as PNG data named icon.png in the destination root,
                        // replacing any file of that name.
                        im.Save(Path.Combine(Destination.FullName, "icon.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                }
            }
        }

        public void CopyRuntime(FileInfo fi)
        {
            // Runtime scripts go into a c2runtime subfolder of the destination, which is created
            // on first use. An existing file of the same name is overwritten because CopyTo is
            // called with overwrite set.
            DirectoryInfo diDestination = new DirectoryInfo(Path.Combine(Destination.FullName, "c2runtime"));

            // Check if the dependency folder exists
            if (!diDestination.Exists)
            {
                diDestination.Create();
            }

            string fileName = fi.Name;
            fi.CopyTo(Path.Combine(diDestination.FullName, fileName), true);
        }

        public void CopyDependency(FileInfo fi)
        {
            // Unlike CopyRuntime, dependencies go straight into the destination folder. They keep
            // their original names and overwrite any earlier copy.
            DirectoryInfo diDestination = new DirectoryInfo(Destination.FullName);

            // Check if the dependency folder exists
            if (!diDestination.Exists)
            {
                diDestination.Create();
            }

            string fileName = fi.Name;
            fi.CopyTo(Path.Combine(diDestination.FullName, fileName), true);
        }

        public void CopyEffect(FileInfo fi)
        {
            DirectoryInfo diDestination = new DirectoryInfo(Destination.FullName);

            // Check if the dependency folder exists
            if (!diDestination.Exists)
            {
                diDestination.Create();
            }

            // The effect source is always renamed to effect.fx, whatever its original name, and it
            // overwrites an earlier copy.
            fi.CopyTo(Path.Combine(diDestination.FullName, "effect.fx"), true);
        }

        /// <summary>
        /// Parses the edit-time script with a state machine that works line by line rather than a
        /// JavaScript parser, so each construct must start at the beginning of a trimmed line.
        /// C2FileInfo.Edittime must be set by Read or ReadEffect first. The method throws
        /// ApplicationException for AddFunctionNameParam or an unrecognised color entry, and
        /// ScirraException when skipScirra is set and the author matches.
        /// </summary>
        public void ProcessEdittime(bool skipScirra)
        {
            // This will eventually read the plugin info and the aces
            // Check the Construct 2 Plugin File Format document for info
            using (TextReader sr = new StreamReader(C2FileInfo.Edittime.FullName))
            {
                string line;
                // State codes: 0 scans for section starts; 1 and 10 read plugin or behaviour
                // settings keys; 2 to 4 hand the current line to the condition, action or
                // expression builder; 5 reads the property list.
                int state = 0;
                // Depth of brace lines seen so far; a settings section ends when it drops back to
                // zero. Only lines that start with a brace, or return lines that contain one,
                // change it, so braces in the middle of a line are not counted.
                int brackets = 0;
                // Parameter declaration lines collected since the last ACE. They come before the
                // AddCondition, AddAction or AddExpression line that they belong to.
                List<string> theParams = new List<string>();

                // Each line is trimmed before any test, so indentation never affects the
                // StartsWith checks below.
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();

                    // Brackets are counted before the switch runs, so a closing line that brings
                    // the depth to zero ends the settings state on that same line. For example,
                    // GetPluginSettings, then { (depth 1), return { (2), }; (1) and }; (0) returns
                    // to state 0 on the last line.
                    if (line.StartsWith("{"))
                    {
                        ++brackets;
                    }

                    if (line.StartsWith("}"))
                    {
                        --brackets;
                    }

                    // A line such as return { also opens a block, which is how the object literal
                    // of a settings function gets counted.
                    if (line.StartsWith("return") && line.Contains("{"))
                    {
                        ++brackets;
                    }

                    // When a state sets moveOn, the switch runs again on the same line under the
                    // new state. This is how the AddCondition, AddAction or AddExpression line
                    // itself reaches its handler.
                    bool moveOn = true;
                    while (moveOn)
                    {
                        moveOn = false;
                        switch (state)
                        {
                            case 0:     // Find the start of the property section
                                // The line that names the settings function is not parsed for
                                // keys; key lines are read from the next line on.
                                if (line.Contains("GetPluginSettings"))
                                {
                                    state = 1;
                                    this.C2PluginSettings = new C2C3ACDataTypes.C2PluginSettings();
                                }
                                else if (line.Contains("GetBehaviorSettings"))
                                {
                                    state = 10;
                                    this.C2BehaviourSettings = new C2C3ACDataTypes.C2BehaviourSettings();
                                }
                                // Read Parameters (not in C3)
                                else if (line.StartsWith("AddNumberParam") ||
                                    line.StartsWith("AddStringParam") ||
                                    line.StartsWith("AddAnyTypeParam") ||
                                    line.StartsWith("AddCmpParam") ||
                                    line.StartsWith("AddComboParamOption") ||
                                    line.StartsWith("AddComboParam") ||
                                    line.StartsWith("AddObjectParam") ||
                                    line.StartsWith("AddLayerParam") ||
                                    line.StartsWith("AddLayoutParam") ||
                                    line.StartsWith("AddKeybParam") ||
                                    line.StartsWith("AddAnimationParam") ||
                                    line.StartsWith("AddAudioFileParam") ||
                                    line.StartsWith("AddVariadicParams"))
                                {
                                    // Parameter lines are stored verbatim, combo options included,
                                    // and are passed as one group to the next ACE call.
                                    theParams.Add(line);
                                }
                                else if (line.StartsWith("AddCondition"))
                                {
                                    state = 2;
                                    moveOn = true;
                                }
                                else if (line.StartsWith("AddAction"))
                                {
                                    state = 3;
                                    moveOn = true;
                                }
                                else if (line.StartsWith("AddExpression"))
                                {
                                    state = 4;
                                    moveOn = true;
                                }
                                else if (line.StartsWith("ACESDone"))
                                {
                                    theParams.Clear();  // Can't have leftover parameters from failed ACE
                                }
                                else if (line.StartsWith("var") && line.Contains("property_list")) // Ok, this should be a specific known signature
                                {
                                    // The property list is recognised by a var line that mentions
                                    // property_list. Entries are then read one per line until a
                                    // line starting with ]; appears.
                                    state = 5;
                                }
                                else if (line.StartsWith("AddFunctionNameParam"))    // Only Construct 3 has this function, it certainly won't be in legacy C3 plugins
                                {
                                    // This aborts the whole parse. Properties, ACEs and settings
                                    // collected before this line stay in their fields.
                                    throw new ApplicationException("Not supported by Construct3 SDK: AddFunctionNameParam");
                                }
                                break;

                            case 1:     // Process C2 Plugin Section
                                {
                                    string[] part1 = line.Split(new char[] { ':' });
                                    if (part1 != null && part1.Length > 1)
                                    {
                                        int pos1 = line.IndexOf(":");

                                        string rem1 = line.Substring(pos1 + 1);

                                        string[] part2 = rem1.Split(new char[] { ',' });

                                        string part3 = CleanLine(part2[0]).Trim(new char[] { '\"' });

                                        // Keys are compared exactly and case-sensitively,
                                        // including their quotes.
                                        if (String.Compare(part1[0], "\"name\"") == 0)
                                        {
                                            C2PluginSettings.Name = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"id\"") == 0)
                                        {
                                            C2PluginSettings.Id = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"version\"") == 0)
                                        {
                                            C2PluginSettings.Version = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"description\"") == 0)
                                        {
                                            // The description is taken between the first and last
                                            // quote of the remainder, not up to a comma, so commas
                                            // inside it are kept. Escaped quotes inside the text
                                            // stay as written.
                                            int pos2 = rem1.IndexOf('\"');
                                            int pos3 = rem1.LastIndexOf('\"');
                                            string sub = rem1.Substring(pos2 + 1, pos3 - (pos2 + 1));
                                            C2PluginSettings.Description = sub;
                                        }
                                        else if (String.Compare(part1[0], "\"author\"") == 0)
                                        {
                                            C2PluginSettings.Author = part3;

                                            // When skipScirra is set, three exact author values,
                                            // compared case-insensitively, are rejected with
                                            // ScirraException. An author that merely contains that
                                            // word is rejected too when the name is WebStorage.
                                            // That last test relies on the name key appearing
                                            // before the author key; otherwise Name is still
                                            // unset.
                                            if (skipScirra)
                                            {
                                                if (String.Compare(C2PluginSettings.Author, "Scirra", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (String.Compare(C2PluginSettings.Author, "Scirra.com", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (String.Compare(C2PluginSettings.Author, "Scirra/Intel", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (C2PluginSettings.Author.ToLower().Contains("scirra") == true
                                                    && String.Compare(C2PluginSettings.Name, "WebStorage", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                            }
                                        }
                                        else if (String.Compare(part1[0], "\"help url\"") == 0)
                                        {
                                            C2PluginSettings.HelpURL = EnforceURL(part3);
                                        }
                                        else if (String.Compare(part1[0], "\"category\"") == 0)
                                        {
                                            C2PluginSettings.Category = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"type\"") == 0)
                                        {
                                            C2PluginSettings.Type = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"rotatable\"") == 0)
                                        {
                                            C2PluginSettings.Rotatable = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"flags\"") == 0)
                                        {
                                            C2PluginSettings.Flags = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"dependency\"") == 0)
                                        {
                                            // A blank dependency value is ignored, so Dependency
                                            // keeps whatever it held before.
                                            if (!String.IsNullOrWhiteSpace(part3))
                                            {
                                                C2PluginSettings.Dependency = part3;
                                            }
                                        }
                                    }


                                    // Lines that are not key lines, such as brace lines, fall
                                    // through to this depth check.
                                    if (brackets == 0)
                                    {
                                        state = 0;
                                    }
                                }
                                break;

                            case 2:     // Conditions
                                {
                                    // pcnt is the number of parameter lines that will be attached
                                    // to this condition.
                                    Trace.WriteLine("Condition: " + line + ", pcnt=" + theParams.Count);

                                    C3Aces.AddCondition(line, theParams);

                                    // Going back to state 0 and clearing the list keeps the
                                    // parameters of one ACE out of the next one.
                                    state = 0;
                                    theParams.Clear();
                                }
                                break;

                            case 3:     // Actions
                                {
                                    Trace.WriteLine("Action: " + line + ", pcnt=" + theParams.Count);

                                    C3Aces.AddAction(line, theParams);

                                    state = 0;
                                    theParams.Clear();
                                }
                                break;

                            case 4:     // Expressions
                                {
                                    Trace.WriteLine("Expression: " + line + ", pcnt=" + theParams.Count);

                                    C3Aces.AddExpression(line, theParams);

                                    state = 0;
                                    theParams.Clear();
                                }
                                break;

                            case 5:     // C2 Property Section
                                {
                                    // Each property entry is a call whose arguments lie between
                                    // the first ( and the last ). Nested parentheses, such as a
                                    // color call, stay inside the extracted text.
                                    int pos1 = line.IndexOf("(");
                                    int pos2 = line.LastIndexOf(")");
                                    if (pos1 > -1 && pos2 > -1)
                                    {
                                        line = line.Substring(pos1 + 1, pos2 - (pos1 + 1));

                                        List<string> lParts = C2C3ACDataTypes.C2Properties.GetParts(line);

                                        Trace.WriteLine("");

                                        C2C3ACDataTypes.C2Properties prop = new C2C3ACDataTypes.C2Properties();

                                        // Entries with fewer than four parts are skipped without
                                        // any message and are not added.
                                        if (lParts.Count >= 4)
                                        {
                                            // from https://www.construct.net/en/construct-2/manual/reference/plugin-file-format/formatting
                                            // ePropType ptype
                                            // *propName pname
                                            // *initial value
                                            // *description
                                            // [param] (depends on the ptype)
                                            // [readonly] (depends on the ptype)

                                            prop.PType = lParts[0];
                                            prop.Name = lParts[1];

                                            // Color entries must split into exactly six parts; any
                                            // other count throws ApplicationException and stops
                                            // the parse.
                                            if (prop.PType == "ept_color")
                                            {
                                                // ei. AddColorProperty("snake-color-1", "Snake color 1", RGB(255,255,255), "desc");
                                                // ["snake-color-1", "Snake color 1", [1, 1, 1], "Color (converted) Litt Neon hilight."],

                                                // Check if there are 6 params
                                                if (lParts.Count == 6)
                                                {
                                                    prop.Description = lParts[5];

                                                    // AddColorProperty("snake-color-1", "Snake color 1", RGB(255,255,255), "desc");
                                                    int pos3 = line.IndexOf(',', 0); // First comma
                                                    int pos4 = line.IndexOf(',', pos3 + 1); // Second comma
                                                    int pos5 = line.LastIndexOf(',');

                                                    // The color value is the text between the second
                                                    // comma and the last comma of the argument list. For
                                                    // ept_color, "Tint", cr.RGB(255,0,0), "Shade" that
                                                    // text is cr.RGB(255,0,0), and the numbers inside
                                                    // its parentheses give r=255, g=0 and b=0.
                                                    string subS = line.Substring(pos4 + 1, pos5 - pos4 - 1).Trim();

                                                    pos3 = subS.IndexOf('(');
                                                    pos5 = subS.LastIndexOf(')');
                                                    string[] splits = subS.Substring(pos3 + 1, pos5 - pos3 - 1).Trim().Split(new char[] { ',' });

                                                    int r, g, b;
                                                    // If any component fails to parse, InitialValue is
                                                    // left unset rather than given a default.
                                                    if (int.TryParse(splits[0], out r) && int.TryParse(splits[1], out g) && int.TryParse(splits[2], out b))
                                                    {
                                                        // Components are scaled from 0–255 to 0–1. For
                                                        // example, RGB(255,128,0) becomes [1,0.5019608,0].
                                                        // The float text is culture-invariant, so the
                                                        // decimal separator is always a point.
                                                        float r1 = r / 255.0f;
                                                        float g1 = g / 255.0f;
                                                        float b1 = b / 255.0f;

                                                        prop.InitialValue = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0},{1},{2}]", r1, g1, b1);
                                                    }
                                                }
                                                else
                                                {
                                                    throw new ApplicationException("ept_color format unknown");
                                                }
                                            }
                                            else
                                            {
                                                // For other types, the third and fourth parts are
                                                // the initial value and the description.
                                                prop.InitialValue = lParts[2];
                                                prop.Description = lParts[3];

                                                if (lParts.Count >= 5)
                                                {
                                                    if (prop.PType == "ept_combo")
                                                    {
                                                        // Combo options come as one |-separated string; for
                                                        // Left|Right the trimmed items are Left and Right.
                                                        // WriteLangJSON later lowercases them into keys.
                                                        string[] separated = lParts[4].Split(new char[] { '|' });

                                                        if (separated != null && separated.Length > 0)
                                                        {
                                                            prop.ComboItems = new List<string>();
                                                            foreach (string str in separated)
                                                            {
                                                                prop.ComboItems.Add(str.Trim());
                                                            }
                                                        }
                                                    }
                                                    else if (prop.PType != "ept_link")
                                                    {
                                                        // Link properties store no Param; every other
                                                        // non-combo type keeps its fifth part here.
                                                        prop.Param = lParts[4];
                                                    }

                                                    if (lParts.Count >= 6)
                                                    {
                                                        // A sixth part is stored as the read-only text
                                                        // exactly as written.
                                                        prop.ReadOnly = lParts[5];
                                                    }
                                                }
                                            }


                                            // An entry is added only after its type-specific
                                            // fields have been set; a color entry that throws is
                                            // never added.
                                            C2Properties.Add(prop);
                                        }
                                    }
                                    else if (line.StartsWith("];"))
                                    {
                                        // Only a line starting with ]; ends the list. Other lines
                                        // without parentheses, such as comments, are ignored.
                                        state = 0;
                                    }
                                    // else we are in limbo
                                }
                                break;

                            case 10:        // Process C2 Behavior Section
                                {
                                    // Same key parsing as the plugin section, except that the
                                    // description is cut at the first comma like the other values.
                                    string[] part1 = line.Split(new char[] { ':' });
                                    if (part1 != null && part1.Length > 1)
                                    {
                                        int pos1 = line.IndexOf(":");
                                        string rem1 = line.Substring(pos1 + 1);

                                        string[] part2 = rem1.Split(new char[] { ',' });

                                        string part3 = CleanLine(part2[0]).Trim(new char[] { '\"' });

                                        if (String.Compare(part1[0], "\"name\"") == 0)
                                        {
                                            C2BehaviourSettings.Name = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"id\"") == 0)
                                        {
                                            C2BehaviourSettings.Id = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"version\"") == 0)
                                        {
                                            C2BehaviourSettings.Version = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"description\"") == 0)
                                        {
                                            C2BehaviourSettings.Description = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"author\"") == 0)
                                        {
                                            C2BehaviourSettings.Author = part3;

                                            // Same rejection rules as in the plugin section.
                                            if (skipScirra)
                                            {
                                                if (String.Compare(C2BehaviourSettings.Author, "Scirra", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (String.Compare(C2BehaviourSettings.Author, "Scirra.com", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (String.Compare(C2BehaviourSettings.Author, "Scirra/Intel", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                                if (C2BehaviourSettings.Author.ToLower().Contains("scirra") == true
                                                    && String.Compare(C2BehaviourSettings.Name, "WebStorage", true) == 0)
                                                {
                                                    throw new ScirraException();
                                                }
                                            }
                                        }
                                        else if (String.Compare(part1[0], "\"help url\"") == 0)
                                        {
                                            C2BehaviourSettings.HelpURL = EnforceURL(part3);
                                        }
                                        else if (String.Compare(part1[0], "\"category\"") == 0)
                                        {
                                            C2BehaviourSettings.Category = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"type\"") == 0)
                                        {
                                            C2BehaviourSettings.Type = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"rotatable\"") == 0)
                                        {
                                            C2BehaviourSettings.Rotatable = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"flags\"") == 0)
                                        {
                                            C2BehaviourSettings.Flags = part3;
                                        }
                                        else if (String.Compare(part1[0], "\"dependency\"") == 0)
                                        {
                                            if (!String.IsNullOrWhiteSpace(part3))
                                            {
                                                C2BehaviourSettings.Dependency = part3;
                                            }
                                        }
                                    }


                                    if (brackets == 0)
                                    {
                                        state = 0;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// C3Aces does all the serialization of the collected ACEs; fi is passed through unchanged.
        /// </summary>
        public void WriteAces(FileInfo fi)
        {
            // Write the aces to files
            C3Aces.Write(fi);
        }

        /// <summary>
        /// Writes the JSON text by hand with tab indentation rather than through a serializer, so
        /// each comma is placed by an explicit index check. Plugin settings win over behaviour
        /// settings, which win over effect settings. The chosen kind sets the group key and decides
        /// whether properties and ACE sections or effect parameters follow. The file is overwritten
        /// on each call.
        /// </summary>
        public void WriteLangJSON()
        {
            // Make sure the folder exists
            DirectoryInfo LangFolder = new DirectoryInfo(Path.Combine(Destination.FullName, "lang"));
            if (!LangFolder.Exists)
            {
                LangFolder.Create();
            }

            // Create a language file
            FileInfo LangFile = new FileInfo(Path.Combine(LangFolder.FullName, "en-US.json"));

            // Get the basic string values
            string targetName = null;
            string id = null;
            string helpURL = null;
            string description = null;

            // Defaults to the plugins group; the branches below change it for behaviours and
            // effects.
            string target = "\t\t\"plugins\": {";

            bool effect = false;

            if (C2PluginSettings != null)
            {
                targetName = C2PluginSettings.Name;
                // Plugin and behaviour ids are lowercased for the language key; an effect id from
                // GetID is used as returned.
                id = C2PluginSettings.Id.ToLower();
                helpURL = C2PluginSettings.HelpURL;
                description = C2PluginSettings.Description;
            }
            else if (C2BehaviourSettings != null)
            {
                targetName = C2BehaviourSettings.Name;
                id = C2BehaviourSettings.Id.ToLower();
                helpURL = C2BehaviourSettings.HelpURL;
                description = C2BehaviourSettings.Description;
                target = "\t\t\"behaviors\": {";
            }
            else if (C2EffectSettings != null)
            {
                effect= true;
                targetName = C2EffectSettings.GetName();
                id = C2EffectSettings.GetID();
                helpURL = "";
                description = C2EffectSettings.description;
                target = "\t\t\"effects\": {";
            }



            // Each { and } written below must pair with the others by hand, so adding or removing
            // a section means updating both its opening and its closing lines.
            using (TextWriter writer = new StreamWriter(LangFile.FullName))
            {
                writer.WriteLine("{");
                writer.WriteLine("\t\"languageTag\": \"en-US\",");
                writer.WriteLine(string.Format("\t\"fileDescription\": \"Strings for {0}.\",", targetName));
                writer.WriteLine("\t\"text\": {");
                writer.WriteLine(target);
                writer.Write(string.Format("\t\t\t\"{0}\": ",id));
                writer.WriteLine("{");
                writer.WriteLine(string.Format("\t\t\t\t\"name\": \"{0}\",", targetName));
                writer.WriteLine(string.Format("\t\t\t\t\"description\": \"{0}\",", EscapeQuotes(description)));
                // Plugins and behaviours always get this comma, because a properties object always
                // follows for them.
                writer.WriteLine(string.Format("\t\t\t\t\"help-url\": \"{0}\"{1}", helpURL, effect && C2EffectSettings.parameters == null ? "" : ","));

                if (effect)
                {
                    // An effect with no parameters array gets no "parameters" object, and the
                    // help-url line then ends without a comma.
                    if (C2EffectSettings.parameters != null)
                    {
                        // Effect
                        writer.WriteLine("\t\t\t\t\"parameters\": {");

                        // Each effect parameter becomes an entry keyed by its property id; the
                        // last entry closes without a trailing comma.
                        for (int i = 0; i < C2EffectSettings.parameters.Length; ++i)
                        {
                            C2EffectParam propCur = C2EffectSettings.parameters[i];
                            writer.Write(string.Format("\t\t\t\t\t\"{0}\": ", propCur.GetPropertyID()));
                            writer.WriteLine("{");
                            writer.WriteLine("\t\t\t\t\t\t\"name\": \"{0}\",", propCur.name);
                            writer.WriteLine("\t\t\t\t\t\t\"desc\": \"{0}\"", EscapeQuotes(propCur.description));

                        if (i + 1 == C2EffectSettings.parameters.Length)
                        {
                            writer.WriteLine("\t\t\t\t\t}");
                        }
                        else
                        {
                            writer.WriteLine("\t\t\t\t\t},");
                        }
                        }
                        writer.WriteLine("\t\t\t\t}");

                    }
                }
                else
                {
                    // Parameters
                    writer.WriteLine("\t\t\t\t\"properties\": {");

                    // Properties keep the order in which ProcessEdittime found them; each entry's
                    // closing brace gets a comma unless it is the last entry.
                    for (int i = 0; i < C2Properties.Count; ++i)
                    {
                        C2C3ACDataTypes.C2Properties propCur = C2Properties[i];
                        writer.Write(string.Format("\t\t\t\t\t\"{0}\": ", propCur.GetPropertyID()));
                        writer.WriteLine("{");
                        writer.WriteLine(string.Format("\t\t\t\t\t\t\"name\": \"{0}\",", propCur.Name));
                        writer.Write(string.Format("\t\t\t\t\t\t\"desc\": \"{0}\"", EscapeQuotes(propCur.Description)));

                        // Add combo items if needed
                        if (propCur.ComboItems != null)
                        {
                            // Combo items are written as a lowercase key mapped to the original
                            // text, so Left becomes "left":"Left"; a comma goes before every item
                            // except the first.
                            writer.WriteLine(",");
                            writer.WriteLine("\t\t\t\t\t\t\"items\": {");
                            for (int i1 = 0; i1 < propCur.ComboItems.Count; ++i1)
                            {
                                string strCur = propCur.ComboItems[i1];

                                if (i1!=0)
                                {
                                    writer.WriteLine(",");
                                }

                                writer.Write(string.Format("\t\t\t\t\t\t\t\"{0}\":\"{1}\"", strCur.ToLower(), strCur));
                            }
                            writer.WriteLine();
                            writer.Write("\t\t\t\t\t\t\t}");
                        }
                        else if (propCur.GetPropertyType() == "link")
                        {
                            // A link property takes its initial value as link-text; combo
                            // properties never reach this branch.
                            writer.WriteLine(",");
                            writer.Write(string.Format("\t\t\t\t\t\t\"link-text\": \"{0}\"", EscapeQuotes(propCur.InitialValue)));
                        }
                        writer.WriteLine();
                        writer.Write("\t\t\t\t\t\t}");

                        if (i < C2Properties.Count - 1)
                        {
                            writer.Write(",");
                        }

                        writer.WriteLine();
                    }
                    writer.WriteLine("\t\t\t\t},"); // Closing bracket Properties

                    // Aces Category Names
                    writer.WriteLine("\t\t\t\t\"aceCategories\": {");

                    // Categories with blank keys are skipped. control counts the keys written, so
                    // commas go only between them and the final newline is written only when at
                    // least one key was written.
                    Dictionary<string, string> categories = C3Aces.TheCategoryNames;
                    int control = 0;
                    foreach (var strKey in categories)
                    {
                        if (!string.IsNullOrWhiteSpace(strKey.Key))
                        {
                            if (control++ > 0)
                            {
                                writer.WriteLine(",");
                            }

                            writer.Write(string.Format("\t\t\t\t\t\"{0}\": \"{1}\"", strKey.Key, strKey.Value));
                        }
                    }
                    if (control > 0)
                    {
                        writer.WriteLine();
                    }

                    writer.WriteLine("\t\t\t\t},"); // Closing bracket AcesCategory

                    // ACES
                    writer.WriteLine("\t\t\t\t\"conditions\": {");

                    {
                        List<C2C3ACDataTypes.C3AcesJSON.Conditions> conditions = C3Aces.TheConditions;
                        for (int cnt = 0; cnt < conditions.Count; ++cnt)
                        {
                            C2C3ACDataTypes.C3AcesJSON.Conditions cur = conditions[cnt];

                            // The display text is patched so that each parameter has a placeholder
                            // before it is written.
                            string displayText = FixMissingDisplayStringPlaceholders(cur);

                            writer.Write(string.Format("\t\t\t\t\t\"{0}\": ", cur.GetID()));
                            writer.WriteLine("{");
                            writer.WriteLine(string.Format("\t\t\t\t\t\t\"list-name\": \"{0}\",", cur.ListName));
                            writer.WriteLine(string.Format("\t\t\t\t\t\t\"display-text\": \"{0}\",", displayText));
                            writer.Write(string.Format("\t\t\t\t\t\t\"description\": \"{0}\"", EscapeQuotes(cur.Description)));
                            // The description line takes a comma only when a params block follows
                            // it.
                            if (cur.Params.Count > 0)
                            {
                                writer.Write(",");
                            }
                            writer.WriteLine();

                            if (cur.Params.Count > 0)
                            {
                                LangParams(writer, cur);
                            }
                            
                            writer.Write("\t\t\t\t\t\t}");

                            if (cnt < conditions.Count - 1)
                            {
                                writer.Write(",");
                            }

                            writer.WriteLine();
                        }
                    }
                    writer.WriteLine("\t\t\t\t},"); // Closing bracket "Conditions"

                    // ACTIONS
                    writer.WriteLine("\t\t\t\t\"actions\": {");

                    {
                        List<C2C3ACDataTypes.C3AcesJSON.Actions> actions = C3Aces.TheActions;
                        for (int cnt = 0; cnt < actions.Count; ++cnt)
                        {
                            C2C3ACDataTypes.C3AcesJSON.Actions cur = actions[cnt];

                            string displayText = FixMissingDisplayStringPlaceholders(cur);

                            writer.Write(string.Format("\t\t\t\t\t\"{0}\": ", cur.GetID()));
                            writer.WriteLine("{");
                            writer.WriteLine(string.Format("\t\t\t\t\t\t\"list-name\": \"{0}\",", cur.ListName));
                            writer.WriteLine(string.Format("\t\t\t\t\t\t\"display-text\": \"{0}\",", displayText));
                            writer.Write(string.Format("\t\t\t\t\t\t\"description\": \"{0}\"", EscapeQuotes(cur.Description)));
                            if (cur.Params.Count > 0)
                            {
                                writer.Write(",");
                            }
                            writer.WriteLine();

                            if (cur.Params.Count > 0)
                            {
                                LangParams(writer, cur);
                            }

                            writer.Write("\t\t\t\t\t}");

                            if (cnt < actions.Count - 1)
                            {
                                writer.Write(",");
                            }

                            writer.WriteLine();
                        }
                    }
                    writer.WriteLine("\t\t\t\t},");  // Closing bracket "Actions"

                    // EXPRESSIONS
                    writer.WriteLine("\t\t\t\t\"expressions\": {");

                    {
                        List<C2C3ACDataTypes.C3AcesJSON.Expressions> expressions = C3Aces.TheExpressions;
                        for (int cnt = 0; cnt < expressions.Count; ++cnt)
                        {
                            C2C3ACDataTypes.C3AcesJSON.Expressions cur = expressions[cnt];

                            // Expression keys are lowercased here, unlike condition and action
                            // keys. Their display string is written as translated-name with no
                            // placeholder patching.
                            writer.Write(string.Format("\t\t\t\t\t\"{0}\": ", cur.GetID().ToLower()));
                            writer.WriteLine("{");
                            writer.WriteLine(string.Format("\t\t\t\t\t\t\"description\": \"{0}\",", EscapeQuotes(cur.Description)));
                            writer.Write(string.Format("\t\t\t\t\t\t\"translated-name\": \"{0}\"", cur.DisplayString));
                            if (cur.Params.Count > 0)
                            {
                                writer.Write(",");
                            }
                            writer.WriteLine();

                            if (cur.Params.Count > 0)
                            {
                                LangParams(writer, cur);
                            }
                            
                            writer.Write("\t\t\t\t\t\t}");

                            if (cnt < expressions.Count - 1)
                            {
                                writer.Write(",");
                            }

                            writer.WriteLine();
                        }
                    }
                    writer.WriteLine("\t\t\t\t}"); // Closing bracket "Expressions"
                }

                // These four lines close the addon entry, the group object, the text object and
                // the root object, in that order.
                writer.WriteLine("\t\t\t}"); // Closing bracket
                writer.WriteLine("\t\t}"); // Plugins
                writer.WriteLine("\t}");
                writer.WriteLine("}");
            }
        }
        // Replace all instances of quotation marks with backslash quotation marks
        internal static string EscapeQuotes(string line)
        {
            // Goes through the text once and puts a backslash before each quote that does not
            // already follow one, so a quote that is already escaped stays unchanged. prev starts
            // as a space, so a quote at the very start is escaped too.
            StringBuilder response = new StringBuilder();
            char prev = ' ';
            foreach (char str in line)
            {
                if (str == '\"' && prev != '\\')
                {
                    response.Append('\\');
                }

                response.Append(str);

                prev = str;
            }

            return response.ToString();
        }

        private string EnforceURL(string url)
        {
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                return url;
            }
            else
            {
                return "http://" + url;
            }
        }

        // Write the Language File
        private void LangParams(TextWriter writer, C2C3ACDataTypes.C3AcesJSON.Shared action)
        {
            // Writes the params object for one ACE, one parameter per line, keyed by its GetID
            // value and holding its name and description. Combo items become pairs with lowercase
            // keys, as in WriteLangJSON. The caller writes the comma before this block and the
            // ACE's closing brace after it.
            writer.WriteLine("\t\t\t\t\t\t\"params\": {");

            for (int i = 0; i < action.Params.Count; ++i)
            {
                writer.Write(string.Format("\t\t\t\t\t\t\t\"{0}\": ", action.Params[i].GetID()));
                writer.Write("{");
                writer.Write(string.Format(" \"name\":\"{0}\", \"desc\":\"{1}\"", action.Params[i].Name, action.Params[i].Description));
                if (action.Params[i].Items != null && action.Params[i].Items.Count > 0)
                {
                    writer.Write(", \"items\":{");
                    for (int j = 0; j < action.Params[i].Items.Count; ++j)
                    {
                        if (j > 0)
                        {
                            writer.Write(",");
                        }
                        writer.Write(string.Format("\"{0}\":\"{1}\"", action.Params[i].Items[j].ToLower(), action.Params[i].Items[j]));
                    }
                    writer.Write("}");
                }
                writer.Write("}");

                // Only the last parameter line is left without a comma, which keeps the params
                // object valid JSON.
                if (i < action.Params.Count - 1)
                {
                    writer.Write(",");
                }

                writer.WriteLine();
            }

            writer.WriteLine("\t\t\t\t\t\t}");  // Params
        }

        /// <summary>
        /// Builds the display text from DisplayString. Each parameter index i whose {i} is missing
        /// from the original text gets " {i}" appended. A missing variadic placeholder instead
        /// appends " {...}", and only when {...} is absent. For example, with two parameters Set
        /// {0} becomes Set {0} {1}. All tests check the original text, not the growing clone.
        /// </summary>
        private string FixMissingDisplayStringPlaceholders(C2C3ACDataTypes.C3AcesJSON.Shared action)
        {
            string response = action.DisplayString;

            string clone = response;

            string forced = "";

            if (action.Params.Count > 0)
            {
                for (int i1 = 0; i1 < action.Params.Count; ++i1)
                {
                    if (!response.Contains("{" + i1 + "}"))
                    {
                        if (action.Params[i1].PType == C2C3ACDataTypes.C3AcesJSON.Parameters.ParamType.Variadic)
                        {
                            if (!response.Contains("{...}"))
                            {
                                forced = " {...}";
                            }
                            else
                            {
                                forced = null;
                            }
                        }
                        else
                        {
                            forced = " {" + i1 + "}";
                        }

                        if (forced != null)
                        {
                            clone = clone + forced;

                            Console.WriteLine("Missing placeholder forced: " + forced + " in '" + action.ListName + "'");
                        }
                    }
                }


                // Placeholders from the parameter count up to ten above it are deleted. With one
                // parameter, Move {0} to {1} becomes Move {0} to followed by a trailing space.
                // When there are no parameters, neither this pass nor the one above runs.
                for (int i2 = action.Params.Count; i2 < action.Params.Count + 10; ++i2)
                {
                    if (response.Contains("{" + i2 + "}"))
                    {
                        clone = clone.Replace("{" + i2 + "}", "");

                        Console.WriteLine("REMOVED placeholder : {" + i2 + "} in '" + action.ListName + "'");
                    }
                }
            }

            // Italic and bold HTML tags become bracket tags in every case, whether or not there
            // are parameters.
            clone = clone.Replace("<i>", "[i]").Replace("</i>", "[/i]").Replace("<b>", "[b]").Replace("</b>", "[/b]");

            return clone;
        }

        /// <summary>
        /// Only trims whitespace; callers strip quotes themselves.
        /// </summary>
        private static string CleanLine(string input)
        {
            return input.Trim();
        }

        // Offload common.js
        public bool MayHaveCommonJS()
        {
            // Looks for common.js beside the runtime script and returns true when it has at least
            // one line that does not start with // after trimming. Blank lines and block-comment
            // lines also count, so a file with only empty lines yields true, while a file with
            // only // lines yields false. C2FileInfo.Runtime must be set.
            bool response = false;

            // Check if the file is there
            FileInfo fiCommon = new FileInfo(Path.Combine(Path.GetDirectoryName(C2FileInfo.Runtime.FullName), "common.js"));
            if (fiCommon.Exists)
            {
                using (TextReader sr = new StreamReader(fiCommon.FullName))
                {
                    string line;

                    int lineCount = 0;

                    while ((line = sr.ReadLine()) != null)
                    {
                        string remLine = line.Trim();
                        if (!remLine.StartsWith("//"))
                        {
                            ++lineCount;
                        }
                    }

                    // A file that exists but holds only // comment lines, or no lines at all,
                    // gives false, the same result as a missing file.
                    response = (lineCount > 0);
                }
            }

            return response;
        }
    }
}
