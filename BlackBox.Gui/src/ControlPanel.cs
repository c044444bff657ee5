/*
 * Shows one button for each task in an assigned collection and lets the user start or abort a task
 * by clicking its button. A started task runs Execute on a new thread, with exceptions passed to
 * ExceptionHandlers.RecordExceptions. Handlers attached in StartTask recolour the task's button as
 * its events arrive, and each marshals to the UI thread. Button colours are yellow while running,
 * green for a pass, orange when aborted, red on failure, and the default face after a "Task Reset"
 * update. The tasks dictionary is the state shared between the click handler and the event
 * handlers, which use it to find the button for the task that raised an event.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

using BlackBox.Core;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
    public class ControlPanel : ContainerControl
    {
        private readonly FlowLayoutPanel panel;
        private ITaskCollection taskCollection;
        private Dictionary<Button, ITask> tasks;

        public ControlPanel()
        {
            this.taskCollection = null;
            this.panel = new FlowLayoutPanel();
            this.panel.Dock = DockStyle.Fill;
            this.panel.FlowDirection = FlowDirection.TopDown;
            this.panel.WrapContents = false;
            this.panel.AutoScroll = true;
            this.panel.AutoSize = true;

            this.Controls.Add(this.panel);

            // These three fixed buttons have no click handlers, and they are cleared away as soon
            // as a TaskCollection is assigned.
            Button button1 = new Button();
            button1.Text = "Linearise";
            button1.Size = new Size(125, 40);

            Button button2 = new Button();
            button2.Text = "AutoCam";
            button2.Size = new Size(125, 40);

            Button button3 = new Button();
            button3.Text = "Finalise";
            button3.Size = new Size(125, 40);

            this.panel.Controls.Add(button1);
            this.panel.Controls.Add(button2);
            this.panel.Controls.Add(button3);
        }

        /// <summary>
        /// Must be set before any task button is clicked, because StartTask reads its Context on
        /// the worker thread.
        /// </summary>
        public ExecutionEnvironment ExecutionEnvironment { get; set; }

        public ITaskCollection TaskCollection
        {
            get
            {
                return this.taskCollection;
            }
            set
            {
                this.taskCollection = value;

                // Old buttons are removed on every assignment, including null. The tasks
                // dictionary is only rebuilt when the new collection is not null.
                this.panel.Controls.Clear();

                if (this.taskCollection != null)
                {
                    this.tasks = new Dictionary<Button, ITask>();

                    Size size = new Size(125, 40);
                    foreach (ITask task in this.taskCollection)
                    {
                        Button button = new Button();
                        button.Size = size;
                        button.Text = task.Name;
                        button.TextAlign = ContentAlignment.MiddleLeft;
                        // Every button shares one handler and finds its task through the tasks
                        // dictionary, keyed by the button instance.
                        button.Click += new EventHandler(OnButtonClick);
                        this.tasks[button] = task;

                        this.panel.Controls.Add(button);
                    }
                }
            }
        }

        private void OnButtonClick(Object sender, EventArgs args)
        {
            Button button = sender as Button;
            if (button != null)
            {
                ITask task = this.tasks[button];
                // A click on a running task aborts it and detaches this panel's handlers. A click
                // on an idle task starts it on a new thread so the UI stays responsive while
                // Execute runs.
                if (task.IsRunning)
                {
                    task.Abort();
                    task.Starting -= ControlPanel_Starting;
                    task.Complete -= ControlPanel_Complete;
                    task.Update -= OnUpdate;
                }
                else
                {
                    ThreadStart ts = delegate
                    {
                        ExceptionHandlers.RecordExceptions(() => StartTask(task));
                    };
                    Thread t = new Thread(ts);
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Handlers are attached before Execute so the task's first events are seen. Starting and
        /// Complete handlers remove themselves when they fire, so starting the same task again does
        /// not stack duplicates.
        /// </summary>
        private void StartTask(object task)
        {
            ITask t = task as ITask;
            t.Starting += new TaskEventHandler(ControlPanel_Starting);
            t.Complete += new TaskEventHandler(ControlPanel_Complete);
            t.Update += new TaskUpdateEventHandler(OnUpdate);
            t.Execute(this.ExecutionEnvironment.Context);
        }

        private void ControlPanel_Starting(ITask sender, TaskEventArgs args)
        {
            sender.Starting -= ControlPanel_Starting;

            this.InvokeIfRequired(() =>
            {
                // Every button mapped to the sender is recoloured, matched by reference equality
                // on the task. The keys are copied to a list first and then indexed.
                List<Button> keys = new List<Button>(this.tasks.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (this.tasks[keys[i]] == sender)
                    {
                        keys[i].BackColor = Color.Yellow;
                    }
                }
            });
        }

        private void ControlPanel_Complete(ITask sender, TaskEventArgs args)
        {
            sender.Update -= OnUpdate;
            sender.Complete -= ControlPanel_Complete;

            this.InvokeIfRequired(() =>
            {
                List<Button> keys = new List<Button>(this.tasks.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (this.tasks[keys[i]] == sender)
                    {
                        // Results not listed here leave the button yellow from the Starting
                        // handler.
                        switch (args.Result)
                        {
                            case TaskResult.PASSED:
                            case TaskResult.PASSED_BIN2:
                                keys[i].BackColor = Color.Green;
                                break;
                            case TaskResult.ABORTED:
                                keys[i].BackColor = Color.Orange;
                                break;
                            case TaskResult.FAILED:
                                keys[i].BackColor = Color.Red;
                                break;
                        }
                    }
                }
            });
        }

        private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            // Only an update whose Message is exactly "Task Reset" resets the button colour. Other
            // updates are ignored.
            if (args.Message == "Task Reset")
            {
                this.InvokeIfRequired (() =>
                {
                    List<Button> keys = new List<Button>(this.tasks.Keys);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (this.tasks[keys[i]] == sender)
                        {
                            keys[i].BackColor = SystemColors.ButtonFace;
                        }
                    }
                });

            }
        }

    }
}
