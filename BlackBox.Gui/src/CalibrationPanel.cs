/*
 * Shows calibration targets for a calibration task as red circles with a centre cross. Until a
 * task supplies its points, four default targets sit 150 px in from each corner. Setting Task or
 * resizing rebuilds the targets from the task's points, which are scaled from a 0 to 32767 range
 * into panel pixels. Targets are either a fixed 50 px circle or, when the task sets TenMilCircle,
 * an ellipse sized from the task's ActiveX and ActiveY. On completion the panel reports success to
 * the task and hides itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core.Tasks;
using Durian.Interop.Calibration;
using Durian.Interop.TouchScreen;
using Size = System.Drawing.Size;

namespace BlackBox.Gui
{
  internal class CalibrationPanel : AbstractPanel, Ui
  {
    private const int targetSize = 50;
    private readonly Point targetLocation = new Point(150, 150);

    /// <summary>
    /// Pixel width and height of a TenMilCircle target, recomputed each time the targets are
    /// rebuilt.
    /// </summary>
    private int xTenMilInPix;
    private int yTenMilInPix;


    private ITask task;
    private CalibrationTarget[] calibrationTargets;


    /// <summary>
    /// The default targets use the size the panel has at construction, before docking gives it its
    /// real size; OnResize replaces them only once a CalibrationTask is set.
    /// </summary>
    public CalibrationPanel()
    {
      HideInfoPanel = true;
      Dock = DockStyle.Fill;

      // default to 4 target layout
      calibrationTargets = new[]{
            new CalibrationTarget(targetLocation, targetSize), 
            new CalibrationTarget(new Point(Size.Width - targetLocation.X, targetLocation.Y), targetSize),
            new CalibrationTarget(new Point(Size.Width - targetLocation.X, Size.Height - targetLocation.Y), targetSize),
            new CalibrationTarget(new Point(targetLocation.X, Size.Height - targetLocation.Y), targetSize)};
    }

    #region ITaskPanel implementation

    public Type OwnedTaskType
    {
      get { return typeof(CalibrationTask); }
    }

    public ITask Task
    {
      get { return task; }
      set
      {
        // release existing task
        if (task != null)
        {
          task.Completing -= OnComplete;
        }

        task = value;

        if(task != null)
        {
          task.Completing += OnComplete;
          var calibTask = task as CalibrationTask;
          CalibrationPoint[] points = calibTask.ToPoints;
          
          // If the first point has X equal to 0, the existing targets are kept and no new ones are
          // built.
          if (points[0].X != 0.0f)
          {
            // setup target  
            if (calibTask.TenMilCircle)
            {
              // 10 divided by the active extent gives a fraction of the panel size; for example,
              // ActiveX 200 on a 1000 px wide panel gives 50 px.
              this.xTenMilInPix = (int)(10.0f / calibTask.ActiveX * this.Size.Width);
              this.yTenMilInPix = (int)(10.0f / calibTask.ActiveY * this.Size.Height);

              calibrationTargets = new CalibrationTarget[points.Length];

              for (int n = 0; n < calibrationTargets.Length; n++)
              {
                calibrationTargets[n] = new CalibrationTarget(ToScreenGeometry(points[n].X, points[n].Y), xTenMilInPix, yTenMilInPix);
              }
            }
            else
            {
              calibrationTargets = new CalibrationTarget[points.Length];

              for (int n = 0; n < calibrationTargets.Length; n++)
              {
                calibrationTargets[n] = new CalibrationTarget(ToScreenGeometry(points[n].X, points[n].Y), targetSize);
              }
            }
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Maps the 0 to 32767 point range to pixels and truncates; for example, x 16384 on a 1920 px
    /// panel gives 960.
    /// </summary>
    private Point ToScreenGeometry(float pointX, float pointY)
    {
      return new Point((int)(Size.Width * pointX / 32767f), (int)(Size.Height * pointY / 32767f));
    }

    #region Event Handling

    /// <summary>
    /// Reports success to the task on the UI thread before hiding.
    /// </summary>
    private void OnComplete(ITask sender, TaskEventArgs args)
    {
      this.InvokeIfRequired(() =>
      {
        var calibTask = task as CalibrationTask;
        calibTask.FinishTask(DurianError.Success);

        Hide();
      });
    }

    #endregion

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      if(calibrationTargets != null)
      {
        lock (this)
        {
          foreach (var target in calibrationTargets)
          {
            target.Draw(e.Graphics, Color.Red);
          }

          var calTask = task as CalibrationTask;
          // For a Fake25ptCalibration task, the panel brings itself to the front on every paint.
          if (calTask != null && calTask.Fake25ptCalibration)
          {
            BringToFront();
          }
        }
      }

    }

    #region Ui implementation

    public void Close()
    {
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);

      // change the target location to reflect user changes
      if (task is CalibrationTask calibTask)
      {
        // Unlike the Task setter, this does not check the first point's X, so every resize with a
        // CalibrationTask set replaces the targets, including the defaults.
        CalibrationPoint[] points = calibTask.ToPoints;

        if (calibTask.TenMilCircle)
        {
          this.xTenMilInPix = (int)(10.0f / calibTask.ActiveX * this.Size.Width);
          this.yTenMilInPix = (int)(10.0f / calibTask.ActiveY * this.Size.Height);

          calibrationTargets = new CalibrationTarget[points.Length];

          for (int n = 0; n < calibrationTargets.Length; n++)
          {
            calibrationTargets[n] = new CalibrationTarget(ToScreenGeometry(points[n].X, points[n].Y), xTenMilInPix, yTenMilInPix);
          }
        }
        else
        {
          calibrationTargets = new CalibrationTarget[points.Length];

          for (int n = 0; n < calibrationTargets.Length; n++)
          {
            calibrationTargets[n] = new CalibrationTarget(ToScreenGeometry(points[n].X, points[n].Y), targetSize);
          }
        }
      }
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
  }
}
