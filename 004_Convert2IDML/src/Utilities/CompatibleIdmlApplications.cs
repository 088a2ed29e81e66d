/*
 * Finds which of a set of publishing applications are installed on this machine, in three separate
 * ways. GetIdmlCompatibleApplicationList reads executable names from the settings object given to
 * the constructor. It looks each name up under the registry's App Paths key, and turns the three
 * names it recognizes into ApplicationUsedToOpen entries marked available or not.
 * FindCompatibleApps instead checks a fixed table of install paths on the drive that holds Program
 * Files, a root worked out once in the constructor. FindCompatibleApps_V2 builds its result from
 * CompatibleAppHelper.
 */
using Convert2IDML.Entities;
using Convert2IDML.Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Convert2IDML.Utilities
{
    public class CompatibleIdmlApplications
    {
        private List<CompatibleApplications> _compatibleApps;
        /// <summary>
        /// Root of the drive holding Program Files, with its trailing separator, for example C:\.
        /// FindCompatibleApps puts it directly in front of each relative path, so the separator is
        /// what joins the two.
        /// </summary>
        private string _driveLetterForCompatibleApps;
        /// <summary>
        /// Source of the executable names for GetIdmlCompatibleApplicationList. Its
        /// CompatibleApplications sequence is read on every call rather than at construction.
        /// </summary>
        private xxCaldenixSE _applicationSettings;
        /// <summary>
        /// Replaced by each call to GetIdmlCompatibleApplicationList, so a later call does not
        /// repeat the results of earlier calls.
        /// </summary>
        private List<ApplicationUsedToOpen> _listOfIdmlCompatibleApplications = new List<ApplicationUsedToOpen>();

        public CompatibleIdmlApplications(xxCaldenixSE applicationSettings) 
        {
            _applicationSettings = applicationSettings;
            // FileInfo is used only for FullName, which makes the ProgramFiles value absolute. The
            // variable must be set, since a null path makes the FileInfo constructor throw.
            FileInfo pfDirectoryInfo = new FileInfo(Environment.GetEnvironmentVariable("ProgramFiles"));
            // Path.GetPathRoot keeps only the root: C:\Program Files yields C:\. Every table path
            // in FindCompatibleApps, the program files (x86) ones included, is then looked for on
            // that same drive.
            _driveLetterForCompatibleApps = Path.GetPathRoot(pfDirectoryInfo.FullName);
        }

        /// <summary>
        /// Each configured name maps to at most one entry, in settings order. A name listed twice
        /// yields two entries. A name matching none of the three recognized ones yields nothing but
        /// still costs a registry lookup. The returned list is also the one kept in the field, so
        /// the caller holds that object until the next call replaces it.
        /// </summary>
        public List<ApplicationUsedToOpen> GetIdmlCompatibleApplicationList() 
        {
            _listOfIdmlCompatibleApplications = new List<ApplicationUsedToOpen>();
            foreach (var compatibleApplication in _applicationSettings.CompatibleApplications)
            {
                var idmlApp = IdmlCompatibleApplicationsAvailable(compatibleApplication);
                _listOfIdmlCompatibleApplications.AddRange(idmlApp);
            }

            return _listOfIdmlCompatibleApplications;
        }

        /// <summary>
        /// Returns a list with zero or one entry for one executable name. The name must equal one
        /// of three literals under ordinal, case-sensitive equality: Indesign.exe matches the first
        /// branch, while INDESIGN.EXE matches none. Each branch fills the same fields: a fixed icon
        /// path and product name, IsDefaultSystemApp true, the name as given, and the registry
        /// path.
        /// </summary>
        private List<ApplicationUsedToOpen> IdmlCompatibleApplicationsAvailable(string applicationExeName)
        {
            var idmlCompatibleImageApps = new List<ApplicationUsedToOpen>();

            // The lookup runs before the name is tested, so every matching branch shares its
            // result. Null means the name has no App Paths entry or that entry has no default
            // value.
            var compatibleApp = FindFullPathFileNameForExecutable(applicationExeName);

            if (applicationExeName == "Indesign.exe")
            {
                var adobeInDesignApp = new ApplicationUsedToOpen();

                adobeInDesignApp.ImageName = "/Assets/Images/AdobeInDesignIcon.png";
                adobeInDesignApp.IsDefaultSystemApp = true;
                adobeInDesignApp.ApplicationProductName = "Adobe InDesign 2021";
                adobeInDesignApp.ApplicationExeFileName = applicationExeName;
                adobeInDesignApp.ApplicationPathFileName = compatibleApp;
                // Available means only that the registry returned a path. Whether a file exists at
                // that path is not checked here.
                adobeInDesignApp.IsAvailable = compatibleApp != null;
                idmlCompatibleImageApps.Add(adobeInDesignApp);
            }

            if (applicationExeName == "Publisher.exe")
            {
                var publisherApp = new ApplicationUsedToOpen();

                publisherApp.ImageName = "/Assets/Images/AffinityPublisherIcon.png";
                publisherApp.IsDefaultSystemApp = true;
                publisherApp.ApplicationProductName = "Affinity Publisher";
                publisherApp.ApplicationExeFileName = applicationExeName;
                publisherApp.ApplicationPathFileName = compatibleApp;
                publisherApp.IsAvailable = compatibleApp != null;
                idmlCompatibleImageApps.Add(publisherApp);
            }

            // Only this one Quark executable name is recognized here. Other names fall through
            // every branch and produce no entry.
            if(applicationExeName == "QuarkXPress 2020.exe")
            {
                var quarkXPressApp = new ApplicationUsedToOpen();

                quarkXPressApp.ImageName = "/Assets/Images/QuarkXPressIcon.png";
                quarkXPressApp.IsDefaultSystemApp = true;
                quarkXPressApp.ApplicationProductName = "QuarkXPress 2020";
                quarkXPressApp.ApplicationExeFileName = applicationExeName;
                quarkXPressApp.ApplicationPathFileName = compatibleApp;
                quarkXPressApp.IsAvailable = compatibleApp != null;
                idmlCompatibleImageApps.Add(quarkXPressApp);
            }

            // The list is empty when no branch matched, and AddRange in the caller then adds
            // nothing.
            return idmlCompatibleImageApps;
        }

        /// <summary>
        /// Reads the default value of HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App
        /// Paths\&lt;name&gt;, where Windows registers an executable's full path. Returns null when
        /// the subkey or its default value is missing.
        /// </summary>
        private string FindFullPathFileNameForExecutable(string applicationExeName)
        {
            // Registry64 asks for the 64-bit view of HKEY_LOCAL_MACHINE. A 32-bit process
            // therefore reads the same App Paths entries as a 64-bit one instead of the redirected
            // copy.
            using (RegistryKey key = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // OpenSubKey returns null rather than throwing when the key is absent. Both keys
                // are in using blocks, so their handles are released on the return from inside
                // them.
                using (RegistryKey subkey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + applicationExeName))
                {
                    // The null-conditional call turns a missing subkey into null. GetValue("")
                    // reads the unnamed default value and gives null when it is unset. The cast
                    // expects that value to be stored as a string.
                    return (string)subkey?.GetValue("");
                }
            }
        }

        /// <summary>
        /// Checks a fixed table of known install paths against the file system and sets
        /// IsOnCurrentMachine on each entry whose executable exists. The table is built inside the
        /// method, so every call returns a new list and nothing carries over between calls.
        /// </summary>
        public List<CompatibleApplications> FindCompatibleApps()
        {
            // Only PathWithExeNameNoDriveLetter takes part in the check below;
            // ApplicationExecutableName and PathOnlyNoDriveLetter are just carried along for
            // callers. Entries may share a path, as the two Affinity ones do, and then both get
            // the same result.
            var compatibleApplications = new List<CompatibleApplications>() 
            { 
                // Adobe InDesign CS4
            
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CS 4",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS4",
                    PathWithExeNameNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS4\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign CS6
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CS 6",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS6",
                    PathWithExeNameNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS6\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign CS5
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CS 5",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS5",
                    PathWithExeNameNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS5\InDesign.exe",
                    IsOnCurrentMachine = false
                },
                
                // Adobe InDesign 2020
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2020",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2020",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2020\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign 2021
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2021",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2021",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2021\InDesign.exe",
                    IsOnCurrentMachine = false
                },
                
                // Adobe InDesign 2022
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2022",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2022",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2022\InDesign.exe",
                    IsOnCurrentMachine = false
                },
                
                // Adobe InDesign 2023
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2023",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2023",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2023\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign 2024
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2024",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2024",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2024\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign 2025
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2025",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2025",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2025\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign 2026
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2026",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2026",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2026\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Adobe InDesign 2027
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign 2027",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign 2027",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign 2027\InDesign.exe",
                    IsOnCurrentMachine = false
                },
                
                // 64 bit CC Version

                
                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC(64 bit)",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC(64 bit)",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC(64 bit)\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC 2014",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2014",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2014\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC 2015",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2015",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2015\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC 2017",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2017",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2017\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC 2018",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2018",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2018\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC 2019",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2019",
                    PathWithExeNameNoDriveLetter = @"program files\Adobe\Adobe InDesign CC 2019\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // 32 bit CC Version

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CC",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CC",
                    PathWithExeNameNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CC\InDesign.exe",
                    IsOnCurrentMachine = false
                },

                // Older 32 bit

                new CompatibleApplications()
                {
                    ApplicationName = "Adobe InDesign CS 5.5",
                    ApplicationExecutableName = "InDesign.exe",
                    PathOnlyNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS5.5",
                    PathWithExeNameNoDriveLetter = @"program files (x86)\Adobe\Adobe InDesign CS5.5\InDesign.exe",
                    IsOnCurrentMachine = false
                },
                
                // Affinity Publisher
               
                new CompatibleApplications()
                {
                    ApplicationName = "Affinity",
                    ApplicationExecutableName = "Publisher.exe",
                    PathOnlyNoDriveLetter = @"program files\Affinity\Publisher",
                    PathWithExeNameNoDriveLetter = @"program files\Affinity\Publisher\Publisher.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "Affinity",
                    ApplicationExecutableName = "Publisher.exe",
                    PathOnlyNoDriveLetter = @"program files\Affinity\Publisher",
                    PathWithExeNameNoDriveLetter = @"program files\Affinity\Publisher\Publisher.exe",
                    IsOnCurrentMachine = false
                },

                 // Quark

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2018",
                    ApplicationExecutableName = "QuarkXPress 2018.exe",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2018",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2018\QuarkXPress 2018.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2019",
                    ApplicationExecutableName = "QuarkXPress 2019.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2019",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2019\QuarkXPress 2019.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2020",
                    ApplicationExecutableName = "QuarkXPress 2020.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2020",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2020\QuarkXPress 2020.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2021",
                    ApplicationExecutableName = "QuarkXPress 2021.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2021",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2021\QuarkXPress 2021.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2022",
                    ApplicationExecutableName = "QuarkXPress 2022.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2022",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2022\QuarkXPress 2022.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2023",
                    ApplicationExecutableName = "QuarkXPress 2023.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2023",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2023\QuarkXPress 2023.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2025",
                    ApplicationExecutableName = "QuarkXPress 2025.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2025",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2025\QuarkXPress 2025.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2026",
                    ApplicationExecutableName = "QuarkXPress 2026.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2026",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2026\QuarkXPress 2026.exe",
                    IsOnCurrentMachine = false
                },

                new CompatibleApplications()
                {
                    ApplicationName = "QuarkXPress 2027",
                    ApplicationExecutableName = "QuarkXPress 2027.exe ",
                    PathOnlyNoDriveLetter = @"program files\Quark\QuarkXPress 2027",
                    PathWithExeNameNoDriveLetter = @"program files\Quark\QuarkXPress 2027\QuarkXPress 2027.exe",
                    IsOnCurrentMachine = false
                },
                


            };


            foreach(var application in compatibleApplications)
            {
                // Plain concatenation joins the root and the relative path. With root C:\ the
                // first entry becomes C:\program files (x86)\Adobe\Adobe InDesign
                // CS4\InDesign.exe, and because Windows file names ignore case the lower-case
                // folder still matches. File.Exists returns false rather than throwing for a
                // missing or inaccessible path.
                if(File.Exists(_driveLetterForCompatibleApps + application.PathWithExeNameNoDriveLetter))
                {
                    application.IsOnCurrentMachine = true;
                }
            }

            return compatibleApplications;
            
        }

        /// <summary>
        /// Builds the same result type from CompatibleAppHelper.FindInstalled instead of a fixed
        /// table, and marks every entry it yields as present. Here ApplicationExecutableName holds
        /// the full path reported for the app, not a bare file name as in FindCompatibleApps.
        /// </summary>
        public List<CompatibleApplications> FindCompatibleApps_V2()
        {
            var apps = new List<CompatibleApplications>();

            var compatibleAppHelper = new CompatibleAppHelper();
            foreach (var app in compatibleAppHelper.FindInstalled())
            {
                var compatApp = new CompatibleApplications();
                compatApp.ApplicationName = app.appDisplayName;
                compatApp.ApplicationExecutableName = app.fullPath;
                // Both relative-path fields get the literal text Deprecated instead of a path, so
                // joining them with a drive root gives no usable file name.
                compatApp.PathOnlyNoDriveLetter = "Deprecated";
                compatApp.PathWithExeNameNoDriveLetter = "Deprecated";
                compatApp.IsOnCurrentMachine = true;

                apps.Add(compatApp);
            }

            return apps;
        }
    } // end class

    
} // end namespace
