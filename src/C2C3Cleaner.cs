/*
 * Rewrites an addon's edittime script into a simpler, line-oriented form in three passes, all run
 * by the constructor. The first pass reads the source, trims every line and removes block and line
 * comments. The second gathers a flags value spread over several lines in the settings section
 * onto one line. The third joins multi-line Add calls and property entries onto single lines,
 * turning single-quoted strings into double-quoted ones on the way. Each later pass reads the file
 * the previous one wrote into the destination directory, and at the end the given file info's
 * Edittime points at the last file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Holds no state of its own; DoubleQuoteify is its only helper and only the third pass uses
    /// it.
    /// </summary>
    class C2C3Cleaner
    {
        /// <summary>
        /// The passes must run in this order, because each one opens the file that the previous
        /// using block has just closed. The caller's C2FileInfo is changed in place when Edittime
        /// is reassigned at the end. Intermediate files that already exist are overwritten, since
        /// each StreamWriter is opened with append set to false.
        /// </summary>
        public C2C3Cleaner(C2C3ACDataTypes.C2FileInfo C2FileInfo, DirectoryInfo diDest)
        {
            // The intermediate files go in the destination directory and not beside the source.
            // For "edittime.js" the names are "edittime.clean", "edittime.cleaner" and
            // "edittime.cleanest".
            string step1 = Path.Combine(diDest.FullName, Path.ChangeExtension(Path.GetFileName(C2FileInfo.Edittime.FullName), ".clean"));
            string step2 = step1 + "er";
            string step3 = step1 + "est";

            // All three outputs are written as UTF-8; the source is read with StreamReader's
            // default encoding detection.
            using (TextWriter tw = new StreamWriter(step1, false, Encoding.UTF8))
            {
                // Step 1: Strip the comments from the init file.
                using (TextReader tr = new StreamReader(C2FileInfo.Edittime.FullName))
                {
                    string line;
                    // inCommentBlock carries state from one line to the next. It is true while
                    // inside a block comment that began on an earlier line, and every such line is
                    // dropped.
                    bool inCommentBlock = false;

                    while ((line = tr.ReadLine()) != null)
                    {
                        // Trimming first lets the StartsWith and EndsWith checks match the markers
                        // whatever the indentation, and it leaves no indentation in the output.
                        line = line.Trim();

                        if (inCommentBlock)
                        {
                            // A line that starts or ends with the closing marker ends the block.
                            // That line is dropped as a whole, together with any other text on it.
                            if (line.StartsWith("*/"))
                            {
                                inCommentBlock = false;
                                continue;
                            }
                            else if (line.EndsWith("*/"))
                            {
                                inCommentBlock = false;
                                continue;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (line.StartsWith("/*"))
                            {
                                inCommentBlock = true;

                                if (line.EndsWith("*/"))
                                {
                                    inCommentBlock = false;
                                }

                                continue;
                            }
                        }

                        // Any remaining line that begins with a slash is dropped, which covers
                        // whole-line '//' comments.
                        if (line.StartsWith("/"))
                        {
                            continue;
                        }

                        bool inInlineBlockComment = false;
                        bool isPossibleEndOfBlockComment = false;

                        bool needsCheckingAgain = true;

                        int indexOfBlockCommentStart = 0;
                        while (needsCheckingAgain)
                        {
                            needsCheckingAgain = false;

                            for (int i = 0; i < line.Length; i++)
                            {
                                char c = line[i];

                                if (inInlineBlockComment)
                                {
                                    if (isPossibleEndOfBlockComment)
                                    {
                                        if (c == '/')
                                        {
                                            // End the comment.
                                            string textBeforeComment = line.Substring(0, indexOfBlockCommentStart).Trim();
                                            string textAfterComment = line.Substring(i + 1, line.Length - (i + 1)).Trim();

                                            line = (textBeforeComment + textAfterComment).Trim();

                                            inInlineBlockComment = false;
                                            isPossibleEndOfBlockComment = false;
                                            needsCheckingAgain = true;
                                            // Leaving the for loop with needsCheckingAgain set
                                            // starts a fresh scan of the shortened line.
                                            break;
                                        }
                                        else
                                        {
                                            // Only a star right before the slash ends the comment.
                                            isPossibleEndOfBlockComment = c == '*';
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (c == '*')
                                        {
                                            isPossibleEndOfBlockComment = true;
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    // Outside a comment only slashes matter. A slash in the last
                                    // position has no following character and is left alone.
                                    if (c == '/')
                                    {
                                        if ((i + 1) < line.Length)
                                        {
                                            if (line[i + 1] == '/') // In-line comment.
                                            {
                                                if (i - 1 >= 0)
                                                {
                                                    // Because the scan stops at this point, nothing
                                                    // later on the same line is examined.
                                                    if (line[i - 1] == ':')
                                                    {
                                                        // Possibly part of a URL. Leave it here.
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Just a comment clipped off the end of the line, not preceeded by a colon.
                                                        // Clip it off and move on.
                                                        line = line.Substring(0, i).Trim();
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    // Comment to end of line, move on.
                                                    line = line.Substring(0, i).Trim();
                                                    break;
                                                }
                                            }
                                            else if (line[i + 1] == '*') // Start of block comment
                                            {
                                                // From here on, the following characters are read as
                                                // comment content until a star is directly followed
                                                // by a slash.
                                                inInlineBlockComment = true;
                                                indexOfBlockCommentStart = i;

                                                // The opening star is skipped, so it cannot end
                                                // the comment.
                                                i++;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A block comment still open at the end of the line is cut off, and its
                        // following lines are dropped as a comment block.
                        if (inInlineBlockComment)
                        {
                            line = line.Substring(0, indexOfBlockCommentStart).Trim();
                            inCommentBlock = true;
                        }

                        // Lines left empty by comment removal are not written, so this file has no
                        // blank lines.
                        if (line.Length > 0)
                        {
                            tw.WriteLine(line);
                        }
                    }
                }
            }

            // Pass two repairs the "flags" entry inside the GetPluginSettings or
            // GetBehaviorSettings section. A flags value spread over several lines is gathered
            // into one line.
            using (TextWriter tw = new StreamWriter(step2, false, Encoding.UTF8))
            {
                using (TextReader tr = new StreamReader(step1))
                {
                    string line;
                    // These flags drive a small per-line state machine. inParameters is set after
                    // the settings header, line2Params after the first line containing '{', and
                    // line3Flags after the second. flagsFixup holds while the flags value is being
                    // gathered, and skipRestOfSection holds once it has been written.
                    bool inParameters = false;
                    bool line2Params = false;
                    bool line3Flags = false;
                    bool skipRestOfSection = false;
                    bool flagsFixup = false;

                    // Accumulates the flags line and its continuation lines, and is written as one
                    // line when the value ends.
                    string flagsHack = "";
                    while ((line = tr.ReadLine()) != null)
                    {
                        if (inParameters)
                        {
                            // A flags value ends at the first line starting with '}' or a double
                            // quote, taken as the closing brace or the next property. The gathered
                            // line is written first, and the ending line itself is written further
                            // down.
                            if (flagsFixup)
                            {
                                if (line.StartsWith("}"))
                                {
                                    flagsFixup = false;
                                    skipRestOfSection = true;
                                    tw.WriteLine(flagsHack);
                                }
                                else if (line.StartsWith("\""))
                                {
                                    flagsFixup = false;
                                    skipRestOfSection = true;
                                    tw.WriteLine(flagsHack);
                                }
                                else
                                {
                                    // Continuation lines are appended with no separator, since
                                    // pass one already trimmed them. Clearing the line stops it
                                    // being written on its own. Example: '"flags":
                                    // pf_position_aces', then '| pf_size_aces,', then '"help":
                                    // ...' become '"flags": pf_position_aces| pf_size_aces,'
                                    // followed by the help line. A one-line flags value comes out
                                    // unchanged, because the very next line ends the gathering.
                                    flagsHack += line;
                                    line = "";
                                }
                            }
                            else if (skipRestOfSection)
                            {
                                // Still in a section with a stray quote issue. Just move on.
                                if (line.StartsWith("}"))
                                {
                                    inParameters = false;
                                }
                            }
                            else if (line3Flags)
                            {
                                // Only a line starting with the quoted key "flags" begins
                                // gathering, and that line is held back instead of being written.
                                if (line.StartsWith("\"flags\""))
                                {
                                    flagsHack = line;
                                    flagsFixup = true;
                                    line = "";
                                }
                            }
                            else if (line2Params)
                            {
                                if (line.Contains("{"))
                                {
                                    line3Flags = true;
                                }
                            }
                            // This check runs for every line in the section after the chain above.
                            // The first line holding '{' therefore only sets line2Params, and the
                            // next such line sets line3Flags. Example: a header, then '{', then
                            // 'return {' arms the flags capture on 'return {'.
                            if (line.Contains("{")) {
                                line2Params = true;
                            }
                        }
                        else if (line.Contains("GetPluginSettings") || line.Contains("GetBehaviorSettings"))
                        {
                            inParameters = true;
                        }

                        // Lines cleared while the flags were being gathered are skipped here.
                        if (line.Length > 0)
                        {
                            tw.WriteLine(line);
                        }
                    }
                }
            }

            // Pass three joins constructs that are spread over several lines. A line starting with
            // 'Add' that does not end in ');' begins a multi-line call. A line starting with 'new
            // cr.Property' that does not end in '),' begins a multi-line property entry. The
            // pieces are trimmed and written with Write, not WriteLine, so they run together on
            // one output line.
            using (TextWriter tw = new StreamWriter(step3, false, Encoding.UTF8))
            {
                using (TextReader tr = new StreamReader(step2))
                {
                    string line;
                    // At most one of these is true at a time, and each is cleared by the line that
                    // closes its construct.
                    bool inMultiLineCall = false;
                    bool inMultilineArray = false;

                    while ((line = tr.ReadLine()) != null)
                    {
                        if (inMultiLineCall)
                        {
                            // The closing line ends the joined output line. Example: 'AddAction(0,
                            // af_none,' then '"Go", "Do");' becomes 'AddAction(0, af_none,"Go",
                            // "Do");'.
                            if (line.EndsWith(");"))
                            {
                                tw.WriteLine(DoubleQuoteify(line));
                                inMultiLineCall = false;
                            }
                            else
                            {
                                tw.Write(DoubleQuoteify(line.Trim()));
                            }
                        }
                        else if (inMultilineArray)
                        {
                            if (line.EndsWith("),"))
                            {
                                tw.WriteLine(DoubleQuoteify(line));
                                inMultilineArray = false;
                            }
                            else if (line.Trim().EndsWith("];"))
                            {
                                tw.WriteLine();
                                tw.WriteLine(DoubleQuoteify(line));
                                inMultilineArray = false;
                            }
                            else
                            {
                                tw.Write(DoubleQuoteify(line.Trim()));
                            }
                        }
                        else if (line.StartsWith("Add"))
                        {
                            // A call already complete on one line is written as a single line.
                            if (line.EndsWith(");"))
                            {
                                tw.WriteLine(DoubleQuoteify(line));
                            }
                            else
                            {
                                inMultiLineCall = true;
                                tw.Write(DoubleQuoteify(line.Trim()));
                            }
                        }
                        else if (line.StartsWith("new cr.Property"))
                        {
                            if (line.EndsWith("),"))
                            {
                                tw.WriteLine(DoubleQuoteify(line));
                            }
                            else
                            {
                                inMultilineArray = true;
                                tw.Write(DoubleQuoteify(line.Trim()));
                            }
                        }
                        else
                        {
                            // Every other line is written as its own line, still with its single
                            // quotes converted.
                            tw.WriteLine(DoubleQuoteify(line));
                        }
                    }
                }
            }

            // Later users of this C2FileInfo get the fully cleaned file; the .clean and .cleaner
            // files stay in the destination directory.
            C2FileInfo.Edittime = new FileInfo(step3);
        }

        /// <summary>
        /// Rewrites single-quoted string literals in one line as double-quoted ones and leaves
        /// double-quoted literals as they are. It tracks which kind of string it is in with two
        /// flags and the previous character. Example: 'a"b' becomes "a\"b", and 'it\'s' becomes
        /// "it's".
        /// </summary>
        private string DoubleQuoteify(string line)
        {
            StringBuilder sb = new StringBuilder();

            // String state is not carried between calls, so a literal is converted as a whole only
            // if it lies within the text of one call.
            bool inDoubleQuotedString = false;
            bool inSingleQuotedString = false;
            // lastChar starts as a space, so the first character is never taken as escaped. It
            // holds each character after any rewrite, so a converted quote counts as a double
            // quote.
            char lastChar = ' ';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inDoubleQuotedString)
                {
                    if (c == '"')
                    {
                        // A double quote right after a backslash is escaped and stays inside the
                        // string.
                        if (lastChar != '\\')
                        {
                            inDoubleQuotedString = false;
                        }
                    }
                }
                else if (inSingleQuotedString)
                {
                    if (c == '\'')
                    {
                        // Only the closing single quote is rewritten. An escaped one goes on in
                        // the string as a plain apostrophe, without its backslash.
                        if (lastChar != '\\')
                        {
                            inSingleQuotedString = false;
                            c = '\"';
                        }
                        else
                        {
                            // Shortening the builder by one removes the backslash appended on the
                            // previous step.
                            sb.Length--;
                        }
                    }
                    else if (c == '"')
                    {
                        // A bare double quote would end the converted literal early, so a
                        // backslash is put before it.
                        sb.Append("\\");
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inDoubleQuotedString = true;
                    }
                    else if (c == '\'')
                    {
                        inSingleQuotedString = true;
                        c = '\"';
                    }
                }

                lastChar = c;
                sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
