/*
 * Generates a set of JavaScript stub files for an add-on from resource text templates and a parsed
 * list of actions, conditions and expressions. The constructor fixes the output folder, the add-on
 * id and whether plugin output uses the single-global templates, and it makes sure the folder
 * exists. WriteBehavior and WritePlugin each stream six templates line by line into that folder.
 * Each swaps the placeholder ids for the stored id and expands any line holding <<REPLACE>> into
 * one stub method per entry. Both methods write actions.js, conditions.js, expressions.js,
 * instance.js and type.js, so calling both on one folder leaves the later call's copies of those
 * files.
 */
using System;
using System.Linq;
using System.IO;
using C2C3AddonConverter.Properties;

namespace C2C3AddonConverter
{
    public class C3StubWriter
    {
        /// <summary>
        /// Output folder; every file written below is placed under its full path, and the
        /// constructor creates it when missing.
        /// </summary>
        private DirectoryInfo _di;
        /// <summary>
        /// Add-on id that replaces the template's placeholder ids and prefixes its class names, so
        /// with Foo the name DrawingInstance becomes FooDrawingInstance.
        /// </summary>
        private string _id;
        /// <summary>
        /// Read only by WritePlugin, where it swaps the instance, plugin and type templates for
        /// their single-global variants; WriteBehavior ignores it.
        /// </summary>
        private bool _isSingleGlobal;

