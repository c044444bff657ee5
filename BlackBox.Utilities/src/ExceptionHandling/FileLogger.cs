/*
 * Writes error messages to a timestamped log file, one line per call. The constructor fixes the
 * file path once: a given directory is used as is, otherwise a per-application folder is derived
 * from where the executing assembly lives and created on the spot. Every Log call on the same
 * instance appends to that same file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BlackBox.Utilities.ExceptionHandling
{
    internal sealed class FileLogger : ILogger
    {
        /// <summary>
        /// Full file path, fixed at construction; the file name embeds the construction time to the
        /// millisecond, so loggers created at different moments write to different files.
        /// </summary>
        private readonly string path;

        private static string GetApplicationPath()
        {
            // CodeBase is a file URI, so converting it through Uri yields a local file-system path
            // to the executing assembly.
            return new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
        }

        private static bool IsOnRemovableDrive()
        {
            var fullPath = GetApplicationPath();
            var pathRoot = Path.GetPathRoot(fullPath);
            DriveInfo driveInfo = null;
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Matches the application's path root against each drive root, ignoring case; a
                // root that matches no drive, such as a network share path, leaves driveInfo null
                // and counts as not removable.
                if (string.Equals(pathRoot, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    driveInfo = drive;
                    break;
                }
            }

            return driveInfo != null && driveInfo.DriveType == DriveType.Removable;
        }

        /// <summary>
        /// Builds base\JalreFen\name, where base is the drive root for removable media and the
        /// Documents folder otherwise, and creates it if needed.
        /// </summary>
        private static string FindStandardLogPath()
        {
            // The log will be written to a different directory if the application lives on a USB stick.
            var baseDirectory = string.Empty;
            if (IsOnRemovableDrive())
            {
                baseDirectory = Path.GetPathRoot(GetApplicationPath());
            }
            else
            {
                baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            var applicationFilePath = GetApplicationPath();
            string intermediateDirectory = "JalreFen";
            var applicationFileName = Path.GetFileNameWithoutExtension(applicationFilePath);
            if (applicationFileName.ToUpper() == "BLACKBOX")
            {
                // The executable is named "BlackBox", so the log folder is named after the directory
                // that contains it instead.
                string applicationDirectory = Path.GetDirectoryName(applicationFilePath);
                applicationFileName = new DirectoryInfo(applicationDirectory).Name;
            }

            var intermediatePath = !string.IsNullOrEmpty(intermediateDirectory)
                                       ? Path.Combine(baseDirectory, intermediateDirectory)
                                       : baseDirectory;
            // For an executable at C:\Tools\BlackBox.exe on a fixed drive this yields
            // Documents\JalreFen\Tools.
            var fullPath = !string.IsNullOrEmpty(applicationFileName)
                               ? Path.Combine(intermediatePath, applicationFileName)
                               : intermediatePath;

            // Because this runs from the constructor, IO or permission errors here surface when
            // the logger is created, before anything is logged.
            if (!Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }

            return fullPath;
        }

        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter",
                         Justification = "The type parameter indicates which attribute we're looking for.")]
        private static T GetAttributeFromAssembly<T>() where T : Attribute
        {
            // Returns the first attribute of type T applied to the executing assembly, or null
            // when there is none.
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), inherit: false);
            if (attributes.Length == 0)
            {
                return default(T);
            }

            return attributes[0] as T;
        }

        public FileLogger(string logDirectory)
        {
            path = Path.Combine(!string.IsNullOrEmpty(logDirectory) ? logDirectory : FindStandardLogPath(),
                                string.Format(CultureInfo.InvariantCulture, "error-{0}.log",
                                              DateTimeOffset.Now.ToString("yyyy_MM_dd-THH_mm_ss_fff")));
        }

        public void Log(string message)
        {
            var directoryPath = Path.GetDirectoryName(path);
            // Checked again here because the folder may have been removed after construction, or
            // never created when a directory was passed in.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Append mode creates the file on first use and adds to it afterwards; the stream is
            // opened and disposed per call, so each entry is flushed before Log returns, and
            // FileShare.Read lets other readers open the log meanwhile.
            using (var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(output))
            {
                // Each line is the local time with its UTC offset, then " - ", then the message.
                string logEntry = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                                                DateTimeOffset.Now.ToString("dd/MM/yyyyTHH:mm:ss:fffffff zzz"),
                                                message);
                writer.WriteLine(logEntry);
            }
        }
    }
}
