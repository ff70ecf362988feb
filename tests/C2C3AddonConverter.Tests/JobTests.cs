/*
 * Runs the converter end to end on add-on folders and effect XML files built in scratch folders,
 * then reads back what it wrote: addon.json, the plugin or behaviour scripts, lang/en-US.json and
 * the c3runtime stubs. Each test sets up its input through Fixture, calls Fixture.Run with the
 * same arguments a user would type, and checks the written files, the captured output or the
 * ApplicationException raised by a refusal. Switches appear in mixed case and before or after the
 * paths, so the tests also pin down that neither case nor position matters. Some refusals go
 * through Fixture.Run and others construct C2C3Main directly, and several check that no
 * destination folder was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace C2C3AddonConverter.Tests
{
    /// <summary>
    /// Each job of the converter, started as a user starts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void NoArgumentsPrintsTheUsage()
        {
            // With no arguments the run prints only these two lines, each ending in a bare "\n".
            Assert.Equal("C2C3AddonConverter 1.0.0.0\nSee the Scirra forum for instructions.\n", Fixture.Run());
        }

        [Fact]
        public void ConvertsAPluginFolder()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            // A culture with a decimal comma, which must not reach the colour values.
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE formats one half as "0,5"; if number formatting followed the thread culture,
            // the tint below would come out as [1,0,5019608,0] and break the JSON array. The old
            // culture is restored in finally so later tests on this thread are unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Fixture.Run(Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime), dest);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            Dictionary<string, object> lang = Fixture.CheckAddon(dest, "plugin", "MyPlug");
            // The cleaned copy of edittime.js is left as edittime.cleanest in root.
            Assert.True(File.Exists(Path.Combine(root, "edittime.cleanest")));
            // Without -C3Stub no runtime folder is written, and without a pluginicon.ico no
            // icon.png.
            Assert.False(Directory.Exists(Path.Combine(dest, "c3runtime")));
            Assert.False(File.Exists(Path.Combine(dest, "icon.png")));

            string plugin = File.ReadAllText(Path.Combine(dest, "plugin.js"));
            // The add-on's own "Data & Storage" maps to the C3 id data-and-storage, and without
            // -C3Stub only the c2 runtime is declared.
            Assert.Contains("SetCategory(\"data-and-storage\")", plugin);
            Assert.Contains("SetSupportedRuntimes([\"c2\"])", plugin);
            // Each dependency becomes an external-script file dependency.
            Assert.Contains("AddFileDependency({ filename: \"lib.js\", type: \"external-script\" })", plugin);
            Assert.Contains("AddCommonPositionACEs();", plugin);
            Assert.Contains("SetHasImage(true);", plugin);
            Assert.Contains("SetIsResizable(false);", plugin);
            // A combo property keeps its items and names its initial one by text.
            Assert.Contains("new SDK.PluginProperty(\"combo\", \"mode\", { initialValue: \"off\", items: [\"off\", \"on\"] })", plugin);
            // Worked colour: cr.RGB(255,128,0) becomes channel fractions 255/255 = 1, 128/255 ≈
            // 0.5019608 and 0/255 = 0, written with a dot whatever the culture.
            Assert.Contains("new SDK.PluginProperty(\"color\", \"tint\", [1,0.5019608,0])", plugin);
            Assert.Contains("new SDK.PluginProperty(\"group\", \"group\")", plugin);
            // The edit-time instance of this plugin extends the world-instance base.
            Assert.Contains("extends SDK.IWorldInstanceBase", File.ReadAllText(Path.Combine(dest, "instance.js")));

            // The display texts get a placeholder per parameter, lose the ones past them and
            // take C3's bold and italic tags.
            Assert.Equal("Compare {0} {1}", lang.Get("conditions", "compare")["display-text"]);
            Assert.Equal("Alert [b]{0}[/b] to ", lang.Get("actions", "alert")["display-text"]);
            Assert.Equal("Edit it", lang.Get("properties", "edit")["link-text"]);
            // The quotes in the description survive as literal characters once the JSON is
            // decoded.
            Assert.Equal("A plugin, with \"quotes\".", lang["description"]);
        }

        [Fact]
        public void PluginIconBecomesIconPng()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            string source = Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime);
            // A 16x16 32-bit icon: the icon header, one entry, then the bitmap and its mask.
            using (BinaryWriter ico = new BinaryWriter(File.Create(Path.Combine(source, "pluginicon.ico"))))
            {
                // ICO header as three little-endian shorts: reserved 0, type 1 for an icon, one
                // image.
                ico.Write(new short[] { 0, 1, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
                // Directory entry: 16 by 16, no palette, reserved 0, one plane, 32 bits per pixel;
                // its size and offset follow as the first two ints below.
                ico.Write(new byte[] { 16, 16, 0, 0, 1, 0, 32, 0 });
                // Size 40 + 16*16*4 + 16*4 = 40 + 1024 + 64 = 1128 bytes at offset 22 (6-byte
                // header plus 16-byte entry), then a 40-byte bitmap header whose height of 32 is
                // twice 16 because ICO counts the mask too, and 0x200001 packs one plane and 32
                // bits per pixel as two shorts.
                ico.Write(new int[] { 40 + 16 * 16 * 4 + 16 * 4, 22, 40, 16, 32, 0x200001, 0, 0, 0, 0, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
                // 256 pixels stored blue, green, red, alpha as 0, 128, 255, 255, then a 64-byte
                // zero mask of 16 rows of 4 bytes.
                ico.Write(Enumerable.Repeat(new byte[] { 0, 128, 255, 255 }, 16 * 16).SelectMany(pixel => pixel).Concat(new byte[16 * 4]).ToArray());
            }
            Fixture.Run(source, dest);

            Fixture.CheckAddon(dest, "plugin", "MyPlug");
            // When pluginicon.ico exists it is converted and registered as the plugin icon.
            Assert.Contains("SetIcon(\"icon.png\", \"image/png\")", File.ReadAllText(Path.Combine(dest, "plugin.js")));
            using (System.Drawing.Image icon = System.Drawing.Image.FromFile(Path.Combine(dest, "icon.png")))
            {
                // The output must be a real PNG of the icon's size, not a renamed ICO.
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, icon.RawFormat);
                Assert.Equal(new System.Drawing.Size(16, 16), icon.Size);
            }
        }

        [Fact]
        public void ConvertsABehaviourFolder()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            // The flags go on over a second line.
            Fixture.Run(Fixture.Addon(root, "MyBeh", Fixture.BehaviorEdittime.Replace("0 | bf_onlyone", "0\n\t\t\t| bf_onlyone")), dest);

            Fixture.CheckAddon(dest, "behavior", "MyBeh");
            string behavior = File.ReadAllText(Path.Combine(dest, "behavior.js"));
            // Behaviour language text is pushed under the behaviors context, and behaviours get no
            // plugin type.
            Assert.Contains("SDK.Lang.PushContext(\"behaviors.\" + PLUGIN_ID.toLowerCase());", behavior);
            Assert.Contains("SetCategory(\"movements\")", behavior);
            // bf_onlyone becomes SetIsOnlyOneAllowed.
            Assert.Contains("SetIsOnlyOneAllowed(true);", behavior);
            Assert.DoesNotContain("SetPluginType", behavior);
            Assert.Contains("extends SDK.IBehaviorInstanceBase", File.ReadAllText(Path.Combine(dest, "instance.js")));
        }

        [Fact]
        public void WithoutDestinationWritesToC2C3AutoGenTwoLevelsUp()
        {
            string root = Fixture.Folder();
            Directory.CreateDirectory(Path.Combine(root, "C2C3AutoGen"));
            // With no destination argument, an add-on at root/addons/MyBeh is written to
            // root/C2C3AutoGen/C3_MyBeh, its id prefixed with C3_.
            Fixture.Run(Fixture.Addon(Path.Combine(root, "addons"), "MyBeh", Fixture.BehaviorEdittime));

            Assert.True(File.Exists(Path.Combine(root, "C2C3AutoGen", "C3_MyBeh", "addon.json")));
        }

        [Fact]
        public void ConvertsAnEffect()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            Fixture.Run("-Effect", Fixture.Effect(root, "glow", Fixture.EffectXml), dest);

            Dictionary<string, object> addon = Fixture.Json(Path.Combine(dest, "addon.json"));
            // An effect ships only these three files, listed in this order.
            Assert.Equal(new[] { "addon.json", "effect.fx", "lang/en-US.json" }, addon["file-list"]);
            Assert.Equal("effect", addon["type"]);
            Assert.Equal("color", addon["category"]);
            Assert.Equal("Adds a \"glow\".", addon["description"]);
            Assert.Equal(true, addon["blends-background"]);
            Assert.Equal(false, addon["animated"]);
            Assert.Equal(2, addon.Get("extend-box")["horizontal"]);
            Dictionary<string, object> param = addon.List("parameters").Single();
            Assert.Equal("glow-radius", param["id"]);
            // Each parameter keeps its uniform name, which is why a uniform named opacity is
            // refused in RefusalTests.
            Assert.Equal(4, param["initial-value"]);
            Assert.Equal("radius", param["uniform"]);

            // The language section is keyed myglow for both the glow and the plain input, so the
            // key comes from the XML rather than the file name.
            Dictionary<string, object> lang = Fixture.Json(Path.Combine(dest, "lang", "en-US.json")).Get("text", "effects", "myglow");
            Assert.Equal("How far.", lang.Get("parameters", "glow-radius")["desc"]);
        }

        [Fact]
        public void EffectWithoutParametersGetsValidJson()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            // Cutting the XML at the parameters element and closing the root element gives an
            // effect with no parameters at all.
            string xml = Fixture.EffectXml.Substring(0, Fixture.EffectXml.IndexOf("\t<parameters>")) + "</c2effect>";
            // "-effect" here and "-Effect" above show the switch is matched ignoring case.
            Fixture.Run("-effect", Fixture.Effect(root, "plain", xml), dest);

            Assert.Equal("", Fixture.Json(Path.Combine(dest, "lang", "en-US.json")).Get("text", "effects", "myglow")["help-url"]);
            // Parameters is still written, as an empty array, rather than left out.
            Assert.Empty((object[])Fixture.Json(Path.Combine(dest, "addon.json"))["parameters"]);
        }

        [Fact]
        public void BatchConvertsEachAddonAndGoesOnPastFailures()
        {
            string root = Fixture.Folder();
            string source = Path.Combine(root, "in");
            string dest = Path.Combine(root, "out");
            Fixture.Addon(source, "MyBeh", Fixture.BehaviorEdittime);
            // With -noscirra, an add-on whose edittime names Scirra where the others name Tester
            // is not converted.
            Fixture.Addon(source, "First", Fixture.BehaviorEdittime.Replace("\"Tester\"", "\"Scirra\""));
            // An edittime holding only an unsupported call makes just this add-on fail.
            Fixture.Addon(source, "Bad", "AddFunctionNameParam(\"Name\", \"A function.\");");

            // -MasterBlaster treats source as a folder of add-on folders and writes each under its
            // own name in dest, without the C3_ prefix.
            string output = Fixture.Run("-MasterBlaster", "-noscirra", source, dest);

            Assert.Contains("SKIPPED!", output);
            // The failure is reported on a tab-indented exception line and the loop carries on, so
            // MyBeh is still written.
            Assert.Contains("\tException: Not supported by Construct3 SDK: AddFunctionNameParam", output);
            Assert.True(File.Exists(Path.Combine(dest, "MyBeh", "addon.json")));
            Assert.False(File.Exists(Path.Combine(dest, "First", "addon.json")));
        }

        [Fact]
        public void BatchConvertsEachEffectWithItsFx()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            Fixture.Effect(root, "glow", Fixture.EffectXml);
            Fixture.Effect(root, "first", Fixture.EffectXml.Replace("Tester", "Scirra"));
            // lonely.xml is written on its own, not through Fixture.Effect.
            File.WriteAllText(Path.Combine(root, "lonely.xml"), Fixture.EffectXml);

            string output = Fixture.Run("-masterblaster", "-effect", "-noscirra", root, dest);

            Assert.Contains("SKIPPED!", output);
            // Only glow gets a folder: first is left out by -noscirra and lonely.xml gets none.
            Assert.Equal(new[] { "glow" }, Directory.GetDirectories(dest).Select(Path.GetFileName));
        }
    }

    /// <summary>
    /// The C3 runtime stubs of -c3stub.
    /// </summary>
    public class StubTests
    {
        /// <summary>
        /// Each row is one add-on kind: id, kind, runtime list name, class suffix, then the script
        /// names of its actions, conditions and expressions in edittime order, comma separated.
        /// </summary>
        [Theory]
        [InlineData("MyPlug", "plugin", "Plugins", "DrawingPlugin", "Alert", "OnThing,Compare", "Join")]
        [InlineData("MyBeh", "behavior", "Behaviors", "Behavior", "SetSpeed", "IsMoving", "Speed")]
        public void C3StubWritesTheRuntimeScripts(string id, string kind, string list, string className, string actions, string conditions, string expressions)
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            string source = Fixture.Addon(root, id, kind == "plugin" ? Fixture.PluginEdittime : Fixture.BehaviorEdittime);
            Fixture.Run(source, dest, "-C3Stub");

            Fixture.CheckAddon(dest, kind, id);
            // -C3Stub adds c3 to the supported runtimes.
            Assert.Contains("SetSupportedRuntimes([\"c2\", \"c3\"])", File.ReadAllText(Path.Combine(dest, kind + ".js")));
            string runtime = Path.Combine(dest, "c3runtime");
            // For MyPlug the expected text is "C3.Plugins.MyPlug = class MyPlugDrawingPlugin
            // extends".
            Assert.Contains(string.Format("C3.{0}.{1} = class {1}{2} extends", list, id, className), File.ReadAllText(Path.Combine(runtime, kind + ".js")));
            // One method per ACE, named by its script name.
            string[] names = { actions, conditions, expressions };
            string[] files = { "actions.js", "conditions.js", "expressions.js" };
            for (int i = 0; i < files.Length; i++)
            {
                // Stub methods are the lines indented by two tabs and ending in "}", i.e. one-line
                // bodies; the text before "(" is the name, and the order must match too.
                Assert.Equal(names[i].Split(','), File.ReadAllLines(Path.Combine(runtime, files[i])).Where(line => line.StartsWith("\t\t") && line.EndsWith("}")).Select(line => line.Trim().Split('(')[0]));
            }

            // A second run into the same dest without the switch removes the c3runtime folder left
            // by the first.
            Fixture.Run(source, dest);
            Assert.False(Directory.Exists(runtime));
        }

        [Fact]
        public void SingleGlobalPluginGetsTheSingleGlobalStubs()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            Fixture.Run(Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime.Replace("| pf_texture", "| pf_singleglobal")), dest, "-c3stub");

            Fixture.CheckAddon(dest, "plugin", "MyPlug");
            Assert.Contains("SetIsSingleGlobal(true);", File.ReadAllText(Path.Combine(dest, "plugin.js")));
            // A single-global plugin gets an instance class extending C3.SDKInstanceBase and its
            // own type class name.
            Assert.Contains("C3.Plugins.MyPlug.Instance = class MyPlugSingleGlobalInstance extends C3.SDKInstanceBase", File.ReadAllText(Path.Combine(dest, "c3runtime", "instance.js")));
            Assert.Contains("class MyPlugSingleGlobalType", File.ReadAllText(Path.Combine(dest, "c3runtime", "type.js")));
        }
    }

    /// <summary>
    /// The category argument and the mapping of an add-on's own category.
    /// </summary>
    public class CategoryTests
    {
        [Fact]
        public void CategoryArgumentIsMatchedIgnoringCase()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            // The category argument overrides the add-on's own category and is written in lower
            // case.
            Fixture.Run(Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime), dest, "MEDIA");

            Assert.Contains("SetCategory(\"media\")", File.ReadAllText(Path.Combine(dest, "plugin.js")));
        }

        [Fact]
        public void UnknownCategoryStopsTheRun()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            string source = Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime);

            // The category is checked before anything is written, so dest is never created.
            ApplicationException ex = Assert.Throws<ApplicationException>(() => Fixture.Run(source, dest, "nope"));
            Assert.Equal("Unknow category: nope", ex.Message);
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void UnmatchedCategoryIsForcedToOther()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            // "Fancy" matches no C3 category, so the run prints a note and falls back to other
            // instead of failing.
            string output = Fixture.Run(Fixture.Addon(root, "MyPlug", Fixture.PluginEdittime.Replace("Data & Storage", "Fancy")), dest);

            Assert.Contains("Category forced to 'other'. Was: 'Fancy'", output);
            Assert.Contains("SetCategory(\"other\")", File.ReadAllText(Path.Combine(dest, "plugin.js")));
        }
    }

    /// <summary>
    /// The input that the converter refuses.
    /// </summary>
    public class RefusalTests
    {
        [Fact]
        public void CommonJSWithCodeStopsUnlessSkipped()
        {
            string root = Fixture.Folder();
            string dest = Path.Combine(root, "out");
            string source = Fixture.Addon(root, "MyBeh", Fixture.BehaviorEdittime);
            // A statement alongside a comment is enough for common.js to count as having code.
            File.WriteAllText(Path.Combine(source, "common.js"), "// shared\nvar shared = 1;");

            // The exception comes before dest is created.
            ApplicationException ex = Assert.Throws<ApplicationException>(() => new C2C3Main(source, dest, "", false, false, false));
            Assert.StartsWith("Common.js appears to have code in it.", ex.Message);
            Assert.False(Directory.Exists(dest));

            // -skipCommonJSTest turns the check off and the same add-on converts.
            Fixture.Run(source, dest, "-skipCommonJSTest");
            Assert.True(File.Exists(Path.Combine(dest, "addon.json")));
        }

        [Fact]
        public void BehaviourFlagOtherThanOnlyOneStops()
        {
            string root = Fixture.Folder();
            // A flag besides bf_onlyone is refused even when bf_onlyone is present as well.
            string source = Fixture.Addon(root, "MyBeh", Fixture.BehaviorEdittime.Replace("0 | bf_onlyone", "bf_onlyone | bf_other"));

            ApplicationException ex = Assert.Throws<ApplicationException>(() => new C2C3Main(source, Path.Combine(root, "out"), "", false, false, false));
            Assert.Equal("Unsupported flags detected.", ex.Message);
        }

        [Fact]
        public void OpacityUniformStopsAnEffect()
        {
            string root = Fixture.Folder();
            string effect = Fixture.Effect(root, "glow", Fixture.EffectXml.Replace("<uniform>radius", "<uniform>opacity"));

            ApplicationException ex = Assert.Throws<ApplicationException>(() => new C2C3Main(effect, Path.Combine(root, "out"), "", false, false, false, true));
            // A uniform named opacity stops the conversion with this message.
            Assert.StartsWith("'opacity' is a reserved keyword.", ex.Message);
        }
    }
}
