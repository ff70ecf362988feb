/*
 * Supports the converter's tests. It holds C2 add-on sources as text, writes them into new
 * temporary folders, runs the program's Main in-process with the console captured, and checks the
 * output with Node. A test builds a source folder with Addon or Effect inside a Folder, calls Run,
 * then calls CheckAddon on the output. CheckAddon reads addon.json, aces.json and lang/en-US.json
 * and cross-checks the ids among them and the editor script. The static constructor clears the
 * shared temporary root once per run, and Console is a shared global, so tests cannot run in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

// The tests redirect the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C2C3AddonConverter.Tests
{
    /// <summary>
    /// Add-on sources written for the tests, the program's start, and the checks of OUTPUT.md.
    /// </summary>
    static class Fixture
    {
        /// <summary>
        /// The plugin source covers cases the reader has to handle: flags spread over lines with a
        /// line comment, a block comment, escaped quotes, combo options before their combo, and an
        /// expression call split across two lines. It also has properties with a color expression,
        /// a combo, a link and a section.
        /// </summary>
        public const string PluginEdittime = @"function GetPluginSettings()
{
	return {
		""name"":			""My Plug"",
		""id"":			""MyPlug"",
		""version"":		""1.0"",
		""description"":	""A plugin, with \""quotes\""."",
		""author"":		""Tester"",
		""help url"":		""http://example.com/help"",
		""category"":		""Data & Storage"",
		""type"":			""world"",
		""rotatable"":	true,
		""flags"":		0	// several lines
						| pf_position_aces
						| pf_texture
						| pf_nosize,
		""dependency"":	""lib.js""
	};
};
/* A block
   comment */
AddNumberParam(""Number"", ""A number."", ""0"");
AddCondition(0, cf_trigger, ""On thing"", ""My category"", ""On thing {0}"", ""Triggered."", ""OnThing"");
AddComboParamOption(""Less"");
AddComboParamOption(""More"");
AddComboParam(""Mode"", ""A mode."", 1);
AddStringParam(""Text"", ""Some text."", ""\""\"""");
AddCondition(1, cf_not_invertible | cf_static, ""Compare"", ""Other stuff"", ""Compare {0}"", ""Compare."", ""Compare"");
AddStringParam(""Message"", ""A message."");
AddAction(0, af_none, ""Alert"", ""My category"", ""Alert <b>{0}</b> to {1}"", ""Alert."", ""Alert"");
AddNumberParam(""A"", ""First."");
AddVariadicParams(""Rest"", ""More."");
AddExpression(0, ef_return_string | ef_variadic_parameters, ""Join"",
	""Other stuff"", ""Join"", ""Join values."");
ACESDone();
var property_list = [
	new cr.Property(ept_integer, ""My property"", 77, ""An integer.""),
	new cr.Property(ept_text, ""Label text"", ""hello"", ""A text.""),
	new cr.Property(ept_combo, ""Mode"", ""Off"", ""A combo."", ""Off|On""),
	new cr.Property(ept_color, ""Tint"", cr.RGB(255,128,0), ""Tint, of sorts""),
	new cr.Property(ept_link, ""Edit"", ""Edit it"", ""A link."", ""firstonly""),
	new cr.Property(ept_section, ""Group"", """", ""A group."")
	];
";

        /// <summary>
        /// A smaller behaviour source whose three ACEs share one category and whose flags include
        /// bf_onlyone, which GetFlagsList renames to isOnlyOne.
        /// </summary>
        public const string BehaviorEdittime = @"function GetBehaviorSettings()
{
	return {
		""name"": ""My Beh"",
		""id"": ""MyBeh"",
		""version"": ""1.0"",
		""description"": ""A behaviour."",
		""author"": ""Tester"",
		""help url"": ""example.com/beh"",
		""category"": ""Movement things"",
		""flags"": 0 | bf_onlyone
	};
};
AddNumberParam(""Speed"", ""The speed."", ""100"");
AddAction(0, af_none, ""Set speed"", ""Movement"", ""Set speed to {0}"", ""Set the speed."", ""SetSpeed"");
AddCondition(0, cf_none, ""Is moving"", ""Movement"", ""Is moving"", ""True if moving."", ""IsMoving"");
AddExpression(0, ef_return_number, ""Speed"", ""Movement"", ""Speed"", ""The speed."");
ACESDone();
var property_list = [
	new cr.Property(ept_float, ""Max speed"", 200, ""Maximum speed."")
	];
