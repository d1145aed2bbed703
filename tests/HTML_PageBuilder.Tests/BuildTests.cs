/*
 * Runs one in-process build over a throwaway site to check config parsing, replacement rules, link
 * rewriting and the path helpers. Each test passes Build a config text and path/content pairs.
 * Build writes them into a fresh temp folder, captures the console, reads the config and runs
 * BuildEnvironment. The test then inspects the build folder and the captured messages. xUnit makes
 * a new instance per test, so each test gets its own folder and console buffer.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace HTML_PageBuilder.Tests
{
    /// <summary>
    /// Reads a config.txt with Configuration.ReadConfig and builds temp folders with
    /// BuildEnvironment.Build, joined as Program joins them.
    /// </summary>
    public class BuildTests
    {
        /// <summary>
        /// Ends in '/' so paths are joined by plain concatenation, e.g. site + "BUILD/a.html".
        /// </summary>
        private string site = Directory.CreateTempSubdirectory("pagebuilder-build").FullName + "/";
        private StringWriter console = new StringWriter();

        /// <summary>
        /// The files array alternates path and content, so it must have an even length; the parsed
        /// config is returned for assertions.
        /// </summary>
        private Configuration Build(string configText, params string[] files)
        {
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(site + files[i]));
                File.WriteAllText(site + files[i], files[i + 1]);
            }
            File.WriteAllText(site + "config.txt", configText);

            // Output is redirected before the config is read so parse errors land in the buffer;
            // the empty reader makes any stdin read return end of input at once.
            Console.SetOut(console);
            Console.SetIn(new StringReader(""));
            Configuration config;
            using (StreamReader reader = new StreamReader(site + "config.txt"))
            {
                config = Configuration.ReadConfig(reader);
            }
            // Drops the trailing separator from the folder value, e.g. 'Pages/' becomes 'Pages'.
            DirectoryInfo srcDir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(site + config.SourceFolder));
            DirectoryInfo buildDir = Directory.CreateDirectory(site + config.BuildFolder);
            new BuildEnvironment(config, site, srcDir, buildDir, new FileInfo(site + config.FrameFile)).Build();
            return config;
        }

        [Fact]
        public void AppliesReplacementRules()
        {
            // A $CURPAGE value inserts the page content and a file name inserts the whole file.
            // file%name inserts only the text after <!--START%name-->, ending at <!--END%name-->,
            // or at the end of the file for %two, which has no end marker.
            Build("{\n" +
                  "<!--BODY-->::$CURPAGE\n" +
                  "<!--WHOLE-->::snip.html\n" +
                  "<!--ONE-->::snip.html%one\n" +
                  "<!--MISSING-->::gone.html\n" +
                  "<!--TWO-->::snip.html%two\n" +
                  "%one::snip.html\n" +
                  "<b>$CURPAGE</b>::<b>$CURPAGE</b> (here)\n" +
                  "Literal::Text\n" +
                  "}\n",
                  "frame.html", "<!--BODY-->|<!--WHOLE-->|<!--ONE-->|<!--TWO-->|<!--%one-->|<!--MISSING-->|Literal|<b>a.html</b><b>sub/b.html</b><b>sub\\b.html</b>",
                  "snip.html", "x<!--START%one-->First<!--END%one-->y<!--START%two-->Hello World",
                  "SOURCE/a.html", "Page A",
                  "SOURCE/sub/b.html", "Page B");

            // The missing file leaves its marker untouched and is reported; ' (here)' is added
            // only after the current page's own path.
            Assert.Equal("Page A|x<!--START%one-->First<!--END%one-->y<!--START%two-->Hello World|First|Hello World|First|<!--MISSING-->|Text|" +
                         "<b>a.html</b> (here)<b>sub/b.html</b><b>sub\\b.html</b>",
                         File.ReadAllText(site + "BUILD/a.html"));
            // For sub/b.html the page path matches with either separator, so both forms gain '
            // (here)'.
            Assert.EndsWith("|<b>a.html</b><b>sub/b.html</b> (here)<b>sub\\b.html</b> (here)",
                            File.ReadAllText(site + "BUILD/sub/b.html"));
            Assert.Contains("Error: Could not load replacement value 'gone.html' as '" + site + "gone.html' does not exist!", console.ToString());
        }

        [Fact]
        public void ReadsParameters()
        {
            // Labels match regardless of case; the unknown label and the line with two separators
            // are reported without stopping the build.
            Configuration config = Build("Source::Pages/\nBUILD::Out/\nrelativepaths::false\ncolour::red\na::b::c\n",
                                         "frame.html", "<a href=\"css/x.css\"><!--B--></a>",
                                         "Pages/sub/p.html", "P");

            Assert.Equal("Pages/", config.SourceFolder);
            // With relativepaths false, css/x.css stays as written although the page is one folder
            // deep.
            Assert.Equal("<a href=\"css/x.css\"><!--B--></a>", File.ReadAllText(site + "Out/sub/p.html"));
            Assert.Contains("Invalid parameter colour::red", console.ToString());
            Assert.Contains("Error: Parameter line is not of format 'label::value': 'a::b::c'!", console.ToString());
        }

        [Fact]
        public void RewritesRelativeLinks()
        {
            Build("",
                  "frame.html", "<a href=\"http://x.org/a\" href='mailto:a@b.c' src=\"/root.png\" data-src = 'img/p.png' href=\"css/s.css\" src=\"blog/other.html\">",
                  "SOURCE/blog/post.html", "");

            // Absolute, mailto and root-relative links are kept; the rest are made relative to
            // blog/post.html, so css/s.css gains '../' and blog/other.html becomes other.html,
            // even with spaces around '='.
            Assert.Equal("<a href=\"http://x.org/a\" href='mailto:a@b.c' src=\"/root.png\" data-src = '../img/p.png' href=\"../css/s.css\" src=\"other.html\">",
                         File.ReadAllText(site + "BUILD/blog/post.html"));
        }

        [Fact]
        public void MakesPathsRelativeToThePage()
        {
            // No folders are shared, so two '../' steps climb out of a/b.
            Assert.Equal("../../x/y.png", PathUtility.MakePathRelative("a/b/c.html", "x/y.png"));
            Assert.Equal("../y.png", PathUtility.MakePathRelative("a/b/c.html", "a/y.png"));
            // Backslash separators in the target are kept in the result.
            Assert.Equal("..\\css\\s.css", PathUtility.MakePathRelative("blog/post.html", "css\\s.css"));
            Assert.Equal("", PathUtility.MakePathRelative("blog/post.html", "blog/post.html"));
            Assert.True(PathUtility.IsPathValid("css/site.css"));
        }
    }
}
