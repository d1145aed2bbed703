/*
 * Turns every .html file under the source folder into a finished page in the build folder. Build
 * first deletes the outputs registered through RegisterDeletedSourceFile. Then, for each page, it
 * copies the cached frame text and applies the configured replacement rules in order through
 * ApplyReplacementRule. It can also rewrite relative src, href and data attributes so they resolve
 * from the page's own folder, and writes the result under the same relative path. Files loaded as
 * rule values are cached in staticContent for one build only, and Build can run many times on one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HTML_PageBuilder
{
    class BuildEnvironment
    {
        private Configuration config;

        private string basePath;
        private DirectoryInfo srcDir;
        private DirectoryInfo buildDir;

        private FileInfo frameSrc;

        private StringBuilder frameHtmlBuilder;

        /// <summary>
        /// Page paths relative to the source folder whose build outputs are removed at the start of
        /// the next Build; a path already in the list is not added again.
        /// </summary>
        private List<string> filesToDelete = new List<string>();

        /// <summary>
        /// Matches src, href, data, or data followed by an optional hyphen and up to six letters or
        /// digits, then '=' with optional spaces, and captures the single- or double-quoted value
        /// including its quotes.
        /// </summary>
        static Regex pathSearch = new Regex(@"(?:src|href|data(?:-?[A-Za-z0-9]{0,6})?)(?: )*=(?: )*(""[^""]*""|'[^']*')", RegexOptions.Compiled);
        /// <summary>
        /// Character class of the platform's invalid path characters, stripped from captured link
        /// values before they are tested.
        /// </summary>
        static Regex filterPathRegex = new Regex(string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidPathChars()))), RegexOptions.Compiled);

        /// <summary>
        /// Token for the current page: as a whole rule value it means the page's source HTML, and
        /// elsewhere in keys and values it is replaced by the page's relative path.
        /// </summary>
        private const string curPageID = "$CURPAGE";

        /// <summary>
        /// Contents of files loaded as rule values, keyed by full path, so each file is read once
        /// per build; cleared at the start and end of Build so edits between builds are seen.
        /// </summary>
        private Dictionary<String, String> staticContent = new Dictionary<String, String>();

        public BuildEnvironment(Configuration configuration, string baseDirPath, DirectoryInfo sourceDirectory, DirectoryInfo buildDirectory, FileInfo frameSourceFile)
        {
            this.config = configuration;

            this.basePath = baseDirPath;
            this.srcDir = sourceDirectory;
            this.buildDir = buildDirectory;
            this.frameSrc = frameSourceFile;
        }

        public void RegisterDeletedSourceFile(string path)
        {
            if(!filesToDelete.Contains(path))
            {
                filesToDelete.Add(path);
            }
        }

        public void Build()
        {
            Program.Debug("INITIATING BUILD!");

            #region Delete unused files
            // Read files marked for deletion
            foreach(string fileToDelete in filesToDelete)
            {
                // The registered relative path is appended to the build folder, so the output
                // written for that page is removed; a file that no longer exists is skipped.
                string filePath = buildDir.FullName + config.defaultPathSeperator + fileToDelete;
                FileInfo file = new FileInfo(filePath);
                if(file != null && file.Exists)
                {
                    file.Delete();
                }
            }
            filesToDelete.Clear();
            staticContent.Clear();
            #endregion

            #region Cache frame.html
            using (StreamReader reader = frameSrc.OpenText())
            {
                // The frame is reread on every Build, so edits to it take effect on the next
                // rebuild.
                frameHtmlBuilder = new StringBuilder(reader.ReadToEnd());
            }
            #endregion

            #region Process source files
            foreach (FileInfo srcFile in srcDir.GetFiles("*.html", SearchOption.AllDirectories))
            {
                // Rules edit the builder in place, so each page starts from its own copy of the
                // frame; a shared builder would keep the previous page's replacements with its
                // placeholders already gone.
                StringBuilder currentHtmlBuilder = new StringBuilder(frameHtmlBuilder.ToString()); // Load a fresh file !IMPORTANT
                // Relative page name, for example 'blog\post.html'; the extra character skips the
                // separator after the source folder's path.
                string srcName = srcFile.FullName.Substring(srcDir.FullName.Length + 1);
                string srcHtml = "";
                using (StreamReader reader = srcFile.OpenText())
                {
                    srcHtml = reader.ReadToEnd();
                }

                Program.Debug("Processing '" + srcName + "'!");

                #region Process replacement rules
                // Rules run in file order, so a later rule sees text inserted by an earlier one
                // and can replace placeholders that text brought in.
                foreach (Rule rule in config.replacementRules)
                {
                    ApplyReplacementRule(ref currentHtmlBuilder, ref srcName, ref srcHtml, rule);
                }
                #endregion

                #region Replace relative links
                if (config.replaceRelativePaths)
                {
                    // Find all href / src attributes
                    foreach (Match match in pathSearch.Matches(currentHtmlBuilder.ToString()))
                    {
                        if (match.Groups.Count != 2)
                        {
                            Program.Error("Link Match " + match.Value + " had " + match.Groups.Count + " instead of 2 groups!", 0);
                        }
                        else
                        {
                            // Group 0 is the whole attribute text such as href="css/site.css",
                            // group 1 only the quoted value.
                            string fullString = match.Groups[0].Value;
                            string path = match.Groups[1].Value.Trim(new char[] { '\'', '"', ' ', '\t', '\n' });


                            path = filterPathRegex.Replace(path, "");
                            if (!string.IsNullOrEmpty(path))
                            {
                                // Links starting with http, mailto:, '/' or '\' and rooted paths
                                // are left as they are.
                                bool isLocal = PathUtility.IsLocalPath(path);
                                bool isRelative = isLocal && PathUtility.IsRelativePath(path);
                                if (isLocal && isRelative)
                                {
                                    // Example: page 'blog\post.html' and link 'css/site.css' give
                                    // '../css/site.css'; on the root page 'index.html' the link
                                    // stays 'css/site.css'.
                                    string relativePath = PathUtility.MakePathRelative(srcName, path);
                                    string replacementString = fullString.Replace(path, relativePath);
                                    // Every occurrence of the same attribute text is replaced at
                                    // once, including text that came in through rules, since the
                                    // scan runs on the merged page.
                                    currentHtmlBuilder.Replace(fullString, replacementString);
                                }
                            }

                        }
                    }
                }
                #endregion

                #region Save to buildDir
                string fullPath = buildDir.FullName + (Path.DirectorySeparatorChar) + srcName;
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                using (StreamWriter writer = System.IO.File.CreateText(fullPath))
                {
                    writer.Write(currentHtmlBuilder.ToString());
                }
                #endregion
            }
            #endregion

            staticContent.Clear();
            Program.Debug("SUCCESS!");
            Program.Debug("=====================================");
        }

        /// <summary>
        /// Applies one rule to the page being built. When the value names an .html file or
        /// $CURPAGE, optionally followed by '%' and a section name, it becomes that file's text or
        /// the page's source. A section name cuts this down to the text between matching START and
        /// END comments. A key starting with '%' then replaces the comment '&lt;!--key--&gt;'; any
        /// other key is replaced as plain text.
        /// </summary>
        private void ApplyReplacementRule(ref StringBuilder htmlBuilder, ref string srcPath, ref string srcHtml, Rule rule)
        {
            string replacementKey = rule.key;
            string replacementValue = rule.value;
            string subsectionKeyString = replacementKey;
            if (replacementValue.EndsWith(".html") || replacementValue.Contains(".html%") || replacementValue.EndsWith(curPageID) || replacementValue.Contains(curPageID + "%"))
            {
                #region Load file value
                if (replacementValue.Contains("%"))
                {
                    // Example: 'parts/nav.html%MENU' gives the file 'parts/nav.html' and section
                    // '%MENU'; anything after a second '%' is ignored.
                    string[] valueParts = replacementValue.Split(new char[] { '%' });
                    if (valueParts.Length == 0)
                    {
                        Program.Error("Replacement Rule '" + replacementKey + "::" + replacementValue + "' has corrupted key override modifier '%'!", 0);
                        replacementValue = replacementValue.TrimEnd(new char[] { '%' });
                    }
                    else if (valueParts.Length >= 2)
                    {
                        replacementValue = valueParts[0];
                        subsectionKeyString = "%" + valueParts[1];
                    }
                }


                if (replacementValue == curPageID)
                {
                    replacementValue = srcHtml;
                }
                else
                {
                    // basePath ends with a separator, so file values are paths relative to the
                    // working folder, such as 'parts/nav.html'.
                    string fullPath = basePath + replacementValue;
                    FileInfo fileFound;
                    // Check if referenced file is already in RAM
                    if (staticContent.ContainsKey(fullPath))
                    {
                        // Found in RAM
                        replacementValue = staticContent[fullPath];
                    }
                    else
                    {
                        // Not Found Yet --> Locate on HDD
                        fileFound = new FileInfo(fullPath);
                        if (fileFound != null && fileFound.Exists)
                        {
                            using (StreamReader reader = fileFound.OpenText())
                            {
                                replacementValue = reader.ReadToEnd();
                            }
                            staticContent.Add(fullPath, replacementValue);
                        }
                        else
                        {
                            // Error waits for Enter, then the rule is skipped and the frame text
                            // it targets stays unchanged.
                            Program.Error("Could not load replacement value '" + replacementValue + "' as '" + fullPath + "' does not exist!", 0);
                            return;
                        }
                    }
                }



                // Also taken when no '%' section was given but the key starts with '%'. The key
                // then names the section, so a rule '%BODY'::'$CURPAGE' inserts only the page text
                // between '<!--START%BODY-->' and '<!--END%BODY-->'.
                if (subsectionKeyString.StartsWith("%"))
                {
                    string startQuery = "<!--START" + subsectionKeyString + "-->";
                    string endQuery = "<!--END" + subsectionKeyString + "-->";
                    int index = replacementValue.IndexOf(startQuery, 0);
                    // A missing start marker skips the whole rule, leaving the placeholder in the
                    // page.
                    if (index < 0 || index >= replacementValue.Length)
                    {
                        return; // Nothing found, so skip
                    }
                    index += startQuery.Length;
                    int lastIndex = replacementValue.IndexOf(endQuery, index);
                    if (lastIndex < 0 || lastIndex >= replacementValue.Length)
                    {
                        lastIndex = replacementValue.Length; // No End Tag found, so include the rest of the value
                    }
                    replacementValue = replacementValue.Substring(index, lastIndex - index);
                }
                #endregion
            }

            if (replacementKey.StartsWith("%"))
            {
                htmlBuilder.Replace("<!--" + replacementKey + "-->", replacementValue);
            }
            else
            {
                // $CURPAGE in the key or value is replaced by the page path in both '/' and '\'
                // forms, so either separator style in the frame matches; a page without a folder
                // has one form, replaced once.
                if (replacementKey.Contains(curPageID) || replacementValue.Contains(curPageID))
                {
                    string wpath = srcPath.Replace('\\', '/');
                    string spath = srcPath.Replace('/', '\\');
                    htmlBuilder.Replace(replacementKey.Replace(curPageID, wpath), replacementValue.Replace(curPageID, wpath));
                    if (spath != wpath)
                    {
                        htmlBuilder.Replace(replacementKey.Replace(curPageID, spath), replacementValue.Replace(curPageID, spath));
                    }
                }
                else
                {
                    htmlBuilder.Replace(replacementKey, replacementValue);
                }
            }
        }
    }
}
