/*
 * Runs the builder as a console watcher over the working folder. Main reads config.txt, checks the
 * source folder, build folder and frame file, builds once, then loops until Escape is pressed. Two
 * FileSystemWatchers set the static rebuildFlag and reinitFlag from their own threads. The main
 * loop polls these flags: on reinit it rereads the configuration and recreates the watchers and
 * BuildEnvironment, and on rebuild it calls Build. Any nonzero code from setup ends the program
 * with that code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace HTML_PageBuilder
{
    public class Program
    {
        private static FileSystemWatcher sourceWatcher;
        private static FileSystemWatcher mainWatcher;

        private static string baseDirPath;
        private static DirectoryInfo baseDir;
        private static DirectoryInfo srcDir;
        private static DirectoryInfo buildDir;

        private static FileInfo configFile;
        private static FileInfo frameFile;

        private static Configuration config;
        private static BuildEnvironment buildEnv;

        public static int Main(string[] args)
        {
            Debug("HTML Page Builder Tool V1.0");
            Debug("(C) Sam Example 2017");
            Debug("=====================================");

            // Ends with a separator, so configured folder and file names can be appended directly.
            baseDirPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar;
            baseDir = new DirectoryInfo(baseDirPath);

            int result = ReadConfig();
            if (result != 0 || (result = UpdateBaseFolder()) != 0)
            {
                return result;
            }
            buildEnv = new BuildEnvironment(config, baseDirPath, srcDir, buildDir, frameFile);

            SetupWatchers();

            buildEnv.Build();

            // KeyAvailable is checked first so ReadKey never blocks the loop; any key other than
            // Escape is read and discarded.
            while (!Console.KeyAvailable || Console.ReadKey().Key != ConsoleKey.Escape)
            {
                // Checked before rebuildFlag, so a change in the working folder, which sets both
                // flags, rebuilds with the new environment in the same pass.
                if(reinitFlag)
                {
                    // The flag is cleared after the pause, so further events raised during it are
                    // folded into this reinit.
                    Thread.Sleep(rebuildTimeout);
                    reinitFlag = false;
                    Debug("Reinitiating!");
                    Debug("=====================================");
                    result = ReadConfig();
                    if (result != 0 || (result = UpdateBaseFolder()) != 0)
                    {
                        return result;
                    }
                    SetupWatchers();
                    // A new environment starts with an empty deletion list and cache.
                    buildEnv = new BuildEnvironment(config, baseDirPath, srcDir, buildDir, frameFile);
                }

                if(rebuildFlag)
                {
                    // A change raised while Build runs sets the flag again and causes one more
                    // build.
                    Thread.Sleep(rebuildTimeout);
                    rebuildFlag = false;
                    buildEnv.Build();
                }
            }

            return 0;
        }

        private static int ReadConfig()
        {
            // Only the working folder itself is searched, not its subfolders.
            configFile = baseDir.GetFiles("config.txt", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if(configFile == null || !configFile.Exists)
            {
                return Error("Config.txt could not be found!", 1);
            }

            using (FileStream fs = configFile.OpenRead())
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    config = Configuration.ReadConfig(reader);
                    if(config == null)
                    {
                        return Error("Failed to read config.txt", 1);
                    }
                }
            }

            return 0;
        }

        private static int UpdateBaseFolder()
        {
            #region BUILD and SOURCE folder
            Debug("Source folder expected at '" + baseDirPath + config.SourceFolder + "'!");
            Debug("Build folder expected at '" + baseDirPath + config.BuildFolder + "'!");

            // Without a trailing separator, so FullName plus one separator is where relative page
            // names start.
            srcDir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(baseDirPath + config.SourceFolder));
            if (srcDir == null || !srcDir.Exists)
            {
                return Error("Source Folder '" + baseDirPath + config.SourceFolder + "' not found!", 1);
            }

            // A missing build folder is created rather than treated as an error.
            buildDir = new DirectoryInfo(baseDirPath + config.BuildFolder);
            if (buildDir == null || !buildDir.Exists)
            {
                buildDir = Directory.CreateDirectory(baseDirPath + config.BuildFolder);
            }
            #endregion

            #region Frame.html
            Debug("Frame.html expected at '" + baseDirPath + config.FrameFile + "'!");
            // The frame file is looked up in the working folder only, by the configured name.
            frameFile = baseDir.GetFiles(config.FrameFile, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (frameFile == null || !frameFile.Exists)
            {
                return Error("Frame File '" + baseDir.FullName + config.FrameFile + "' not found!", 1);
            }
            Debug("File and Folder locations validated!");
            Debug("=====================================");
            #endregion

            return 0;
        }

        private static int SetupWatchers()
        {
            // Old watchers are disposed before new ones are made, so events from a previous
            // configuration's folders stop.
            if(mainWatcher != null)
            {
                mainWatcher.Dispose();
            }

            if(sourceWatcher != null)
            {
                sourceWatcher.Dispose();
            }

            // Watches only the working folder's direct entries, such as config.txt, the frame and
            // rule value files stored directly there.
            mainWatcher = new FileSystemWatcher(baseDirPath);

            mainWatcher.IncludeSubdirectories = false; // Non-Recursive
            mainWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

            mainWatcher.Changed += new FileSystemEventHandler(BaseFolderChanged);
            mainWatcher.Created += new FileSystemEventHandler(BaseFolderChanged);
            mainWatcher.Deleted += new FileSystemEventHandler(BaseFolderChanged);
            mainWatcher.Renamed += new RenamedEventHandler(BaseFolderChanged);

            mainWatcher.EnableRaisingEvents = true;


            // Watches every .html file in the source tree, including subfolders.
            sourceWatcher = new FileSystemWatcher(srcDir.FullName, "*.html");

            sourceWatcher.IncludeSubdirectories = true; // Recursive
            sourceWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

            sourceWatcher.Changed += new FileSystemEventHandler(SourceFolderChanged);
            sourceWatcher.Created += new FileSystemEventHandler(SourceFolderChanged);
            sourceWatcher.Deleted += new FileSystemEventHandler(SourceFolderChanged);
            sourceWatcher.Renamed += new RenamedEventHandler(SourceFolderChanged);

            sourceWatcher.EnableRaisingEvents = true;


            return 0;
        }

        private static bool rebuildFlag = false;
        private static bool reinitFlag = false;
        private static int rebuildTimeout = 100; // In Milliseconds

        /// <summary>
        /// Runs on a watcher thread. A rename registers the old-named output as deleted.
        /// </summary>
        public static void SourceFolderChanged(Object source, FileSystemEventArgs e)
        {
            Debug("Source File '" + e.FullPath + "' " + e.ChangeType);
            if (e.ChangeType == WatcherChangeTypes.Deleted || e.ChangeType == WatcherChangeTypes.Renamed)
            {
                string deletedPath = e is RenamedEventArgs renamed ? renamed.OldFullPath : e.FullPath;
                // The relative path matches the output name Build writes under the build folder,
                // so the stale page is removed on the next build.
                buildEnv.RegisterDeletedSourceFile(deletedPath.Substring(srcDir.FullName.Length+1));
            }
            rebuildFlag = true;
        }

        public static void BaseFolderChanged(Object source, FileSystemEventArgs e)
        {
            string changedPath = e.FullPath.TrimEnd('/', '\\');
            // Build writes into the build folder and the source watcher covers the source folder,
            // so events for entries whose path ends with either folder name are ignored; for
            // 'BUILD/' that is any path ending in 'BUILD'.
            if(changedPath.EndsWith(config.BuildFolder.TrimEnd('/', '\\')) || changedPath.EndsWith(config.SourceFolder.TrimEnd('/', '\\')))
            {
                return; // Ignore build process & source folder
            }
            Debug("Base File '" + e.FullPath + "' " + e.ChangeType);
            rebuildFlag = true;
            // Any other change may alter the configuration, frame or included files, so both a
            // reread and a rebuild are requested.
            reinitFlag = true;
        }

        internal static void Debug(string message)
        {
            if(debugEnabled)
            {
                Console.WriteLine(message);
            }
        }

        internal static void Message(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Blocks the calling thread until Enter is pressed and returns type as the exit code; 0
        /// means continue, and any other value is shown as a shut-down.
        /// </summary>
        internal static int Error(string error, int type)
        {
            Console.WriteLine("Error: " + error);
            Console.WriteLine("Press enter to " + (type == 0 ? "continue" : "shut down") + "!");
            Console.ReadLine();
            return type;
        }

        private static bool debugEnabled = true;
    }
}