        /// <summary>
        /// Stores the settings and creates the folder, along with any missing parent folders, when
        /// it is absent, so the StreamWriter calls in the write methods have somewhere to write.
        /// </summary>
        public C3StubWriter(DirectoryInfo di, string id, bool isSingleGlobal)
        {
            _di = di;
            _id = id;
            _isSingleGlobal = isSingleGlobal;

            if (!di.Exists)
            {
                di.Create();
                // DirectoryInfo caches its state, so Refresh makes di.Exists report the folder
                // just created rather than the value read before Create.
                di.Refresh();
            }
        }
        /// <summary>
        /// Writes the six behavior files in the order actions, conditions, expressions, instance,
        /// behavior and type, each from its own template. Only the first three use aces; the others
        /// just get id and class-name substitutions. Each file is created or overwritten, and a
        /// write error throws at that point, leaving the files already written in place.
        /// </summary>
        public void WriteBehavior(C2C3ACDataTypes.C3AcesJSON aces)
        {
            var actionJS = Resources.BehaviorActionsJS;
            // Opening a StreamWriter on a path replaces any existing actions.js, and the using
            // blocks close the file even if a write throws.
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "actions.js")))
            {
                using (StringReader reader = new StringReader(actionJS))
                {
                    string line;
                    // The template is copied one line at a time; ReadLine drops each line ending
                    // and WriteLine adds the writer's own newline.
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Substitution runs before the marker test, so ordinary lines get the id;
                        // a marker line is discarded whole, so any other text on it is lost.
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            // i counts the stubs already written, so a separator is placed only
                            // between stubs. With two actions A and B the output is a line with
                            // A(){}, a line holding two tabs and a comma, then a line with B(){}.
                            int i = 0;
                            foreach (var item in aces.TheActions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                // A missing or empty parameter list gives an empty argument list,
                                // such as Reset(){}.
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        // Parameter names become argument names by lower-casing
                                        // and turning each space into an underscore, so Max Speed
                                        // gives max_speed; other characters pass through
                                        // unchanged.
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                // Action stubs get an empty body.
                                sw.WriteLine("){}");
                            }
                            // Skips the shared WriteLine below so the marker line itself never
                            // reaches the output; with no actions the marker just disappears.
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            #region Conditions
            var conditionJS = Resources.BehaviorConditionsJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "conditions.js")))
            {
                using (StringReader reader = new StringReader(conditionJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            int i = 0;
                            foreach (var item in aces.TheConditions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                // Condition stubs return false, so every generated condition
                                // reports not met until a body is written.
                                sw.WriteLine("){ return false; }");
                            }
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion

            var expressionJS = Resources.BehaviorExpressionsJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "expressions.js")))
            {
                using (StringReader reader = new StringReader(expressionJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            int i = 0;
                            foreach (var item in aces.TheExpressions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                // Expression stubs return 0, whatever type the expression is
                                // declared to return.
                                sw.WriteLine("){ return 0; }");
                            }
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }

            #region instance
            var instanceJS = Resources.BehaviorInstanceJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "instance.js")))
            {
                using (StringReader reader = new StringReader(instanceJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        // The instance class name becomes the id plus Instance, for example
                        // FooInstance for the id Foo.
                        line = line.Replace(@"MyBehaviorInstance", _id + "Instance");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion

            #region behavior
            // This template has no marker line; it only receives the id and the Behavior
            // class-name substitution.
            var behaviorJS = Resources.BehaviorJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "behavior.js")))
            {
                using (StringReader reader = new StringReader(behaviorJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The order matters. The long token "MyCompany_MyBehavior" contains
                        // "MyBehavior". If the second Replace ran first, an id of "Foo"
                        // would turn the long token into "MyCompany_FooBehavior" instead of "Foo".
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        line = line.Replace(@"MyBehavior", _id + "Behavior");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion
            #region type

            var typeJS = Resources.BehaviorTypeJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "type.js")))
            {
                using (StringReader reader = new StringReader(typeJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_MyBehavior", _id);
                        // The type class name becomes the id plus Type, for example FooType.
                        line = line.Replace(@"MyBehaviorType", _id + "Type");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Plugin counterpart of WriteBehavior: the same marker expansion for actions, conditions
        /// and expressions, using the plugin templates and the MyCompany_DrawingPlugin placeholder.
        /// The instance, plugin and type files come from the single-global templates when
        /// _isSingleGlobal is set, and from the drawing ones otherwise.
        /// </summary>
        public void WritePlugin(C2C3ACDataTypes. C3AcesJSON aces)
        {
            var actionJS = Resources.PluginActionsJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "actions.js")))
            {
                using (StringReader reader = new StringReader(actionJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // These three files use one template whether or not _isSingleGlobal is
                        // set, so only the drawing-plugin placeholder is swapped here.
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            int i = 0;
                            foreach (var item in aces.TheActions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                sw.WriteLine("){}");
                            }
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            #region Conditions
            var conditionJS = Resources.PluginConditionsJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "conditions.js")))
            {
                using (StringReader reader = new StringReader(conditionJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            int i = 0;
                            foreach (var item in aces.TheConditions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                sw.WriteLine("){ return false; }");
                            }
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion

            var expressionJS = Resources.PluginExpressionsJS;
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "expressions.js")))
            {
                using (StringReader reader = new StringReader(expressionJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        if (line.Contains(@"<<REPLACE>>"))
                        {
                            int i = 0;
                            foreach (var item in aces.TheExpressions)
                            {
                                if (i++ > 0)
                                {
                                    sw.Write("\t\t");
                                    sw.WriteLine(",");
                                }
                                sw.Write("\t\t");
                                sw.Write(item.ScriptName + "(");
                                if (item.Params != null && item.Params.Count > 0)
                                {
                                    int a = 0;
                                    foreach (var p in item.Params)
                                    {
                                        if (a++ > 0)
                                        {
                                            sw.Write(",");
                                        }
                                        sw.Write(p.Name.ToLower().Replace(' ', '_'));
                                    }
                                }
                                sw.WriteLine("){ return 0; }");
                            }
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                }
            }

            #region instance
            var instanceJS = Resources.PluginInstanceJS;
            // The flag changes only which template is read; the substitutions below handle both
            // the drawing and the single-global names, so one loop serves either template.
            if(_isSingleGlobal)
            {
                instanceJS = Resources.PluginInstanceSingleGlobalJS;
            }
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "instance.js")))
            {
                using (StringReader reader = new StringReader(instanceJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        line = line.Replace(@"MyCompany_SingleGlobal", _id);
                        // Class names get the id as a prefix and are not replaced: with id Foo,
                        // DrawingInstance becomes FooDrawingInstance and SingleGlobalInstance
                        // becomes FooSingleGlobalInstance.
                        line = line.Replace(@"DrawingInstance", _id + "DrawingInstance");
                        line = line.Replace(@"SingleGlobalInstance", _id + "SingleGlobalInstance");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion

            #region plugin
            var pluginJS = Resources.PluginJS;
            if (_isSingleGlobal)
            {
                pluginJS = Resources.PluginSingleGlobalJS;
            }
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "plugin.js")))
            {
                using (StringReader reader = new StringReader(pluginJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        line = line.Replace(@"MyCompany_SingleGlobal", _id);
                        // Must follow the MyCompany_DrawingPlugin replacement just above; in the
                        // other order, id Foo would turn the long placeholder into
                        // MyCompany_FooDrawingPlugin instead of Foo.
                        line = line.Replace(@"DrawingPlugin", _id+"DrawingPlugin");
                        line = line.Replace(@"SingleGlobalPlugin", _id + "SingleGlobalPlugin");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion
            #region type
            
            // The type file follows the same template choice and prefixing, so DrawingType becomes
            // FooDrawingType.
            var typeJS = Resources.PluginTypeJS;
            if (_isSingleGlobal)
            {
                typeJS = Resources.PluginTypeSingleGlobalJS;
            }
            using (StreamWriter sw = new StreamWriter(Path.Combine(_di.FullName, "type.js")))
            {
                using (StringReader reader = new StringReader(typeJS))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace(@"MyCompany_DrawingPlugin", _id);
                        line = line.Replace(@"MyCompany_SingleGlobal", _id);
                        line = line.Replace(@"DrawingType", _id + "DrawingType");
                        line = line.Replace(@"SingleGlobalType", _id + "SingleGlobalType");
                        sw.WriteLine(line);
                    }
                }
            }
            #endregion
        }

    }
}
