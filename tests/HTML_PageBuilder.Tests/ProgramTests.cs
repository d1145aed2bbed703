/*
 * Launches the compiled tool as its own process and checks the files it writes and the text it
 * prints. Most tests run it in a copy of the example site; the error test uses an empty temp
 * folder. Start runs it either through script, which gives its keyboard polling a terminal, or
 * directly under dotnet, and gathers stdout and stderr into one shared buffer. Tests poll that
 * buffer and the build folder with WaitFor and count finished builds with Builds. Normal runs end
 * by sending Escape, which must give exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace HTML_PageBuilder.Tests
{
    /// <summary>
    /// Runs the built program as a user does, in a temp site folder. The main loop polls the
    /// keyboard, so it runs under script(1), which gives it a terminal; Escape goes in on stdin.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The tool's assembly is looked up beside the test binaries.
        /// </summary>
        private static readonly string dllPath = Path.Combine(AppContext.BaseDirectory, "HTML_PageBuilder.dll");

        private class Run
        {
            public Process process;
            public StringBuilder output = new StringBuilder();

            /// <summary>
            /// Reads under the same lock the handlers take, since they append from other threads.
            /// </summary>
            public string Output { get { lock (output) { return output.ToString(); } } }
        }

        private static Run Start(string siteDir, bool terminal)
        {
            ProcessStartInfo info = new ProcessStartInfo(terminal ? "script" : "dotnet")
            {
                WorkingDirectory = siteDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            if (terminal)
            {
                // -q suppresses script's own banner, -e passes on the child's exit code, -c gives
                // the command; /dev/null as the log file keeps a typescript from being written.
                info.ArgumentList.Add("-qec");
                info.ArgumentList.Add("dotnet \"" + dllPath + "\"");
                info.ArgumentList.Add("/dev/null");
            }
            else
            {
                info.ArgumentList.Add(dllPath);
            }

            Run run = new Run();
            run.process = new Process { StartInfo = info };
            // One handler serves both streams, so all text lands in one buffer in arrival order;
            // the lock keeps the two readers from appending at once.
            DataReceivedEventHandler append = (sender, e) => { lock (run.output) { run.output.AppendLine(e.Data); } };
            run.process.OutputDataReceived += append;
            run.process.ErrorDataReceived += append;
            run.process.Start();
            // Asynchronous reading must begin after Start; draining both pipes keeps the child
            // from blocking on a full buffer.
            run.process.BeginOutputReadLine();
            run.process.BeginErrorReadLine();
            return run;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 30 seconds, rechecking every 100 ms.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Finished builds: each starts with INITIATING BUILD! and ends with SUCCESS!.
        /// </summary>
        private static int Builds(Run run)
        {
            // Splitting on the start marker gives one piece before the first build and one per
            // build begun. If the last piece holds SUCCESS! every build has finished; otherwise
            // the last build is still running. E.g. two markers with SUCCESS! only after the first
            // give 3 pieces and a count of 1; no marker gives 1 piece and 0.
            string[] parts = run.Output.Split("INITIATING BUILD!");
            return parts[parts.Length - 1].Contains("SUCCESS!") ? parts.Length - 1 : parts.Length - 2;
        }

        private static void Escape(Run run)
        {
            // Sends the Escape character, which the tool takes as its stop key.
            run.process.StandardInput.Write("\x1b");
            run.process.StandardInput.Flush();
            Assert.True(run.process.WaitForExit(30000), "Escape did not end the tool:\n" + run.Output);
            // The untimed wait also lets the asynchronous output handlers finish, so Output is
            // complete before the exit code is checked.
            run.process.WaitForExit();
            Assert.Equal(0, run.process.ExitCode);
        }

        private static string CopyExample()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs from the test output folder to the first ancestor holding the example site.
            // The trailing '/' is trimmed first; otherwise GetDirectoryName would only strip it
            // and return the same folder.
            while (!Directory.Exists(Path.Combine(dir, "example")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            string site = Directory.CreateTempSubdirectory("pagebuilder-site").FullName;
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "example"), "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(Path.Combine(dir, "example"), file);
                // Existing build output is left out, so BUILD is filled only by this run.
                if (!relative.StartsWith("BUILD"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, relative)));
                    File.Copy(file, Path.Combine(site, relative));
                }
            }
            return site;
        }

        [Fact]
        public void BuildsTheExampleSite()
        {
            string site = CopyExample();
            Run run = Start(site, true);
            WaitFor(() => Builds(run) >= 1, "the first build");
            Escape(run);

            // Exactly the two source pages come out; sorting makes the comparison independent of
            // file system order.
            Assert.Equal(new[] { "blog/post.html", "index.html" },
                Directory.GetFiles(Path.Combine(site, "BUILD"), "*", SearchOption.AllDirectories)
                    .Select(file => Path.GetRelativePath(Path.Combine(site, "BUILD"), file)).OrderBy(file => file));

            string index = File.ReadAllText(Path.Combine(site, "BUILD/index.html"));
            Assert.StartsWith("<!DOCTYPE html>", index);
            Assert.Contains("<title>My Site</title>", index);
            // The link to the current page becomes an empty href with class current.
            Assert.Contains("<header><a href=\"\" class=\"current\">Home</a> <a href=\"blog/post.html\">Blog</a></header>", index);
            Assert.Contains("<h1>Welcome</h1>", index);
            Assert.Contains("href=\"css/site.css\"", index);

            string post = File.ReadAllText(Path.Combine(site, "BUILD/blog/post.html"));
            Assert.Contains("<h1>First post</h1>", post);
            Assert.Contains("href=\"../css/site.css\"", post);
            // From blog/post.html the Home link is made relative as ..\index.html, keeping the
            // backslash.
            Assert.Contains("<p>Pages: <a href=\"..\\index.html\">Home</a> <a href=\"\" class=\"current\">Blog</a></p>", post);
            Assert.Contains("<footer><!--START%nav-->", post);
        }

        [Fact]
        public void WatchesAndRebuildsUntilEscape()
        {
            string site = CopyExample();
            Run run = Start(site, true);
            string index = Path.Combine(site, "BUILD/index.html");
            WaitFor(() => Builds(run) >= 1, "the first build");

            DateTime written = File.GetLastWriteTimeUtc(index);
            string output = run.Output;
            // Two idle seconds must leave both the output file and the log unchanged, so nothing
            // rebuilds without a change.
            Thread.Sleep(2000);
            Assert.Equal(written, File.GetLastWriteTimeUtc(index));
            Assert.Equal(output, run.Output);

            // Each step edits the source or config and waits for the output to follow: an edited
            // page, a rename, a delete whose output must vanish, and a retitled config that must
            // be re-read.
            File.AppendAllText(Path.Combine(site, "SOURCE/index.html"), "<p>Saved</p>");
            WaitFor(() => File.ReadAllText(index).Contains("<p>Saved</p>"), "the saved page");

            File.Move(Path.Combine(site, "SOURCE/blog/post.html"), Path.Combine(site, "SOURCE/blog/moved.html"));
            WaitFor(() => File.Exists(Path.Combine(site, "BUILD/blog/moved.html")) && !File.Exists(Path.Combine(site, "BUILD/blog/post.html")), "the renamed page");

            File.Delete(Path.Combine(site, "SOURCE/blog/moved.html"));
            WaitFor(() => !File.Exists(Path.Combine(site, "BUILD/blog/moved.html")), "the deleted page's output to go");

            File.WriteAllText(Path.Combine(site, "config.txt"), File.ReadAllText(Path.Combine(site, "config.txt")).Replace("My Site", "New Title"));
            WaitFor(() => File.ReadAllText(index).Contains("<title>New Title</title>"), "the re-read config");

            Escape(run);
        }

        [Fact]
        public void StartUpErrorsShutDown()
        {
            // The first pass in the empty folder expects the missing-config error; the config
            // written at the loop's end points at an absent folder for the second pass.
            string site = Directory.CreateTempSubdirectory("pagebuilder-error").FullName;
            foreach (string expected in new[] { "Error: Config.txt could not be found!", "Error: Source Folder '" + site + "/nothere/' not found!" })
            {
                // No terminal here: after a startup error the tool waits for Enter, which the
                // newline supplies.
                Run run = Start(site, false);
                run.process.StandardInput.Write("\n");
                run.process.StandardInput.Flush();
                Assert.True(run.process.WaitForExit(30000));
                run.process.WaitForExit();

                // The message must be followed directly by the shutdown prompt, with no crash and
                // exit code 1.
                Assert.Contains(expected + Environment.NewLine + "Press enter to shut down!", run.Output);
                Assert.DoesNotContain("Unhandled exception", run.Output);
                Assert.Equal(1, run.process.ExitCode);
                File.WriteAllText(Path.Combine(site, "config.txt"), "source::nothere/\n");
            }
        }
    }
}
