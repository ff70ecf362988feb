/*
 * Exercises the converter's building blocks without a full run: C2Properties.GetParts splitting a
 * C2 argument list, C2CommonSettings turning the flags and dependency strings into lists,
 * C3AcesJSON reading AddCondition, AddAction and AddExpression lines with their param lines and
 * writing aces.json, and C2C3Cleaner rewriting edittime.js. The ACE test reads the written
 * aces.json back through Fixture.Json to check both key order and values. The cleaner is handed a
 * C2FileInfo and repoints its Edittime at the cleaned file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using C2C3ACDataTypes;
using Xunit;

namespace C2C3AddonConverter.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: splitting C2 argument lists and settings, reading ACEs and
    /// writing aces.json, and cleaning edittime.js.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GetPartsSplitsOnCommasOutsideStrings()
        {
            // Commas split only outside quotes; quotes are stripped and spaces trimmed, and
            // parentheses are not tracked, so cr.RGB(255,128,0) falls into three parts.
            Assert.Equal(new[] { "ept_color", "Tint", "cr.RGB(255", "128", "0)", "Tint, of sorts" },
                C2Properties.GetParts("ept_color, \"Tint\", cr.RGB(255,128,0), \"Tint, of sorts\""));
            // An escaped quote does not close a string, an escaped backslash before the closing
            // quote does not escape it, and escapes are kept as written.
            Assert.Equal(new[] { "Say \\\"a, b\\\"", "\\\"\\\"", "\\\\" },
                C2Properties.GetParts("\"Say \\\"a, b\\\"\", \"\\\"\\\"\", \"\\\\\""));
        }

        [Fact]
        public void SettingsListsDropBlanksAndNameTheC3Flags()
        {
            C2CommonSettings settings = new C2CommonSettings();
            Assert.Empty(settings.GetFlagsList());
            Assert.Empty(settings.BuildDependencyList());

            settings.Flags = "0| pf_singleglobal| pf_deprecated | bf_onlyone |pf_texture";
            settings.Dependency = " a.js; ;b.css;";
            // "0" is dropped, pf_singleglobal, pf_deprecated and bf_onlyone take their C3 names,
            // and an unmapped flag such as pf_texture is kept as it is.
            Assert.Equal(new[] { "isSingleGlobal", "isDeprecated", "isOnlyOne", "pf_texture" }, settings.GetFlagsList());
            // Dependencies split on ';', are trimmed, and blanks are dropped.
            Assert.Equal(new[] { "a.js", "b.css" }, settings.BuildDependencyList());
        }

        [Fact]
        public void AcesAreReadAndWrittenWithTheirFlagsAndParams()
        {
            C3AcesJSON aces = new C3AcesJSON();
            // AddComboParamOption lines collect the items for the AddComboParam that follows them.
            aces.AddCondition("AddCondition(3, cf_trigger | cf_not_invertible, \"On it\", \"My Things!\", \"On {0}\", \"Desc.\", \"OnIt\");",
                new List<string> { "AddComboParamOption(\"Left\");", "AddComboParamOption(\"Right\");", "AddComboParam(\"Side\", \"Which side.\", 1);" });
            aces.AddAction("AddAction(4, af_deprecated, \"Do\", \"My Things!\", \"Do\", \"Desc.\", \"DoIt\");", new List<string>());
            aces.AddExpression("AddExpression(5, ef_return_string | ef_variadic_parameters, \"Joined\", \"Other\", \"Join\", \"Desc.\");",
                new List<string> { "AddAnyTypeParam(\"First value\", \"A value.\", \"\\\"\\\"\");" });

            // Category ids are lower-cased with spaces hyphenated and other punctuation dropped:
            // "My Things!" becomes my-things.
            Assert.Equal(new Dictionary<string, string> { { "my-things", "My Things!" }, { "other", "Other" } }, aces.TheCategoryNames);
            // The display string is the expression name Join, not the list name Joined.
            Assert.Equal("Join", aces.TheExpressions[0].DisplayString);
            Assert.Equal("Right", aces.TheConditions[0].Params[0].Items[1]);

            string file = Path.Combine(Fixture.Folder(), "aces.json");
            aces.Write(new FileInfo(file));
            Dictionary<string, object> json = Fixture.Json(file);

            Dictionary<string, object> condition = json.Get("my-things").List("conditions").Single();
            // The exact key list shows isDeprecated is written only when set.
            Assert.Equal(new[] { "id", "scriptName", "c2id", "isTrigger", "isInvertible", "params" }, condition.Keys);
            Assert.Equal("onit", condition["id"]);
            Assert.Equal(3, condition["c2id"]);
            Assert.Equal(true, condition["isTrigger"]);
            Assert.Equal(false, condition["isInvertible"]);
            Dictionary<string, object> side = condition.List("params").Single();
            Assert.Equal("combo", side["type"]);
            // Initial value 1 picks the second option, lower-cased: right.
            Assert.Equal("right", side["initialValue"]);
            Assert.Equal(new[] { "left", "right" }, side["items"]);

            Assert.Equal(true, json.Get("my-things").List("actions").Single()["isDeprecated"]);
            // A category gets a conditions list even when it has none.
            Assert.Empty(json.Get("other").List("conditions"));

            Dictionary<string, object> expression = json.Get("other").List("expressions").Single();
            Assert.Equal("join", expression["id"]);
            Assert.Equal("Join", expression["expressionName"]);
            Assert.Equal("string", expression["returnType"]);
            Assert.Equal(true, expression["isVariadicParameters"]);
            // The initial value keeps its two quote characters.
            Assert.Equal("\"\"", expression.List("params").Single()["initialValue"]);
            // Param ids are derived from names as category ids are.
            Assert.Equal("first-value", expression.List("params").Single()["id"]);
        }

        [Fact]
        public void CleanerLeavesOneStatementPerLineWithoutComments()
        {
            string folder = Fixture.Folder();
            string edittime = Path.Combine(folder, "edittime.js");
            File.WriteAllText(edittime, "function GetPluginSettings()\n{\n\treturn {\n\t\t\"help url\": \"http://example.com\",\n"
                + "\t\t\"flags\": 0\n\t\t\t| pf_texture\n\t\t\t| pf_tiling,\n\t\t\"dependency\": \"a.js\"\n\t};\n};\n"
                + "/*\n AddAction(9, af_none, 'Gone');\n*/\nAddNumberParam(\"N\", \"N.\"); /* open\n AddAction(8, af_none, 'Gone too');\n*/\n"
                + "AddAction(0, af_none, 'Say', /* in/out */ \"Cat\",\n\t'Say \"hi\", don\\'t', \"Desc.\", \"Say\");\n");
            C2FileInfo files = new C2FileInfo();
            files.Edittime = new FileInfo(edittime);

            // The constructor does all the work, writing edittime.cleanest beside edittime.js and
            // repointing files.Edittime at it.
            new C2C3Cleaner(files, new DirectoryInfo(folder));

            Assert.Equal(Path.Combine(folder, "edittime.cleanest"), files.Edittime.FullName);
            string[] lines = File.ReadAllLines(files.Edittime.FullName);
            // A double slash inside a quoted value is not taken as a comment.
            Assert.Contains("\"help url\": \"http://example.com\",", lines);
            // Continuation lines are joined with their leading whitespace removed.
            Assert.Contains("\"flags\": 0| pf_texture| pf_tiling,", lines);
            // Code before a block comment on the same line stays, while the comment up to its
            // close goes.
            Assert.Contains("AddNumberParam(\"N\", \"N.\");", lines);
            // Single-quoted strings become double-quoted, inner double quotes are escaped and \'
            // unescaped; the inline comment, its spaces and the line break inside the call vanish,
            // leaving "Say","Cat" with no space.
            Assert.Equal("AddAction(0, af_none, \"Say\",\"Cat\",\"Say \\\"hi\\\", don't\", \"Desc.\", \"Say\");", lines.Last());
            // Both commented-out actions are gone.
            Assert.DoesNotContain(lines, line => line.Contains("Gone"));
        }
    }
}
