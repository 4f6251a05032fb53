/*
 * Appends each message as one line, prefixed with the local time to the second, to
 * CustomAction.log in Silent Print/Logs under the application data folder, creating the folder
 * first and swallowing any error from the write.
 */
using System;
using System.IO;

namespace CustomAction {
    static class Logger {
        public static void Log(string message) {
            try {
                string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"Silent Print/Logs");
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(Path.Combine(logDirectory, "CustomAction.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} : {message}{Environment.NewLine}");
            } catch {
            }
        }

        public static void Log(Exception ex) {
            Log(ex.ToString());
        }
    }
}
