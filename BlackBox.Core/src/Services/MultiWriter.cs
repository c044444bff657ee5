/*
 * Text written to this writer goes into an in-memory stream. A background thread polls that stream
 * about every 10 ms and forwards any new text to each registered `TextWriter`. Copying happens
 * only between `Start` and `Close`. `Close` waits for a final pass and then closes every
 * registered writer. The writer list is shared with the copy thread, so it is locked for each
 * change and each pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BlackBox.Core.Services
{
    /// <summary>
    /// This allows for more than one TextWriter stream to write to. 
    /// </summary>
    public class MultiWriter : StreamWriter
    {
        public List<TextWriter> Writers = new List<TextWriter>();

        public MultiWriter()
            : base(new MemoryStream())
        {            
            // With `AutoFlush` on, each write lands in the `MemoryStream` immediately, where the
            // copy thread can pick it up.
            this.AutoFlush = true;
            this.closed = false;            
            this.copyThread = new Thread(new ThreadStart(() => ExceptionHandlers.RecordExceptions(CopyBufferToWriters)));
            this.copyThread.Name = "MultiWriter Copy Thread";
        }

        /// <summary>
        /// Use start however could close and start again between processes.
        /// </summary>
        public void Start()
        {
            this.closed = false;

            if (!this.copyThread.IsAlive)
            {
                // A finished thread cannot be restarted, so a fresh one is created after a
                // previous `Close`. A thread that was never started is reused.
                if (this.copyThread.ThreadState == ThreadState.Stopped)
                {
                    this.copyThread = new Thread(new ThreadStart(() => ExceptionHandlers.RecordExceptions(CopyBufferToWriters)));                    
                }

                this.copyThread.Start();
            }
        }
        public void Add(TextWriter writer)
        {
            lock (Writers)
            {
                Writers.Add(writer);
            }
        }
        public void Remove(TextWriter writer)
        {
            lock (Writers)
            {
                Writers.Remove(writer);
            }
        }
        public override void Close()
        {
            // The flag is set before joining, so the copy loop makes one more full pass and then
            // exits. If `Start` was never called, nothing is copied.
            this.closed = true;
            if (this.copyThread.IsAlive)
            {
                this.copyThread.Join();
            }

            lock(Writers)
            {
                foreach (TextWriter writer in Writers)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Byte offset in the base stream up to which text has already been forwarded.
        /// </summary>
        private long lastFlushPosition;
        private bool closed;
        private Thread copyThread;

        private void CopyBufferToWriters()
        {
            bool last;
            do
            {
                // Read before the copy, so that the pass after Close copies the last lines too.
                last = this.closed;
                lock (this)
                lock (Writers)
                {
                    this.BaseStream.Seek(this.lastFlushPosition, SeekOrigin.Begin);
                    // The reader is left undisposed, because disposing it would close the shared
                    // `MemoryStream`.
                    StreamReader sr = new StreamReader(this.BaseStream);

                    string newText = sr.ReadToEnd();

                    if (!string.IsNullOrEmpty(newText))
                    {
                        // Holding the `Writers` lock keeps `Add` and `Remove` from changing the
                        // list while it is enumerated.
                        foreach (TextWriter writer in Writers)
                        {
                            bool validWriter = ValidateWriter(writer);

                            if (writer != null && validWriter)
                            {
                                writer.Write(newText);
                                writer.Flush();
                            }
                        }
                    }

                    // After `ReadToEnd` the stream sits at its end, so later writes append. For
                    // example, if 40 bytes are read, this stores 40; after 12 more bytes are
                    // written, the next pass reads bytes 40 to 52.
                    lastFlushPosition = this.BaseStream.Position;
                }

                Thread.Sleep(10);
            }
            while (!last);
        }

        /// <summary>
        /// Only `StreamWriter` instances are checked: one with no base stream, or with a base
        /// stream that cannot be written, is skipped. Any other writer kind counts as valid.
        /// </summary>
        private bool ValidateWriter(TextWriter writer)
        {
            bool validWriter = true;

            if (writer is StreamWriter)
            {
                // Limited checks at he moment.
                if (((StreamWriter)writer).BaseStream != null)
                {
                    validWriter = ((StreamWriter)writer).BaseStream.CanWrite;
                }
                else
                {
                    validWriter = false;
                }
            }

            return validWriter;
        }
    }
}
