/*
 * Checks a locally installed mod against a version listed in a remote XML file and, with the
 * user's consent, replaces the mod files with a downloaded archive. Main first checks that
 * Doukutsu.exe, Credits.txt and the data folder exist. It then reads the local version file and
 * the remote XML through one forward-only reader. Each branch reads that reader once, and the
 * branches that read it early end the process, so it is never read twice. UpdateMod downloads and
 * extracts the archive, backs up the current files, then deletes and replaces them with help from
 * CopyDirectory, and records the new version last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Xml;

namespace MaGCSL_updater
{
    class Program
    {
        /// <summary>
        /// Main does not use args; its outcome depends only on files in the current directory, the
        /// remote XML and the keys pressed.
        /// </summary>
        static void Main(string[] args)
        {
            const string versionPath = "http://mods.example/magcsl/magscl_version.xml";

            using XmlReader reader = XmlReader.Create(versionPath);

            // All three must exist to take the version-check path; if any one is missing, the else
            // branch offers a full reinstall instead.
            if ((System.IO.File.Exists("Doukutsu.exe") && System.IO.File.Exists("Credits.txt")) && System.IO.Directory.Exists("data"))
            {
                Console.WriteLine("Checking current version...");
                string oldVersion = "";
                try
                {
                    // This is the file UpdateMod writes at its end, and only its first line is
                    // used; a missing file, or an empty one whose lines[0] is out of range, lands
                    // in the catch.
                    string[] lines = System.IO.File.ReadAllLines("version");
                    oldVersion = lines[0];
                }
                catch
                {
                    Console.WriteLine("The version file has not been found, so a version check cannot be made. Do you want to update regardless Y/N? Canceling will close the window.");

                    bool quit = false;
                    // quit is never set in this loop, so keys other than Y and N are ignored. Both
                    // accepted keys leave through Environment.Exit, which keeps control from
                    // reaching the version comparison below with an empty oldVersion.
                    while (!quit)
                    {
                        ConsoleKeyInfo key = Console.ReadKey(true);

                        if (key.Key.ToString() == "Y")
                        {
                            string nVersion = "";

                            // Each version element overwrites nVersion, so the last one in the
                            // document wins; if none is found, UpdateMod still runs and writes an
                            // empty version file.
                            while (reader.Read())
                            {
                                if (reader.IsStartElement())
                                {
                                    switch (reader.Name)
                                    {
                                        case "version":

                                            // Read moves from the start tag to the next node,
                                            // which is taken to be the element's text.
                                            if (reader.Read())
                                            {
                                                nVersion = reader.Value.Trim();
                                                Console.WriteLine(string.Format("Version {0} found.", nVersion));
                                            }
                                            break;
                                    }

                                }
                            }
                            UpdateMod(nVersion);
                            Environment.Exit(0);
                        }
                        else if (key.Key.ToString() == "N")
                        {
                            Environment.Exit(0);
                        }
                    }
                }

                Console.WriteLine(string.Format("Version {0} found. Searching the last version online...", oldVersion));

                bool versionFound = false;
                string updateDescription = "";
                string newVersion = "";
                // Scans the whole remote document once; version and description each take the text
                // node after their start tag, and later elements overwrite earlier ones.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "version":

                                if (reader.Read())
                                {
                                    newVersion = reader.Value.Trim();
                                    Console.WriteLine(string.Format("Version {0} found.", newVersion));
                                    versionFound = true;
                                }
                                break;
                            case "description":

                                if (reader.Read())
                                {
                                    updateDescription = reader.Value.Trim();
                                }
                                break;
                        }
                    }
                }

                // If no version element was read, nothing more is printed and Main returns.
                if (versionFound)
                {
                    if (Convert.ToDouble(oldVersion, CultureInfo.InvariantCulture) >= Convert.ToDouble(newVersion, CultureInfo.InvariantCulture))
                    {
                        Console.WriteLine("No new update found, press any key to close this window.");
                        Console.ReadKey();
                    }
                    else if (Convert.ToDouble(oldVersion, CultureInfo.InvariantCulture) < Convert.ToDouble(newVersion, CultureInfo.InvariantCulture))
                    {
                        Console.WriteLine("A new version has been found, do you want to update Y/N? Canceling will close the window.");
                        Console.WriteLine(string.Format("Update log: {0}", updateDescription));

                        bool quit = false;
                        while (!quit)
                        {
                            ConsoleKeyInfo key = Console.ReadKey(true);

                            // Y installs and ends the loop, N ends it without changes, and any
                            // other key keeps it waiting.
                            if(key.Key.ToString() == "Y")
                            {
                                UpdateMod(newVersion);
                                quit = true;
                            }
                            else if(key.Key.ToString() == "N")
                            {
                                quit = true;
                            }
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Some mod files are missing, do you want to download a new version to restore them Y/N? Canceling will close the window.");

                bool quit = false;
                while (!quit)
                {
                    ConsoleKeyInfo key = Console.ReadKey(true);

                    if (key.Key.ToString() == "Y")
                    {
                        string nVersion = "";

                        // Same scan as the path for a missing version file: only the version is
                        // taken, and the process exits after installing.
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                switch (reader.Name)
                                {
                                    case "version":

                                        if (reader.Read())
                                        {
                                            nVersion = reader.Value.Trim();
                                            Console.WriteLine(string.Format("Version {0} found.", nVersion));
                                        }
                                        break;
                                }

                            }
                        }
                        UpdateMod(nVersion);
                        Environment.Exit(0);
                    }
                    else if (key.Key.ToString() == "N")
                    {
                        Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: backups are made before anything is deleted, so a failed
        /// delete can stop the update with exit code 1 while the old files remain in old_backup.
        /// The version argument reaches disk only after the new files are in place.
        /// </summary>
        public static void UpdateMod(string version)
        {
            Console.WriteLine("Downloading mod...");
            using (WebClient client = new WebClient())
            {
                // The archive is saved under a fixed temporary name in the current directory and
                // removed during cleanup.
                client.DownloadFile("http://mods.example/magcsl/MaGCSL%20Levels.zip", "dl.temp.zip");
            }
            Console.WriteLine("Extracting zip file...");
            // Extraction overwrites existing files; the later copy steps read from a MaGCSL Levels
            // folder, so the archive is expected to hold that top-level folder.
            ZipFile.ExtractToDirectory("dl.temp.zip", System.IO.Directory.GetCurrentDirectory(), true);

            Console.WriteLine("Backing up old data...");
            System.IO.Directory.CreateDirectory("old_backup");

            try
            {
                // CopyDirectory throws when data is absent; the catch reports it and moves on, so
                // restoring missing files still proceeds.
                CopyDirectory("data", "old_backup/data");
            }
            catch
            {
                Console.WriteLine("data folder not found.");
            }

            try
            {
                System.IO.File.Copy("Credits.txt", "old_backup/Credits.txt", true);
            }
            catch
            {
                Console.WriteLine("credits file not found.");
            }

            try
            {
                System.IO.File.Copy("Doukutsu.exe", "old_backup/Doukutsu.exe", true);
            }
            catch
            {
                Console.WriteLine("doukutsu.exe not found.");
            }

            Console.WriteLine("Updating...");

            try
            {
                // A missing data folder is expected when restoring and is ignored; any other
                // failure cancels the update.
                System.IO.Directory.Delete("data", true);
            }
            catch (DirectoryNotFoundException)
            {

            }
            catch
            {
                Console.WriteLine("data folder could not be deleted, the update has been canceled. The old files are in old_backup, press any key to close this window.");
                Console.ReadKey();
                Environment.Exit(1);
            }
            try
            {
                // File.Delete does not throw when the file is absent, so only a real failure, such
                // as a locked file, reaches the catch.
                System.IO.File.Delete("Credits.txt");
            }
            catch
            {
                Console.WriteLine("credits file could not be deleted, the update has been canceled. The old files are in old_backup, press any key to close this window.");
                Console.ReadKey();
                Environment.Exit(1);
            }
            try
            {
                System.IO.File.Delete("Doukutsu.exe");
            }
            catch
            {
                Console.WriteLine("doukutsu.exe could not be deleted, the update has been canceled. The old files are in old_backup, press any key to close this window.");
                Console.ReadKey();
                Environment.Exit(1);
            }

            // Copies without overwrite are enough here because the targets were deleted above.
            CopyDirectory("MaGCSL Levels/data", "data");
            System.IO.File.Copy("MaGCSL Levels/Credits.txt", "Credits.txt");
            System.IO.File.Copy("MaGCSL Levels/Doukutsu.exe", "Doukutsu.exe");

            // DoConfig.exe and the font are added only when absent, so existing copies are kept
            // rather than replaced.
            if (!System.IO.File.Exists("DoConfig.exe"))
            {
                Console.WriteLine("DoConfig not detected, adding...");
                System.IO.File.Copy("MaGCSL Levels/DoConfig.exe", "DoConfig.exe");
            }
            if (!System.IO.File.Exists("Anonymous Pro.ttf"))
            {
                Console.WriteLine("Font not detected, adding...");
                System.IO.File.Copy("MaGCSL Levels/Anonymous Pro.ttf", "Anonymous Pro.ttf");
            }

            Console.WriteLine("Cleaning up temporary files...");
            // The backup is deleted once the new files are in place, so it remains only when the
            // update stops before this point.
            System.IO.Directory.Delete("MaGCSL Levels", true);
            System.IO.Directory.Delete("old_backup", true);
            System.IO.File.Delete("dl.temp.zip");

            // Written last, this file is what Main reads as the current version on the next run.
            System.IO.File.WriteAllText("version", version);

            Console.WriteLine("Done! Press any key to continue");
            Console.ReadKey();
        }

        /// <summary>
        /// Copies a directory tree depth-first, overwriting files of the same name in the
        /// destination. Subdirectories are listed before the destination is created, so a
        /// destination placed directly inside the source is not copied into itself. A missing
        /// source makes GetDirectories throw DirectoryNotFoundException, which UpdateMod catches
        /// for the data folder.
        /// </summary>
        public static void CopyDirectory(string sourcedirectory, string destination)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourcedirectory);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destination);

            // Get the files in the source directory and copy to the destination directory
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string targetFilePath = Path.Combine(destination, file.Name);
                // The true argument lets a repeated copy into old_backup replace the files left by
                // an earlier run.
                file.CopyTo(targetFilePath, true);
            }

            // Recursively copy subdirectories
            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destination, subDir.Name);
                // Recursion ends at directories with no subdirectories; each level repeats the
                // create, copy files, recurse order.
                CopyDirectory(subDir.FullName, newDestinationDir);
            }
        }
    }
}
