/*
 * Collects a part barcode: the user types or scans into a text box and presses Enter or Continue,
 * which hands the text to the task. The task's start event clears the form. A Progress update with
 * state ResetPartBarcode shows an error and empties the box for another try, and completion hides
 * the panel. Layout is recomputed on resize, and focus goes back to the text box whenever the
 * panel is resized or its visibility changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace BlackBox.Gui
{
  internal class BarcodeScanPartsPanel : AbstractPanel, Ui
  {
    private Core.Tasks.BarcodeScanPartsTask task;
    private TextBox txtBarcode;
    private Label label;
    private Label labelErr;
    private Button btnContinue;

    public BarcodeScanPartsPanel()
    {
      txtBarcode = new TextBox();
      txtBarcode.KeyPress += txtBarcode_KeyPress;

      label = new Label();
      label.Text = "Scan Part Barcode";

      labelErr = new Label();
      labelErr.Text = "";
      labelErr.ForeColor = System.Drawing.Color.Red;

      btnContinue = new Button();
      btnContinue.Text = "Continue";
      btnContinue.Click += btnContinue_Click;

      Controls.Add(txtBarcode);
      Controls.Add(label);
      Controls.Add(labelErr);
      Controls.Add(btnContinue);
      Dock = DockStyle.Fill;
    }

    /// <summary>
    /// Enter submits the same way as clicking Continue; the click handler does not use its event
    /// args, so null is passed.
    /// </summary>
    private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar == (char)Keys.Enter)
      {
        btnContinue_Click(sender, null);
      }
    }

    private void btnContinue_Click(object sender, EventArgs e)
    {
      // Sends the text as it is, without trimming or checking for empty; rejection comes back from
      // the task as a ResetPartBarcode update.
      task.SetBarcode(txtBarcode.Text);
    }

    public Type OwnedTaskType
    {
      get { return typeof (Core.Tasks.BarcodeScanPartsTask); }
    }

    public Core.Tasks.ITask Task
    {
      get { return task; }
      set
      {
        if(task != null)
        {
          task.Starting -= OnStart;
          task.Completing -= OnComplete;
          task.Update -= OnUpdate;
        }
        // Stored through an as cast, because SetBarcode needs the specific task type.
        task = value as Core.Tasks.BarcodeScanPartsTask;
        task.Starting += OnStart;
        task.Completing += OnComplete;
        task.Update += OnUpdate;
      }
    }

    private void OnStart(Core.Tasks.ITask sender, Core.Tasks.TaskEventArgs args)
    {
      this.InvokeIfRequired(() =>
      {
        labelErr.Text = "";
        txtBarcode.Text = ""; 
      });
    }

    private void OnComplete(Core.Tasks.ITask sender, Core.Tasks.TaskEventArgs args)
    {
      this.InvokeIfRequired(() =>
      {
        Hide();
      });
    }

    private void OnUpdate(Core.Tasks.ITask sender, Core.Tasks.TaskUpdateType type, Core.Tasks.TaskUpdateEventArgs args)
    {
      // UI changes are marshalled to the UI thread; updates of any other type or state are
      // ignored.
      this.InvokeIfRequired(() =>
      {
        if (type == Core.Tasks.TaskUpdateType.Progress)
        {
          var progressArgs = args as Core.Tasks.ProgressUpdateArgs;
          if (progressArgs.State == "ResetPartBarcode")
          {
            labelErr.Text = "Invalid barcode value";
            txtBarcode.Text = "";
          }
        }
      });
    }

    #region Ui implementation
    public void Close()
    {
      // Do nothing
    }

    /// <summary>
    /// Handle on key up
    /// </summary>
    /// <param name="e"></param>
    /// <returns>Boolean</returns>
    public bool HandleOnKeyUp(KeyEventArgs e)
    {
      // ignore key events - we don't own any tasks with log in info
      return false;
    }

    void Ui.Show()
    {
      Show();
    }

    void Ui.Hide()
    {
      Hide();
    }
    #endregion


    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);

      // Controls are centred horizontally at fixed distances above the bottom edge: label 700 px,
      // text box 650 px, button 600 px. The error text sits 20 px to the right of the box.
      label.Location = new Point(Size.Width /2 - label.Size.Width/2, Size.Height - 700);

      txtBarcode.Location = new Point(Size.Width / 2 - txtBarcode.Size.Width / 2, Size.Height - 650);

      labelErr.Location = new Point(txtBarcode.Right + 20, txtBarcode.Top + 3);

      btnContinue.Location = new Point(Size.Width /2 - btnContinue.Size.Width/2, Size.Height - 600);

      // Keeps keyboard focus in the text box so scanned characters land there.
      ActiveControl = txtBarcode;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
      base.OnVisibleChanged(e);

      ActiveControl = txtBarcode;
    }
  }
}
