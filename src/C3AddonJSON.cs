/*
 * Builds addon.json for an add-on, either from plugin or behaviour settings or from an effect, as
 * a list of "key": value texts. Each constructor takes the opening fields from Header, appends its
 * own fields, and hands the list and the add-on's file names to Write. Write adds the file-list
 * field and writes the object with one field per line. The file names are paths relative to the
 * add-on folder, so they have to match the files placed next to fi.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using C2C3ACDataTypes;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Writes addon.json in its constructor. Its file-list names every file of the add-on folder.
    /// </summary>
    class C3AddonJSON
    {
        public C3AddonJSON(FileInfo fi, C2CommonSettings settings)
        {
            // Any settings object that is not a C2BehaviourSettings, a plain C2CommonSettings
            // included, is written as a plugin; the editor script is then plugin.js, otherwise
            // behavior.js.
            string type = settings is C2BehaviourSettings ? "behavior" : "plugin";
            string editorScript = type + ".js";

            // The fixed names are listed whether or not those files exist yet; icon.png is listed
            // only when it already sits beside fi, so the icon has to be in place before this
            // constructor runs.
            List<string> files = new List<string> { "addon.json", editorScript, "type.js", "instance.js", "aces.json", "lang/en-US.json", "c2runtime/runtime.js" };
            if (File.Exists(Path.Combine(fi.DirectoryName, "icon.png")))
            {
                files.Add("icon.png");
            }
            // Dependencies are listed by file name alone, so one given with a folder, such as
            // "lib/x.js", appears as "x.js".
            foreach (string dependency in settings.BuildDependencyList())
            {
                files.Add(Path.GetFileName(dependency));
            }
            // A C3 stub adds six c3runtime scripts, the editor script among them, e.g.
            // c3runtime/plugin.js for a plugin.
            if (settings.IsC3Stub)
            {
                foreach (string stub in new string[] { editorScript, "type.js", "instance.js", "actions.js", "conditions.js", "expressions.js" })
                {
                    files.Add("c3runtime/" + stub);
                }
            }

            List<string> fields = Header(type, settings.Name, settings.Id, settings.Version, settings.Author, settings.HelpURL, settings.Description);
            fields.Add(string.Format("\"editor-scripts\": [\"{0}\", \"type.js\", \"instance.js\"]", editorScript));

            Write(fi, fields, files);
        }

        public C3AddonJSON(FileInfo fi, C2Effect effect, string category)
        {
            List<string> fields = Header("effect", effect.name, effect.id, "1.0.0.0", effect.author, "", effect.description);
            fields.Add(string.Format("\"category\": \"{0}\"", category));
            fields.Add("\"supported-renderers\": [\"webgl\"]");
            // Each of these flags is true only when its text, trimmed and in any case, is "true":
            // "True " gives true, while "yes" or "1" give false.
            fields.Add(string.Format("\"blends-background\": {0}", IsTrue(effect.blendsbackground)));
            fields.Add(string.Format("\"cross-sampling\": {0}", IsTrue(effect.crosssampling)));
            fields.Add(string.Format("\"preserves-opaqueness\": {0}", IsTrue(effect.preservesopaqueness)));
            fields.Add(string.Format("\"animated\": {0}", IsTrue(effect.animated)));
            // The extend-box values are inserted unquoted, as they are held in effect.
            fields.Add(string.Format("\"extend-box\": {{\"horizontal\": {0}, \"vertical\": {1}}}", effect.extendboxhorizontal, effect.extendboxvertical));

            List<string> parameters = new List<string>();
            // An effect without parameters gets an empty array.
            foreach (C2EffectParam param in effect.parameters ?? new C2EffectParam[0])
            {
                // A number is written as one, anything else as text.
                double number;
                // With the invariant culture, "4" or " 2.5 " is written as a bare, trimmed number,
                // while "red" becomes "\"red\""; the check accepts a sign and an exponent such as
                // "1e3", but not thousands separators.
                string initial = double.TryParse(param.initial, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? param.initial.Trim() : "\"" + Text(param.initial) + "\"";
                parameters.Add(string.Format("\t\t{{\"id\": \"{0}\", \"type\": \"{1}\", \"initial-value\": {2}, \"uniform\": \"{3}\"}}", param.GetPropertyID(), param.type, initial, param.uniform));
            }
            // Parameters go one per line between the brackets; with none, the bracket closes right
            // after it opens.
            fields.Add("\"parameters\": [" + (parameters.Count > 0 ? "\n" + string.Join(",\n", parameters) + "\n\t" : "") + "]");

            Write(fi, fields, new List<string> { "addon.json", "effect.fx", "lang/en-US.json" });
        }

        /// <summary>
        /// These are the fields that open every addon.json, in this order; the help URL is written
        /// to both website and documentation.
        /// </summary>
        private static List<string> Header(string type, string name, string id, string version, string author, string helpURL, string description)
        {
            List<string> fields = new List<string>();
            fields.Add("\"is-c3-addon\": true");
            fields.Add(string.Format("\"type\": \"{0}\"", type));
            fields.Add(string.Format("\"name\": \"{0}\"", Text(name)));
            fields.Add(string.Format("\"id\": \"{0}\"", id));
            fields.Add(string.Format("\"version\": \"{0}\"", version));
            fields.Add(string.Format("\"author\": \"{0}\"", Text(author)));
            fields.Add(string.Format("\"website\": \"{0}\"", Text(helpURL)));
            fields.Add(string.Format("\"documentation\": \"{0}\"", Text(helpURL)));
            fields.Add(string.Format("\"description\": \"{0}\"", Text(description)));
            return fields;
        }

        private static string Text(string text)
        {
            // Null is turned into an empty string before EscapeQuotes is applied, so a missing
            // author or help URL is written as "".
            return C2C3ACReader.EscapeQuotes(text ?? "");
        }

        private static string IsTrue(string text)
        {
            return (text.Trim().ToLower() == "true").ToString().ToLower();
        }

        private static void Write(FileInfo fi, List<string> fields, List<string> files)
        {
            // The file-list is always the last field, with each name quoted on its own line.
            fields.Add("\"file-list\": [\n\t\t\"" + string.Join("\",\n\t\t\"", files) + "\"\n\t]");

            using (TextWriter writer = new StreamWriter(fi.FullName))
            {
                writer.WriteLine("{");
                writer.WriteLine("\t" + string.Join(",\n\t", fields));
                writer.WriteLine("}");
            }
        }
    }
}
