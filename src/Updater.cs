/*
 * Applies an update package to the program's own folder. It stops every running process named
 * after the target executable, unpacks the zip over the existing files, deletes the zip and
 * relaunches the executable. Files held by the running process could not be overwritten, so the
 * order matters. Any failure except the zip deletion ends in a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Ionic.Zip;
using Microsoft.VisualBasic;

namespace Updater
{
    internal static class Updater
    {
        // Entry point: expects two arguments: path to the update zip and the main executable name.
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // With fewer than two arguments it exits silently.
                if (args.Length < 2) return;

                string zipFile = args[0];
                string exeToStart = args[1];
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                string exePath = Path.Combine(folder, exeToStart);
                // Process names carry no extension, so "App.exe" is looked up as "App".
                string processName = Path.GetFileNameWithoutExtension(exeToStart);

                // kill the target process and wait for it to exit
                KillProcess(processName);
                Thread.Sleep(1500);

                // extract the update into the folder, overwriting existing files
                ExtractUpdate(zipFile, folder);

                // delete zip to save space
                try { if (File.Exists(zipFile)) File.Delete(zipFile); } catch { }

                // restart the main application
                if (File.Exists(exePath)) Process.Start(exePath);
            }
            catch (Exception ex)
            {
                Interaction.MsgBox("Update Failed: " + ex.Message, MsgBoxStyle.OkOnly, null);
            }
        }

        private static void KillProcess(string processName)
        {
            try
            {
                // An InvalidOperationException from anywhere in the loop is ignored; other
                // exceptions reach Main's message box.
                foreach (Process proc in Process.GetProcessesByName(processName))
                {
                    // If Kill throws, the process gets 1.5 seconds to exit on its own, and the
                    // exception is rethrown only if it is still running.
                    try
                    {
                        proc.Kill();
                        proc.WaitForExit();
                    }
                    catch { if (!proc.WaitForExit(1500)) throw; }
                }
            }
            catch (InvalidOperationException) { }
        }

        private static void DeleteOldFiles(string folder)
        {
            try
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    // Lowercasing makes the self-check case-insensitive. Every other top-level
                    // file is deleted, and a failed deletion is skipped.
                    string fileName = Path.GetFileName(file).ToLower();
                    if (fileName == "updater.exe")
                        continue; // don't delete ourselves

                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        private static void ExtractUpdate(string zipFile, string folder)
        {
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                foreach (ZipEntry entry in zip)
                {
                    // Entries keep their relative paths under folder.
                    entry.Extract(folder, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }
    }
}
