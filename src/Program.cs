/*
 * Command-line entry point that turns arguments into runs of the C2C3Main converter, either for
 * one source or for every add-on folder or effect pair under a source folder. Words starting with
 * a dash set flags, and the other words fill source, destination and category in that order. The
 * category is checked against C2C3Main's plugin, behavior and effect lists before any conversion
 * starts. Each conversion runs by constructing C2C3Main, and its failures are printed so a batch
 * goes on with the next item.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using C2C3ACDataTypes;
using System.Reflection;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Exception with no message of its own; the batch loops in Main catch it apart from other
    /// exceptions and print SKIPPED! in place of a message.
    /// </summary>
    class ScirraException : ApplicationException
    {
        public ScirraException() : base()
        {
        }
    }

    class Program
    {
        /// <summary>
        /// Reads flags and positional words, validates the category, then runs one conversion or a
        /// batch.
        /// </summary>
        static void Main(string[] args)
        {
            // Counts only non-dash words and picks which positional slot the next one fills.
            int i = 0;
            string srcDir=null;
            string destDir=null;
            string category = "";
            bool isMasterBlaster = false;
            bool isNoScirra = false;
            bool isEffect = false;
            bool isC3Stub = false;
            bool isSkipCommonJSTest = false;

            AssemblyName thisAssembly = Assembly.GetExecutingAssembly().GetName();
            Console.WriteLine(thisAssembly.Name+" "+thisAssembly.Version.ToString());

            if (args.Length == 0)
            {
                Console.WriteLine("See the Scirra forum for instructions.");
            }
            else
            {
                foreach (string s in args)
                {
                    if (s.StartsWith("-"))
                    { 
                        // The dash is dropped and matching ignores case, so -C3Stub sets isC3Stub,
                        // while --c3stub leaves -c3stub, which matches nothing; unknown flags are
                        // ignored without a message.
                        string arg = s.Substring(1).ToLower();
                        if (string.Compare(arg, "masterblaster", true) == 0)
                        {
                            isMasterBlaster = true;
                        }
                        if (string.Compare(arg, "noscirra", true) == 0)
                        {
                            isNoScirra = true;
                        }
                        if (string.Compare(arg, "effect", true) == 0)
                        {
                            isEffect = true;
                        }
                        if (string.Compare(arg, "c3stub", true) == 0)
                        {
                            isC3Stub = true;
                        }
                        if (string.Compare(arg, "skipcommonjstest", true) == 0)
                        {
                            isSkipCommonJSTest = true;
                        }
                    }else
                    {
                        // Flags may sit anywhere, so the words src -effect out Blur give srcDir
                        // src, destDir out and category Blur. A fourth positional word still
                        // advances i but matches no case, so it is dropped.
                        switch(i)
                        {
                            case 0: srcDir = s;
                                break;
                            case 1: destDir = s;
                                break;
                            case 2: category = s;
                                break;
                        }

                        i++;
                    }
                }
                // A blank category needs no match; a non-blank one must equal an entry in one of
                // the three lists, ignoring case, and is then rewritten to that entry's spelling.
                bool validCategory = false;

                foreach (string cat in C2C3Main.pluginCategories)
                {
                    if (string.Compare(cat, category, true) == 0)
                    {
                        category = cat;
                        validCategory = true;
                        break;
                    }
                }
                // break leaves only the current list, so later lists are still scanned and a name
                // found in several lists takes the spelling from the last one.
                foreach (string cat in C2C3Main.behaviorCatagories)
                {
                    if (string.Compare(cat, category, true) == 0)
                    {
                        category = cat;
                        validCategory = true;
                        break;
                    }
                }
                foreach (string cat in C2C3Main.effectCategories)
                {
                    if (string.Compare(cat, category, true) == 0)
                    {
                        category = cat;
                        validCategory = true;
                        break;
                    }
                }

                if (!validCategory && !string.IsNullOrWhiteSpace(category))
                {
                    // Thrown outside every try block, so it ends the program before anything is
                    // converted.
                    throw new ApplicationException("Unknow category: " + category);
                }
                if (isMasterBlaster)
                {
                    if (!string.IsNullOrWhiteSpace(srcDir))
                    {
                        if (!isEffect)
                        {
                            DirectoryInfo di = new DirectoryInfo(srcDir);
                            if (di.Exists)
                            {
                                // Only direct subfolders are visited, each one treated as one
                                // add-on; a missing source folder converts nothing.
                                foreach (DirectoryInfo info in di.GetDirectories())
                                {
                                    try
                                    {
                                        string destPath = destDir;
                                        if (!string.IsNullOrWhiteSpace(destDir))
                                        {
                                            DirectoryInfo dest = new DirectoryInfo(destDir);
                                            if (!dest.Exists)
                                            {
                                                dest.Create();
                                            }
                                            // Each add-on gets a folder under the destination
                                            // named after its source folder, so src/MyAddon goes
                                            // to dest/MyAddon; a blank destination is passed on
                                            // unchanged.
                                            destPath = Path.Combine(dest.FullName, Path.GetFileName(info.FullName));
                                        }
                                        // The inner catch handles only the skip case. Any other
                                        // exception, including one from creating the destination,
                                        // reaches the outer handler, which prints it, and the loop
                                        // moves on to the next folder.
                                        try
                                        {
                                            new C2C3Main(info.FullName, destPath, category, isNoScirra, isC3Stub, isSkipCommonJSTest);
                                        }
                                        catch (ScirraException)
                                        {
                                            Console.WriteLine("SKIPPED!");
                                        }
                                    }catch(Exception ex)
                                    {
                                        Console.Write("\t");
                                        Console.WriteLine("Exception: " + ex.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            /*
                                for effect files we need to scan a folder for the fx files
                                and pass the first part of the name, the xml and fx will be in the
                                same folder, as well as the output
                                Note: we check for a matched pair, but not sure want to throw out the extra fx files for no
                            */
                            DirectoryInfo di = new DirectoryInfo(srcDir);
                            // An effect is an .xml file with an .fx file of the same base name in
                            // the same folder. An .xml file without its .fx is skipped silently.
                            // The converter receives the path without an extension. A missing
                            // source folder converts nothing, as in the add-on batch above.
                            foreach (FileInfo fiSource in di.Exists ? di.GetFiles("*.xml") : new FileInfo[0])
                            {
                                var source = fiSource.FullName;
                                FileInfo fiEffect = new FileInfo(Path.ChangeExtension(source, ".fx"));
                                if (fiEffect.Exists)
                                {
                                    string effect = Path.GetFileNameWithoutExtension(source);

                                    // Unlike the add-on batch, an effect is converted only when a
                                    // destination is given; with a blank one every pair is passed
                                    // over without output.
                                    string destPath = destDir;
                                    if (!string.IsNullOrWhiteSpace(destDir))
                                    {
                                        DirectoryInfo dest = new DirectoryInfo(destDir);
                                        if (!dest.Exists)
                                        {
                                            dest.Create();
                                        }
                                        destPath = Path.Combine(dest.FullName, effect);

                                        try
                                        {
                                            if (isEffect)
                                            {
                                                // For Blur.xml and Blur.fx the converter gets
                                                // srcDir/Blur and writes to destDir/Blur, with the
                                                // stub and common-JS-test flags passed as false.
                                                new C2C3Main(Path.Combine(srcDir, effect), destPath, category, isNoScirra, false, false, isEffect);
                                            }
                                        }
                                        catch (ScirraException)
                                        {
                                            Console.WriteLine("SKIPPED!");
                                        }
                                        catch(Exception ex)
                                        {
                                            Console.Write("\t");
                                            Console.WriteLine("Exception: " + ex.Message);
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                    // Single mode: the source goes to the converter as given, and -noscirra is not
                    // passed on, since false is always sent in its place.
                    if (!string.IsNullOrWhiteSpace(srcDir))
                    {
                        try
                        {
                            if (isEffect)
                            {
                                new C2C3Main(srcDir, destDir, category, false, isC3Stub, isSkipCommonJSTest, isEffect);
                            }else
                            {
                                new C2C3Main(srcDir, destDir, category, false, isC3Stub, isSkipCommonJSTest);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every exception, the skip exception included, is printed with a
                            // leading tab, so no SKIPPED! line appears in this mode.
                            Console.Write("\t");
                            Console.WriteLine("Exception: " + ex.Message);

                        }
                    }
                }
            }
        }
    }
}
