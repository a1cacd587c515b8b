/*
 * Logs timestamped lines to the trace listeners and, when UpdateEnv.LogEnabled is set, appends
 * them to _updatelog.txt beside the entry assembly. WriteTrace only queues lines, and a single
 * background task started by InitializeLog writes them whenever an event wakes it. InitializeLog
 * must run after the log flag is parsed. TerminateLog must run before exit so queued lines are
 * written and the file is closed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GARMEREL.Update
{
    internal static class UpdateLogger
    {
        private static Stream _logStream = null;
        private static StreamWriter _logWriter = null;
        /// <summary>
        /// With logging off no writer starts, and lines from WriteTrace only reach the trace
        /// listeners and the in-memory queue.
        /// </summary>
        public static void InitializeLog()
        {
            if (!UpdateEnv.LogEnabled) return;

            try
            {
                _logStream = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "_updatelog.txt"), FileMode.Append, FileAccess.Write);
                _logWriter = new StreamWriter(_logStream, Encoding.UTF8) { AutoFlush = true };
                StartAsyncLogging();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error initializing log: " + e.Message);
            }
        }

        public static void TerminateLog()
        {
            _isLogging = false;
            // The signal wakes a waiting writer so it sees the cleared flag, drains what is left
            // and disposes the writer and stream. With no task started, the wait is skipped.
            _logEvent.Set();

            // Aguarda a gravação das linhas pendentes antes de o processo terminar
            _loggingTask?.Wait();
        }

        public static void WriteTrace(string message)
        {
            // Timestamps are day/month/year with 24-hour time, taken when the line is queued
            // rather than when it is written.
            var line = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - {message}";
            Trace.WriteLine(line);

            // Adiciona a linha na fila
            _logQueue.Enqueue(line);
            _logEvent.Set();
        }

        static bool _isLogging = false;
        static readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        static readonly AutoResetEvent _logEvent = new AutoResetEvent(false);
        static Task _loggingTask = null;

        static void StartAsyncLogging()
        {
            // This guard stops a second writer task from reading the same queue.
            if (_isLogging) return;
            _isLogging = true;

            _loggingTask = Task.Run(async () =>
            {
                while (_isLogging)
                {
                    while (_logQueue.TryDequeue(out string line))
                    {
                        await _logWriter.WriteLineAsync(line).ConfigureAwait(false);
                    }
                    // One AutoResetEvent signal is enough for any number of lines queued in the
                    // meantime, because the inner loop empties the queue before waiting again.
                    _logEvent.WaitOne();
                }
                // Lines queued between the last drain and shutdown are written here before the
                // file is closed.
                while (_logQueue.TryDequeue(out string remainingLine))
                {
                    await _logWriter.WriteLineAsync(remainingLine).ConfigureAwait(false);
                }
                if (_logWriter != null)
                {
                    await _logWriter.FlushAsync().ConfigureAwait(false);
                    _logWriter.Dispose();
                    _logWriter = null;
                }
                if (_logStream != null)
                {
                    _logStream.Dispose();
                    _logStream = null;
                }
            });
        }

        /// <summary>
        /// Only the message is logged; the exception type and stack trace are not.
        /// </summary>
        public static void WriteException(Exception ex)
        {
            WriteTrace("Exception: " + ex.Message);
        }

        public static void WriteAggregateExceptionTrace(AggregateException aex)
        {
            WriteTrace("Aggregate Exception: " + aex.Message);

            foreach (var ex in aex.InnerExceptions)
            {
                WriteTrace("Inner Exception: " + ex.Message);
            }
        }

        public static void WriteInitializationLog()
        {
            // Write log.
            if (UpdateEnv.IsInstall)
            {
                WriteTrace("Initializing installation.");
            }
            else
            {
                WriteTrace("Initializing update.");
                if (!UpdateEnv.IsValid)
                {
                    WriteTrace("Invalid updater parameters!");
                }
                WriteTrace("DownloadPath: " + UpdateEnv.DownloadPath);
                WriteTrace("ApplicationId: " + UpdateEnv.ApplicationId);
                WriteTrace("ApplicationPath: " + UpdateEnv.ApplicationPath);
            }
        }
    }
}
