/*
 * Guards launcher startup in two ways. TryAcquire takes a machine-wide named mutex so only one
 * instance runs. EnsureInstalledNotPortable refuses to run unless the executable sits in the
 * install folder under native or x86 Program Files. Allowed folders come from
 * CandidateInstallDirs, which both IsAllowedInstallDir (exact normalised path match) and
 * RequiredInstallDir (first candidate holding the exe) consult. Once the folder check passes, the
 * HKLM install path is compared and, where writable, realigned to the current folder. The mutex
 * stays in a static field until Release, so TryAcquire comes first and Release at shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyneRa
{
    internal static class AppGuard
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so an instance started
        /// in another logon session on the same machine also collides.
        /// </summary>
        private const string MutexName = "Global\\EvranoLauncher_SingleInstance";
        private const string RegKey = @"Software\Evrano-Launcher";
        private const string RegValue = "InstallPath";
        private const string AppName = "Evrano-Launcher";
        private const string InstallFolderName = "EvranoLauncher";
        /// <summary>
        /// Set by TryAcquire and cleared by Release; holding the reference keeps the mutex handle
        /// open for the life of the process.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Checks native Program Files before the x86 folder and returns the first one that
        /// actually contains the executable. If neither does, it falls back to PreferredInstallDir,
        /// so it never returns null even when nothing is installed.
        /// </summary>
        public static string RequiredInstallDir
        {
            get
            {
                foreach (string candidate in CandidateInstallDirs())
                {
                    if (Directory.Exists(candidate) &&
                        File.Exists(Path.Combine(candidate, "Evrano-Launcher.exe")))
                        return candidate;
                }
                return PreferredInstallDir;
            }
        }

        public static string PreferredInstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallFolderName); }
        }

        /// <summary>
        /// Follows whichever folder RequiredInstallDir resolves, so an x86-only install gets its
        /// Client folder under Program Files (x86).
        /// </summary>
        public static string ClientRoot
        {
            get { return Path.Combine(RequiredInstallDir, "Client"); }
        }

        /// <summary>Dossiers d'install autorises (Program Files natif ou x86).</summary>
        private static IEnumerable<string> CandidateInstallDirs()
        {
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrEmpty(progFiles))
                yield return Path.Combine(progFiles, InstallFolderName);
            // The two special folders can resolve to the same path (for example on 32-bit
            // systems); the equality test stops that folder from being yielded twice.
            if (!string.IsNullOrEmpty(progFilesX86) &&
                !string.Equals(progFilesX86, progFiles, StringComparison.OrdinalIgnoreCase))
                yield return Path.Combine(progFilesX86, InstallFolderName);
        }

        /// <summary>
        /// Accepts a folder only when its full path, with trailing separators removed, equals a
        /// candidate path ignoring case. For example, "C:\Program Files\EvranoLauncher\" matches,
        /// but a subfolder such as "...\EvranoLauncher\bin" does not. Null, empty or malformed
        /// input yields false.
        /// </summary>
        private static bool IsAllowedInstallDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            string full;
            try
            {
                // Trimming the separator keeps a trailing slash from making two otherwise equal
                // paths compare unequal.
                full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            }
            catch
            {
                // GetFullPath throws on illegal characters or malformed paths; such input counts
                // as not allowed instead of escaping to the caller.
                return false;
            }
            foreach (string candidate in CandidateInstallDirs())
            {
                try
                {
                    string allowed = Path.GetFullPath(candidate).TrimEnd('\\', '/');
                    if (string.Equals(full, allowed, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { /* ignore */ }
            }
            return false;
        }

        public static bool TryAcquire()
        {
            bool createdNew;
            // With initiallyOwned true, this thread owns the mutex only when the call creates it;
            // createdNew false means another process already holds the name.
            _mutex = new Mutex(true, MutexName, out createdNew);
            // The caller is expected to exit on false; the user has already been warned here.
            if (!createdNew)
            {
                MessageBox.Show(
                    "Evrano-Launcher est deja en cours d'execution.\nUne seule instance est autorisee.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs two checks in order. First, the running exe's folder must be an allowed install
        /// folder that contains the executable. Then the registry install path, if present, must
        /// equal that folder or itself be an allowed folder. Only when both pass is the registry
        /// aligned and true returned.
        /// </summary>
        public static bool EnsureInstalledNotPortable()
        {
            // BaseDirectory normally ends with a separator; trimming it lets the path compare
            // equal to the normalised candidates.
            string exeDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            string exePath = Path.Combine(exeDir, "Evrano-Launcher.exe");

            if (!IsAllowedInstallDir(exeDir) || !File.Exists(exePath))
            {
                // Resolved here only so the message tells the user where the launcher has to be
                // installed.
                string requiredDir = RequiredInstallDir;
                MessageBox.Show(
                    "Evrano-Launcher n'est PAS portable.\n\nChemin actuel refuse :\n" + exeDir + "\n\n" +
                    "Installez avec Setup.exe puis lancez uniquement depuis :\n" + requiredDir + "\n\n" +
                    "(Si une epingle barre des taches pointe vers Program Files (x86), relancez la maj ou recreez le raccourci vers Program Files\\EvranoLauncher.)",
                    "Evrano-Launcher - installation requise",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // Registre doit pointer vers le meme dossier (ou on est deja accepte via fallback)
            string regInstall = ReadInstallPathFromRegistry();
            // An empty result (no registry record) passes. So does a value naming the other
            // Program Files variant, for example registry pointing at the x86 folder while running
            // from the native one, because IsAllowedInstallDir accepts both.
            if (!string.IsNullOrEmpty(regInstall) &&
                !string.Equals(regInstall, exeDir, StringComparison.OrdinalIgnoreCase) &&
                !IsAllowedInstallDir(regInstall))
            {
                MessageBox.Show(
                    "Chemin d'installation invalide.\nReinstallez avec Setup.exe.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Reached only after both checks, so the registry is rewritten only with a folder
            // already verified as allowed.
            TryAlignRegistryReadOnlySafe(exeDir);
            return true;
        }

        /// <summary>
        /// Tries the native key, then the WOW6432Node view, and returns the first non-blank value
        /// normalised like the exe folder. It returns "" when no key or value exists or every read
        /// throws.
        /// </summary>
        private static string ReadInstallPathFromRegistry()
        {
            string[] keys = { RegKey, @"Software\WOW6432Node\Evrano-Launcher" };
            foreach (string keyPath in keys)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        // Continuing inside the using block still disposes the key before the next
                        // path is tried.
                        if (k == null) continue;
                        object v = k.GetValue(RegValue);
                        if (v == null) continue;
                        string s = (v.ToString() ?? "").Trim();
                        if (s.Length == 0) continue;
                        // A malformed stored path makes GetFullPath throw; the catch then moves on
                        // to the next key.
                        return Path.GetFullPath(s).TrimEnd('\\', '/');
                    }
                }
                catch { /* ignore */ }
            }
            return "";
        }

        /// <summary>
        /// Opens only the native key, with write access. A missing key returns without creating
        /// one, and lacking HKLM write rights throws into the catch. The registry is then left as
        /// it was, so alignment is best effort and never blocks startup.
        /// </summary>
        private static void TryAlignRegistryReadOnlySafe(string current)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey, true))
                {
                    if (k == null) return;
                    object v = k.GetValue(RegValue);
                    // A missing value counts as "", which differs from current and so gets
                    // written; an unparsable stored value throws and skips the write.
                    string prev = v == null ? "" : Path.GetFullPath(v.ToString()).TrimEnd('\\', '/');
                    if (!string.Equals(prev, current, StringComparison.OrdinalIgnoreCase))
                        k.SetValue(RegValue, current);
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Releases and disposes the mutex at most once, nulling the field so repeated calls do
        /// nothing; any exception is swallowed so shutdown continues.
        /// </summary>
        public static void Release()
        {
            try
            {
                if (_mutex != null)
                {
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    _mutex = null;
                }
            }
            catch { /* ignore */ }
        }
    }
}
