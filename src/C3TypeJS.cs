using System.IO;
using C2C3ACDataTypes;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Writes the editor's type.js in its constructor: the Type class of the add-on.
    /// </summary>
    class C3TypeJS
    {
        public C3TypeJS(FileInfo fi, C2CommonSettings settings)
        {
            if (settings is C2BehaviourSettings)
            {
                WriteClass(fi, settings, "Type", "SDK.IBehaviorTypeBase", "sdkBehavior, behaviorType");
            }
            else
            {
                WriteClass(fi, settings, "Type", "SDK.ITypeBase", "sdkPlugin, iObjectType");
            }
        }

        /// <summary>
        /// Writes PLUGIN_CLASS.member as a class of the add-on that only hands its arguments on.
        /// </summary>
        public static void WriteClass(FileInfo fi, C2CommonSettings settings, string member, string baseClass, string arguments)
        {
            string kind = settings is C2BehaviourSettings ? "Behaviors" : "Plugins";

            using (TextWriter writer = new StreamWriter(fi.FullName))
            {
                writer.WriteLine("\"use strict\";");
                writer.WriteLine("{");
                writer.WriteLine(string.Format("\tconst PLUGIN_CLASS = SDK.{0}.{1};", kind, settings.Id));
                writer.WriteLine();
                writer.WriteLine(string.Format("\tPLUGIN_CLASS.{0} = class {1}{0} extends {2}", member, settings.Id, baseClass));
                writer.WriteLine("\t{");
                writer.WriteLine(string.Format("\t\tconstructor({0})", arguments));
                writer.WriteLine("\t\t{");
                writer.WriteLine(string.Format("\t\t\tsuper({0});", arguments));
                writer.WriteLine("\t\t}");
                writer.WriteLine("\t};");
                writer.WriteLine("}");
            }
        }
    }

    /// <summary>
    /// Writes the editor's instance.js in its constructor: the Instance class of the add-on, a
    /// world instance for a world plugin.
    /// </summary>
    class C3InstanceJS
    {
        public C3InstanceJS(FileInfo fi, C2CommonSettings settings)
        {
            if (settings is C2BehaviourSettings)
            {
                C3TypeJS.WriteClass(fi, settings, "Instance", "SDK.IBehaviorInstanceBase", "sdkBehType, behInst");
            }
            else
            {
                C3TypeJS.WriteClass(fi, settings, "Instance", settings.Type == "world" ? "SDK.IWorldInstanceBase" : "SDK.IInstanceBase", "sdkType, inst");
            }
        }
    }
}
