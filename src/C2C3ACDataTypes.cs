using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using C2C3AddonConverter;

namespace C2C3ACDataTypes
{
    /// <summary>
    /// The source files of one add-on. Effects use Edittime for the .xml and Runtime for the .fx.
    /// </summary>
    public class C2FileInfo
    {
        public FileInfo Edittime;
        public FileInfo Runtime;
        public FileInfo Icon;
    }

    /// <summary>
    /// The output files of one add-on.
    /// </summary>
    public class C3FileInfo
    {
        public FileInfo PluginJS;
        public FileInfo TypeJS;
        public FileInfo InstanceJS;
        public FileInfo AcesJson;
        public FileInfo AddonJson;
    }

    /// <summary>
    /// The settings read from GetPluginSettings or GetBehaviorSettings, as the text after each key.
    /// </summary>
    public class C2CommonSettings
    {
        public string Name;
        public string Id;
        public string Version;
        public string Description;
        public string Author;
        public string HelpURL;
        public string Category;
        public string Type;
        public string Rotatable;
        public string Flags;
        public string Dependency;

        public bool IsC3Stub;

        /// <summary>
        /// The flags split on '|', without "0" and blanks. The flags with a C3 setting of their own
        /// are given by that setting's name: pf_singleglobal, pf_deprecated and bf_onlyone become
        /// isSingleGlobal, isDeprecated and isOnlyOne.
        /// </summary>
        public List<string> GetFlagsList()
        {
            List<string> flags = new List<string>();

            foreach (string part in (Flags ?? "").Split(new char[] { '|' }))
            {
                string flag = part.Trim();

                if (flag == "pf_singleglobal")
                {
                    flag = "isSingleGlobal";
                }
                else if (flag == "pf_deprecated")
                {
                    flag = "isDeprecated";
                }
                else if (flag == "bf_onlyone")
                {
                    flag = "isOnlyOne";
                }

                if (flag.Length > 0 && flag != "0")
                {
                    flags.Add(flag);
                }
            }

            return flags;
        }

        /// <summary>
        /// The dependency files, given as one text separated by ';'.
        /// </summary>
        public List<string> BuildDependencyList()
        {
            List<string> dependencies = new List<string>();

            foreach (string part in (Dependency ?? "").Split(new char[] { ';' }))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    dependencies.Add(part.Trim());
                }
            }

