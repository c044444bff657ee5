/*
 * Shows text written to a TextWriter in a read-out TextBox. Writer hands out a synchronized
 * wrapper around a TerminalWriter, which turns each Write overload's argument into a string and
 * passes it to the SetText delegate bound to UpdateText. UpdateText appends the text through
 * InvokeAsyncIfRequired, then moves the caret to the end so the newest output is in view. Output
 * that arrives before the control's handle exists or after disposal is discarded.
 */
using System.Text;
using System.Windows.Forms;
using System.IO;
using BlackBox.Core;

namespace BlackBox.Gui
{
    //----------------------------------------------------------------------
    // This class is a container control having a text box, showing what
    // is written to a thread-safe set text object of the same class.
    //----------------------------------------------------------------------
    public class TerminalPanel : ContainerControl 
    {
        private TextBox textBox;
        /// <summary>
        /// The synchronized wrapper returned by Writer; the inner TerminalWriter is reachable only
        /// through it.
        /// </summary>
        private TextWriter writer;

        public TerminalPanel()
        {
            textBox = new TextBox();
            textBox.Multiline = true;
            textBox.ScrollBars = ScrollBars.Vertical;
            textBox.Dock = DockStyle.Fill;

            // TextWriter.Synchronized serializes calls on the wrapper, so several threads can
            // write without interleaving inside a single call.
            writer = TextWriter.Synchronized(
                        new TerminalWriter(
                            new SetText(UpdateText)));

            Controls.Add(textBox);
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public TextWriter Writer
        {
            get 
            {
                return writer;
            }
        }

        private void UpdateText(string text)
        {
            // Text written before the handle exists or after disposal is dropped, not queued.
            if (!IsDisposed && IsHandleCreated)
            {
                this.InvokeAsyncIfRequired(() =>
                {
                    textBox.AppendText(text);
                    // Moving the caret to the end and then scrolling to it keeps the latest output
                    // visible.
                    textBox.SelectionStart = textBox.Text.Length;
                    textBox.ScrollToCaret();
                });
            }
        }

        // Thread-safe delegate to the parent form.
        public delegate void SetText(string text);

        // Thread-safe text writer.
        public class TerminalWriter : TextWriter
        {
            private SetText setText;

            public TerminalWriter(SetText setText)
            {
                this.setText = setText;
            }

            public override Encoding Encoding
            {
                get
                {
                    // This value is only reported to callers; text is passed on as .NET strings
                    // and is never encoded here.
                    return Encoding.UTF8;
                }
            }

            public override void Write(object value)
            {
                setText(value.ToString());
            }

            public override void Write(bool value)
            {
                setText(value.ToString());
            }

            public override void Write(char value)
            {
                setText(value.ToString());
            }

            public override void Write(char[] buffer)
            {
                setText(new string(buffer));
            }

            public override void Write(char[] buffer, int index, int count)
            {
                // Only count characters starting at index are passed on; for example, index 2 and
                // count 3 over 'abcdef' give 'cde'.
                setText(new string(buffer, index, count));
            }

            public override void Write(decimal value)
            {
                setText(value.ToString());
            }

            public override void Write(double value)
            {
                setText(value.ToString());
            }

            public override void Write(float value)
            {
                setText(value.ToString());
            }

            public override void Write(int value)
            {
                setText(value.ToString());
            }

            public override void Write(long value)
            {
                setText(value.ToString());
            }

            public override void Write(string format, object arg0)
            {
                // The text is formatted here, so UpdateText receives finished text.
                setText(string.Format(format, arg0));
            }

            public override void Write(string format, object arg0, object arg1)
            {
                setText(string.Format(format, arg0, arg1));
            }

            public override void Write(string format, object arg0, object arg1, object arg2)
            {
                setText(string.Format(format, arg0, arg1, arg2));
            }

            public override void Write(string format, params object[] arg)
            {
                setText(string.Format(format, arg));
            }

            public override void Write(string value)
            {
                setText(value);
            }

            public override void Write(uint value)
            {
                setText(value.ToString());
            }

            public override void Write(ulong value)
            {
                setText(value.ToString());
            }
        }
    }
}
