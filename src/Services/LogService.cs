/*
 * Appends timestamped lines to a per-day file in the logs folder, with a lock serialising the file
 * writes, and raises MessageLogged with every line. Write failures caused by permissions or IO are
 * not thrown; a note is added to the line and subscribers still receive it.
 */
using System;
using System.IO;
using DrariRio.Application;

namespace DrariRio.Services
{
    public sealed class LogService
    {
        private readonly AppPaths paths;
        private readonly object syncRoot = new object();
        public event EventHandler<string> MessageLogged;

        public LogService(AppPaths paths)
        {
            this.paths = paths;
        }

        /// <summary>
        /// Evaluated on each write, so the file name follows the current date pattern
        /// yyyy-MM-dd.log and a new file begins when the day changes.
        /// </summary>
        public string CurrentLogFile => Path.Combine(paths.Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        public void Info(string message) => Write("INFO", message);

        public void Error(string message, Exception exception = null) => Write("ERRO", exception == null ? message : message + " | " + exception);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
            lock (syncRoot)
            {
                try
                {
                    paths.EnsureDataDirectories();
                    File.AppendAllText(CurrentLogFile, line + Environment.NewLine);
                }
                catch (UnauthorizedAccessException)
                {
                    line += " (sem permissões para gravar log)";
                }
                catch (IOException)
                {
                    line += " (não foi possível gravar log em ficheiro)";
                }
            }
            // Raised after the lock is released, so slow handlers do not block other writers.
            MessageLogged?.Invoke(this, line);
        }
    }
}