            return dependencies;
        }
    }

    public class C2PluginSettings : C2CommonSettings
    {
        public enum PFs
        {
            pf_singleglobal,
            pf_texture,
            pf_tiling,
            pf_position_aces,
            pf_size_aces,
            pf_angle_aces,
            pf_appearance_aces,
            pf_zorder_aces,
            pf_nosize,
            pf_effects,
            pf_predraw,
            pf_animations,
            pf_deprecated
        }
    }

    public class C2BehaviourSettings : C2CommonSettings
    {
    }

    /// <summary>
    /// One entry of the C2 property_list: new cr.Property(type, name, initial value, description,
    /// param, read only).
    /// </summary>
    public class C2Properties
    {
        public string PType;
        public string Name;
        public string InitialValue;
        public string Description;
        public string Param;
        public string ReadOnly;
        public List<string> ComboItems;

        public string GetPropertyID()
        {
            return C2EffectParam.NormalizeID(Name);
        }

        /// <summary>
        /// The C3 property type: ept_section is a group, the other ept_ types keep their name.
        /// </summary>
        public string GetPropertyType()
        {
            return PType == "ept_section" ? "group" : PType.Replace("ept_", "");
        }

        /// <summary>
        /// Splits an argument list on the commas outside double-quoted strings. Each part is
        /// trimmed and loses its outer quotes; escapes inside it are kept as written.
        /// </summary>
        public static List<string> GetParts(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool inString = false;
            char prev = ' ';

            foreach (char c in line + ",")
            {
                if (c == ',' && !inString)
                {
                    string text = part.ToString().Trim();
                    if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\""))
                    {
                        text = text.Substring(1, text.Length - 2);
                    }
                    parts.Add(text);
                    part.Clear();
                    prev = ' ';
                    continue;
                }

                if (c == '\"' && prev != '\\')
                {
                    inString = !inString;
                }

                // An escaped backslash does not escape the character after it.
                prev = (c == '\\' && prev == '\\') ? ' ' : c;
                part.Append(c);
            }

            return parts;
        }
    }

    /// <summary>
    /// The conditions, actions and expressions of an add-on, read from its C2 Add... lines, and
    /// the aces.json written from them.
    /// </summary>
    public class C3AcesJSON
    {
        public List<Conditions> TheConditions = new List<Conditions>();
        public List<Actions> TheActions = new List<Actions>();
        public List<Expressions> TheExpressions = new List<Expressions>();

        /// <summary>
        /// Category id to category text, in the order first seen.
        /// </summary>
        public Dictionary<string, string> TheCategoryNames = new Dictionary<string, string>();

        public class Parameters
        {
            public enum ParamType
            {
                Number,
                String,
                AnyType,
                Cmp,
                Combo,
                Object,
                Layer,
                Layout,
                Keyb,
                Animation,
                AudioFile,
                Variadic
            }

            public ParamType PType;
            public string Name;
            public string Description;
            public string InitialValue;
            public List<string> Items;

            public string GetID()
            {
                return C2EffectParam.NormalizeID(Name);
            }

            public string ToJson()
            {
                string type = PType.ToString().ToLower();
                if (PType == ParamType.AnyType || PType == ParamType.Variadic)
                {
                    type = "any";
                }
                else if (PType == ParamType.AudioFile)
                {
                    type = "string";
                }

                string json = string.Format("{{\"id\": \"{0}\", \"type\": \"{1}\"", GetID(), type);

                string initial = InitialValue;
                int index;
                // C2 gives a combo's initial value as the index of its item, C3 as the item's id.
                if (Items != null && int.TryParse(initial, out index) && index >= 0 && index < Items.Count)
                {
                    initial = Items[index].ToLower();
                }
                if (initial != null)
                {
                    json += string.Format(", \"initialValue\": \"{0}\"", initial);
                }

                if (Items != null)
                {
                    json += ", \"items\": [" + string.Join(", ", Items.ConvertAll(item => "\"" + item.ToLower() + "\"")) + "]";
                }

                return json + "}";
            }
        }

        /// <summary>
        /// What conditions, actions and expressions share. Flags holds the C2 flags of the ACE.
        /// </summary>
        public class Shared
        {
            public int C2ID;
            public List<string> Flags = new List<string>();
            public string Category;
            public string ListName;
            public string DisplayString;
            public string Description;
            public string ScriptName;
            public List<Parameters> Params = new List<Parameters>();

            public string GetID()
            {
                return ScriptName.ToLower();
            }

            /// <summary>
            /// The aces.json fields of this ACE. A flag is written only where it differs from C3's
            /// default.
            /// </summary>
            public virtual List<string> Fields()
            {
                List<string> fields = new List<string>();
                fields.Add(string.Format("\"id\": \"{0}\"", GetID()));
                fields.Add(string.Format("\"scriptName\": \"{0}\"", ScriptName));
                fields.Add(string.Format("\"c2id\": {0}", C2ID));
                if (Flags.Exists(flag => flag.EndsWith("_deprecated")))
                {
                    fields.Add("\"isDeprecated\": true");
                }
                return fields;
            }

            protected void AddFlag(List<string> fields, string flag, string field, bool value)
            {
                if (Flags.Contains(flag))
                {
                    fields.Add(string.Format("\"{0}\": {1}", field, value.ToString().ToLower()));
                }
            }
        }

        public class Conditions : Shared
        {
            public override List<string> Fields()
            {
                List<string> fields = base.Fields();
                AddFlag(fields, "cf_trigger", "isTrigger", true);
                AddFlag(fields, "cf_fake_trigger", "isFakeTrigger", true);
                AddFlag(fields, "cf_static", "isStatic", true);
                AddFlag(fields, "cf_looping", "isLooping", true);
                AddFlag(fields, "cf_not_invertible", "isInvertible", false);
                AddFlag(fields, "cf_incompatible_with_triggers", "isCompatibleWithTriggers", false);
                return fields;
            }
        }

        public class Actions : Shared
        {
        }

        public class Expressions : Shared
        {
            public override List<string> Fields()
            {
                List<string> fields = base.Fields();
                fields.Add(string.Format("\"expressionName\": \"{0}\"", ScriptName));

                string returnType = "any";
                if (Flags.Contains("ef_return_number"))
                {
                    returnType = "number";
                }
                else if (Flags.Contains("ef_return_string"))
                {
                    returnType = "string";
                }
                fields.Add(string.Format("\"returnType\": \"{0}\"", returnType));

                AddFlag(fields, "ef_variadic_parameters", "isVariadicParameters", true);
                return fields;
            }
        }

        /// <summary>
        /// AddCondition(id, flags, list name, category, display text, description, script name);
        /// </summary>
        public void AddCondition(string line, List<string> paramLines)
        {
            Conditions condition = new Conditions();
            condition.ScriptName = Read(condition, line, paramLines)[6];
            TheConditions.Add(condition);
        }

        /// <summary>
        /// AddAction(id, flags, list name, category, display text, description, script name);
        /// </summary>
        public void AddAction(string line, List<string> paramLines)
        {
            Actions action = new Actions();
            action.ScriptName = Read(action, line, paramLines)[6];
            TheActions.Add(action);
        }

        /// <summary>
        /// AddExpression(id, flags, list name, category, expression name, description); The
        /// expression name is also its display string and script name.
        /// </summary>
        public void AddExpression(string line, List<string> paramLines)
        {
            Expressions expression = new Expressions();
            expression.ScriptName = Read(expression, line, paramLines)[4];
            TheExpressions.Add(expression);
        }

        /// <summary>
        /// Fills what the three kinds share from the ACE line and its parameter lines, and returns
        /// the parts of the line.
        /// </summary>
        private List<string> Read(Shared ace, string line, List<string> paramLines)
        {
            List<string> parts = C2Properties.GetParts(Arguments(line));

            int.TryParse(parts[0], out ace.C2ID);
            foreach (string flag in parts[1].Split(new char[] { '|' }))
            {
                ace.Flags.Add(flag.Trim());
            }
            ace.ListName = parts[2];
            ace.Category = C2EffectParam.NormalizeID(parts[3]);
            ace.DisplayString = parts[4];
            ace.Description = parts[5];

            if (!TheCategoryNames.ContainsKey(ace.Category))
            {
                TheCategoryNames.Add(ace.Category, parts[3]);
            }

            // Combo options come before the combo they belong to.
            List<string> comboItems = new List<string>();
            foreach (string paramLine in paramLines)
            {
                string function = paramLine.Substring(0, paramLine.IndexOf('(')).Trim();
                List<string> paramParts = C2Properties.GetParts(Arguments(paramLine));

                if (function == "AddComboParamOption")
                {
                    comboItems.Add(paramParts[0]);
                    continue;
                }

                Parameters param = new Parameters();
                param.PType = (Parameters.ParamType)Enum.Parse(typeof(Parameters.ParamType), function.Substring(3).Replace("Params", "").Replace("Param", ""));
                param.Name = paramParts[0];
                param.Description = paramParts.Count > 1 ? paramParts[1] : "";
                param.InitialValue = paramParts.Count > 2 ? paramParts[2] : null;

                if (param.PType == Parameters.ParamType.Combo)
                {
                    param.Items = comboItems;
                    comboItems = new List<string>();
                }

                ace.Params.Add(param);
            }

            return parts;
        }

        /// <summary>
        /// The text between the first "(" and the last ")" of a call.
        /// </summary>
        private static string Arguments(string line)
        {
            int pos1 = line.IndexOf("(");
            int pos2 = line.LastIndexOf(")");
            return line.Substring(pos1 + 1, pos2 - (pos1 + 1));
        }

        /// <summary>
        /// Writes aces.json: one object per category id, each with its conditions, actions and
        /// expressions.
        /// </summary>
        public void Write(FileInfo fi)
        {
            List<string> categories = new List<string>();

            foreach (string category in TheCategoryNames.Keys)
            {
                string text = string.Format("\t\"{0}\": {{\n", category);
                text += WriteList("conditions", TheConditions.FindAll(ace => ace.Category == category)) + ",\n";
                text += WriteList("actions", TheActions.FindAll(ace => ace.Category == category)) + ",\n";
                text += WriteList("expressions", TheExpressions.FindAll(ace => ace.Category == category)) + "\n";
                categories.Add(text + "\t}");
            }

            using (TextWriter writer = new StreamWriter(fi.FullName))
            {
                writer.WriteLine("{");
                writer.WriteLine(string.Join(",\n", categories));
                writer.WriteLine("}");
            }
        }

        private static string WriteList<T>(string name, List<T> aces) where T : Shared
        {
            List<string> entries = new List<string>();

            foreach (T ace in aces)
            {
                List<string> fields = ace.Fields();
                if (ace.Params.Count > 0)
                {
                    fields.Add("\"params\": [\n\t\t\t\t\t" + string.Join(",\n\t\t\t\t\t", ace.Params.ConvertAll(param => param.ToJson())) + "\n\t\t\t\t]");
                }
                entries.Add("\t\t\t{\n\t\t\t\t" + string.Join(",\n\t\t\t\t", fields) + "\n\t\t\t}");
            }

            if (entries.Count == 0)
            {
                return string.Format("\t\t\"{0}\": []", name);
            }

            return string.Format("\t\t\"{0}\": [\n{1}\n\t\t]", name, string.Join(",\n", entries));
        }
    }
}
