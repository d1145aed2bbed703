/*
 * Parses config.txt line by line into a Configuration. Lines between '{' and '}' become
 * replacement rules in file order. Other 'name::value' lines set the global parameters, and lines
 * of any other form are logged and skipped. The isReplaceField flag carries the block state from
 * line to line, and the defaults below stand for any parameter the file does not set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HTML_PageBuilder
{
    class Configuration
    {
        public static Configuration ReadConfig(StreamReader reader)
        {
            Configuration result = new Configuration();

            Program.Debug("READING CONFIG.TXT!");

            // Reads at most 100 lines, blank ones included; any later lines are ignored.
            int protectionCycles = 100;
            while (!reader.EndOfStream && protectionCycles-->0)
            {
                string line = reader.ReadLine();
                if(!string.IsNullOrWhiteSpace(line))
                {
                    // The brace tests come before the '::' test, so any line containing '{' or '}'
                    // only switches the block state, even if it also holds a rule.
                    if(line.Contains("{"))
                    {
                        result.isReplaceField = true;
                    }
                    else if(line.Contains("}"))
                    {
                        result.isReplaceField = false;
                    }
                    else if (line.Contains("::"))
                    {
                        // Example: '"%NAV" :: "parts/nav.html%MENU"' gives name '%NAV' and value
                        // 'parts/nav.html%MENU' after spaces and then quotes are trimmed; a value
                        // containing '::' yields three parts and is rejected.
                        string[] splitResult = line.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitResult.Length != 2)
                        {
                            // The code returned by Error is not used, so after Enter this line is
                            // skipped and reading goes on.
                            Program.Error("Parameter line is not of format 'label::value': '" + line.Trim() + "'!", 1);
                        }
                        else
                        {
                            string name = splitResult[0].Trim();
                            string value = splitResult[1].Trim();

                            if (result.isReplaceField)
                            {
                                result.replacementRules.Add(new Rule(
                                                            name.Trim(new char[] { '"' }), 
                                                            value.Trim(new char[] { '"' })
                                                           )
                                                           );
                                Program.Debug("Replace-Rule " + name + "::" + value);
                            } else
                            {
                                // Parameter names are lower-cased here; values, such as folder
                                // names, and rule keys and values keep their case.
                                bool valid = result.InterpretParameter(
                                                                     name.Trim(new char[] { '"' }).ToLower(), 
                                                                     value.Trim(new char[] { '"' })
                                                                     );
                                Program.Debug((valid ? "Valid" : "Invalid") + " parameter " + name + "::" + value);
                            }

                        }
                    }
                    else
                    {
                        Program.Debug("Discarded line: '" + line.Trim() + "'");
                    }
                }
            }

            Program.Debug("SUCCESS!");
            Program.Debug("=====================================");

            return result;
        }

        // Global Parameters
        public string SourceFolder = "SOURCE/";
        public String BuildFolder = "BUILD/";

        public String FrameFile = "frame.html";
        /// <summary>
        /// Not read from the file; Build uses it to join the build folder and the paths of deleted
        /// pages.
        /// </summary>
        public char defaultPathSeperator = Path.DirectorySeparatorChar;

        public bool replaceRelativePaths = true;

        // Specific Parameters
        public List<Rule> replacementRules = new List<Rule>();

        private bool InterpretParameter(string name, string value)
        {
            // Only 'source', 'build' and 'relativepaths' are recognized; any other name leaves the
            // configuration unchanged and returns false, which is logged as invalid.
            switch(name)
            {
                case "source":
                    SourceFolder = value;
                    return true;
                case "build":
                    BuildFolder = value;
                    return true;
                case "relativepaths":
                    // 'true' in any letter case or '1' turns rewriting on; any other value turns
                    // it off.
                    replaceRelativePaths = value.ToLower() == "true" || value == "1";
                    return true;
            }

            return false;
        }

        private bool isReplaceField = false;
    }
    
    

}
