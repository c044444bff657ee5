/*
 * Both Log overloads funnel into one method that stamps local time, writes and flushes the
 * supplied TextWriter; Close and the dispose pattern share one guarded shutdown, so the writer is
 * closed at most once.
 */
using System;
using System.IO;

namespace BlackBox.Core.Services
{
    public class LogService : ILogService, IDisposable
    {
        private readonly TextWriter writer;
        private bool isDisposed;
        private bool isClosed;

        public LogService(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Log(string msg)
        {
            // The MultiWriter's copy thread reads the stream under the same lock.
            lock (writer)
            if (!isClosed)
            {
                // Only a trailing \n is tested, so a message ending in \r\n also counts as
                // terminated.
                if (msg.EndsWith("\n"))
                {
                    writer.Write("[{0:yyyy-MM-dd HH:mm:ss.ffff}] {1}", DateTime.Now, msg);
                }
                else
                {
                    writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.ffff}] {1}", DateTime.Now, msg);
                }

                writer.Flush();
            }
        }

        public void Log(string format, params object[] args)
        {
            // Formatting runs before the closed check, so a bad format still throws after Close.
            this.Log(string.Format(format, args));
        }

        public void Close()
        {
            if (!isClosed)
            {
                writer.Flush();
                writer.Close();

                isClosed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool dispose)
        {
            if (!isDisposed)
            {
                // The finalizer passes false and skips Close, since the writer may already be
                // finalized.
                if (dispose)
                {
                    this.Close();
                }

                isDisposed = true;
            }
        }

        ~LogService()
        {
            this.Dispose(false);
        }
    }
}