";

        /// <summary>
        /// An effect with quotes in its description and only some of the optional elements; its one
        /// parameter has the numeric initial value 4, which addon.json writes unquoted.
        /// </summary>
        public const string EffectXml = @"<?xml version=""1.0"" encoding=""UTF-8"" ?>
<c2effect>
	<id>MyGlow</id>
	<name>My Glow</name>
	<category>Color stuff</category>
	<description>Adds a ""glow"".</description>
	<author>Tester</author>
	<extend-box-horizontal>2</extend-box-horizontal>
	<blends-background>true</blends-background>
	<parameters>
		<param><name>Glow radius</name><description>How far.</description><type>float</type><initial>4</initial><uniform>radius</uniform></param>
	</parameters>
</c2effect>
";

        /// <summary>
        /// The folders of the tests, emptied when a run begins.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "c2c3-tests");

        /// <summary>
        /// Runs once, before Fixture is first used, and deletes the folders of earlier runs; each
        /// test then works in its own new subfolder.
        /// </summary>
        static Fixture()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// A new empty folder.
        /// </summary>
        public static string Folder()
        {
            // A GUID in N format, 32 hex digits without dashes, keeps the folders of different
            // tests apart.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An add-on source folder with the given edittime.js, a runtime.js and lib.js.
        /// </summary>
        public static string Addon(string parent, string name, string edittime)
        {
            string folder = Path.Combine(parent, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "edittime.js"), edittime);
            File.WriteAllText(Path.Combine(folder, "runtime.js"), "// runtime");
            // lib.js is the file that the plugin source names as its dependency.
            File.WriteAllText(Path.Combine(folder, "lib.js"), "var lib = 1;");
            return folder;
        }

        /// <summary>
        /// Writes NAME.xml and NAME.fx into folder and returns folder/NAME.
        /// </summary>
        public static string Effect(string folder, string name, string xml)
        {
            File.WriteAllText(Path.Combine(folder, name + ".xml"), xml);
            File.WriteAllText(Path.Combine(folder, name + ".fx"), "void main() {}");
            // The returned path has no extension; it names the pair of files by their shared base
            // name.
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Runs the program's Main with args and returns what it printed.
        /// </summary>
        public static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output goes to a StringWriter during the call and is restored in finally,
            // even when Main throws.
            Console.SetOut(output);
            try
            {
                // Main is looked up by reflection as a non-public static method and gets args as
                // its single string[] argument; a public or instance Main would not be found with
                // these binding flags.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown by Main, so the inner one is rethrown to let
                // tests see the program's own exception type; its stack trace then starts here.
                throw ex.InnerException;
            }
            finally
            {
                Console.SetOut(console);
            }
            // Carriage returns are removed, so expected output can be compared using \n alone.
            return output.ToString().Replace("\r", "");
        }

        public static int Node(params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path with spaces stays one
            // argument; node has to be on the PATH, and its output is not redirected.
            ProcessStartInfo info = new ProcessStartInfo("node", string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
            info.UseShellExecute = false;
            using (Process node = Process.Start(info))
            {
                // The wait has no timeout; the exit code is 0 when node succeeds.
                node.WaitForExit();
                return node.ExitCode;
            }
        }

        /// <summary>
        /// Reads a file that must be strict JSON.
        /// </summary>
        public static Dictionary<string, object> Json(string path)
        {
            // Parsing with node first holds the file to strict JSON: a syntax error makes node
            // exit with a non-zero code, which fails the assertion.
            Assert.Equal(0, Node("-e", "JSON.parse(require('fs').readFileSync(process.argv[1], 'utf8'))", path));
            // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
            // object[], which Get and List rely on.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        public static Dictionary<string, object> Get(this Dictionary<string, object> json, params string[] keys)
        {
            foreach (string key in keys)
            {
                // Each key steps one object deeper; a missing key throws KeyNotFoundException, and
                // a value that is not an object throws InvalidCastException.
                json = (Dictionary<string, object>)json[key];
            }
            return json;
        }

        public static IEnumerable<Dictionary<string, object>> List(this Dictionary<string, object> json, string key)
        {
            // The value has to be an array of objects, e.g. the params of an ACE, which gives one
            // dictionary per parameter.
            return ((object[])json[key]).Cast<Dictionary<string, object>>();
        }

        /// <summary>
        /// Checks the rules that every converted add-on meets: its file-list names the files of the
        /// folder, the JSON is strict, the scripts pass node --check, and the ids of aces.json and
        /// the editor script agree with the lang file. Returns the add-on's lang section.
        /// </summary>
        public static Dictionary<string, object> CheckAddon(string dest, string kind, string id)
        {
            // Paths are made relative to dest with forward slashes, e.g. lang/en-US.json, and
            // sorted so that order does not matter; dest has to be given without a trailing
            // separator.
            string[] files = Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Select(file => file.Substring(dest.Length + 1).Replace('\\', '/')).OrderBy(file => file).ToArray();
            Dictionary<string, object> addon = Json(Path.Combine(dest, "addon.json"));
            // The file-list has to name exactly the files on disk, no more and no fewer, in any
            // order.
            Assert.Equal(files, ((object[])addon["file-list"]).Cast<string>().OrderBy(file => file).ToArray());

            foreach (string file in files.Where(file => file.EndsWith(".js")))
            {
                // node --check only parses each script, so a syntax error fails the test but
                // nothing is run.
                Assert.True(Node("--check", Path.Combine(dest, file)) == 0, file);
            }

            // The lang section is text.plugins or text.behaviors keyed by the lower-cased id, the
            // same context the editor script pushes.
            Dictionary<string, object> lang = Json(Path.Combine(dest, "lang", "en-US.json")).Get("text", kind + "s", id.ToLower());
            string script = File.ReadAllText(Path.Combine(dest, kind + ".js"));
            // kind is "plugin" or "behavior"; its first letter is capitalised to match a
            // registration such as SDK.Plugins.MyPlug = class.
            Assert.Contains(string.Format("SDK.{0}s.{1} = class", char.ToUpper(kind[0]) + kind.Substring(1), id), script);
            // The property ids in the script, taken from the second quoted argument of each
            // PluginProperty call, have to match the keys of the lang properties in the same
            // order.
            Assert.Equal(lang.Get("properties").Keys, Regex.Matches(script, "PluginProperty\\(\"\\w+\", \"([^\"]+)\"").Cast<Match>().Select(match => match.Groups[1].Value));

            Dictionary<string, object> aces = Json(Path.Combine(dest, "aces.json"));
            // Every category id in aces.json needs a lang aceCategories entry, and every
            // aceCategories entry needs a category id.
            Assert.Equal(lang.Get("aceCategories").Keys.OrderBy(key => key), aces.Keys.OrderBy(key => key));
            foreach (string list in new string[] { "conditions", "actions", "expressions" })
            {
                IEnumerable<Dictionary<string, object>> entries = aces.Values.Cast<Dictionary<string, object>>().SelectMany(category => category.List(list));
                // Across all categories, the ids in each list have to be exactly that list's lang
                // keys; an ACE id repeated in aces.json fails the check.
                Assert.Equal(lang.Get(list).Keys.OrderBy(key => key), entries.Select(entry => (string)entry["id"]).OrderBy(key => key));
                foreach (Dictionary<string, object> entry in entries.Where(entry => entry.ContainsKey("params")))
                {
                    // Parameter ids have to match the lang params of the same ACE in the same
                    // order, since neither side is sorted here.
                    Assert.Equal(lang.Get(list, (string)entry["id"], "params").Keys, entry.List("params").Select(param => (string)param["id"]));
                }
            }

            return lang;
        }
    }
}
