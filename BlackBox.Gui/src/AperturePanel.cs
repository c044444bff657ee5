/*
 * Shows aperture calibration progress for one device as on-screen targets. Each calibration state
 * reported through the task's progress callback gets its own circle at a fixed corner, which fills
 * clockwise as samples accumulate. The sliding-direction callback adds or removes arrows during
 * the second passes. Setting Task wires these callbacks and the task lifecycle events, and Close
 * or a new Task unwires them. The handlers only change fields and request a repaint; OnPaint draws
 * whatever targets and arrows exist at that moment, and the panel hides itself when the task
 * completes.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BlackBox.Core.Tasks;
using Durian.Interop.Aperture;

namespace BlackBox.Gui
{
  internal class AperturePanel : AbstractPanel, Ui
  {
    /// <summary>
    /// Diameter in pixels of every target; with its centre 30 px from an edge, a 60 px circle just
    /// touches that edge.
    /// </summary>
    private const int nTargetSize = 60;

    private Core.Tasks.ITask task;

    private ApertureTarget atTopLeft;
    private ApertureTarget atTopRight;
    private ApertureTarget atBottomRight;
    private ApertureTarget atBottomRightSP;
    private ApertureTarget atBottomLeft;
    private ApertureTarget atBottomLeftSP;

    private ApertureMove amBottomRight;
    private ApertureMove amBottomLeft;

    public AperturePanel()
    {
      Dock = DockStyle.Fill;
      DoubleBuffered = true;
    }

    public Type OwnedTaskType
    {
      get { return typeof(ApertureTask); }
    }

    public Core.Tasks.ITask Task
    {
      get { return task; }
      set
      {
        // Unhook every handler from the previous task and drop its targets, so a new task starts
        // from an empty display. The task is cast to ApertureTask to reach the device-specific
        // callbacks.
        if (task != null)
        {
          task.Completing -= OnComplete;
          task.Update -= OnUpdate;
          task.Starting -= OnStart;

          var apTask = task as ApertureTask;
          apTask.OnProgressCallback -= OnProgress;
          apTask.OnSlidingDirectionCallback -= OnSlidingDirection;

          if (atTopLeft != null)
          {
            atTopLeft = null;
          }

          if (atTopRight != null)
          {
            atTopRight = null;
          }

          if (atBottomRight != null)
          {
            atBottomRight = null;
          }

          if (atBottomRightSP != null)
          {
            atBottomRightSP = null;
          }

          if (atBottomLeft != null)
          {
            atBottomLeft = null;
          }

          if (atBottomLeftSP != null)
          {
            atBottomLeftSP = null;
          }
        }
        task = value;
        if (task != null)
        {
          task.Starting += OnStart;
          task.Update += OnUpdate;
          task.Completing += OnComplete;
          var apTask = task as ApertureTask;
          apTask.OnProgressCallback += OnProgress;
          apTask.OnSlidingDirectionCallback += OnSlidingDirection;
        }
      }
    }

    private void OnStart(ITask sender, TaskEventArgs args)
    {
    }

    private void OnComplete(ITask sender, TaskEventArgs args)
    {
      this.InvokeIfRequired(() =>
      {
        Hide();
      });
    }

    /// <summary>
    /// Ignores reports for other devices. The first report for a state only creates its target at
    /// zero completion; later reports set completion to count divided by limit, e.g. 15 of 60
    /// samples gives 0.25, a quarter circle. That ratio must stay within 0 to 1 or the target's
    /// setter throws.
    /// </summary>
    private void OnProgress(uint deviceId, ApertureState p_eApertureState, uint p_nSampleLimit, uint p_nSampleCount)
    {
      var apTask = task as ApertureTask;
      if (deviceId == apTask.Device.Id)
      {
        switch (p_eApertureState)
        {
          case ApertureState.CALIBRATION_ARM_VALID:
          case ApertureState.CALIBRATION_ARM_VALID_COMPLETE:
            if (atTopLeft == null)
            {
              atTopLeft = new ApertureTarget(new Point(30, 30), nTargetSize);
            }
            else
            {
              atTopLeft.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;

          case ApertureState.CALIBRATION_SP_VALID:
          case ApertureState.CALIBRATION_SP_VALID_COMPLETE:
            if (atTopRight == null)
            {
              // Positions use the panel's size when the target is created; a later resize does not
              // move an existing target.
              atTopRight = new ApertureTarget(new Point(Size.Width - 30, 30), nTargetSize);
            }
            else
            {
              atTopRight.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;

          case ApertureState.CALIBRATION_CENTER_DONE:
            if (atBottomRight == null)
            {
              atBottomRight = new ApertureTarget(new Point(Size.Width - 30, Size.Height - 30), nTargetSize);
            }
            else
            {
              atBottomRight.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;

          // Second-pass targets sit 90 px from the side, one target width inward of the first-pass
          // target at 30 px, so both stay visible side by side.
          case ApertureState.CALIBRATION_SECOND_PASS_CENTER_DONE:
            if (atBottomRightSP == null)
            {
              atBottomRightSP = new ApertureTarget(new Point(Size.Width - 90, Size.Height - 30), nTargetSize);
            }
            else
            {
              atBottomRightSP.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;

          case ApertureState.CALIBRATION_ANGLES_DONE:
            if (atBottomLeft == null)
            {
              atBottomLeft = new ApertureTarget(new Point(30, Size.Height - 30), nTargetSize);
            }
            else
            {
              atBottomLeft.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;

          // Same offset as the right-hand second pass, mirrored to the left side.
          case ApertureState.CALIBRATION_SECOND_PASS_ANGLES_DONE:
            if (atBottomLeftSP == null)
            {
              atBottomLeftSP = new ApertureTarget(new Point(90, Size.Height - 30), nTargetSize);
            }
            else
            {
              atBottomLeftSP.Completion = p_nSampleCount / (double)p_nSampleLimit;
            }
            break;
        }

        // Invalidate marks the panel dirty, and Update, run on the UI thread, forces the paint now
        // instead of waiting for the message queue.
        Invalidate();
        this.InvokeIfRequired(() =>
        {
          Update();
        });
      }
    }

    /// <summary>
    /// Keeps at most one arrow per second-pass step. The arrow is created when either flag is set,
    /// its direction is refreshed on later calls, and it is removed when neither flag is set. Any
    /// other state removes both arrows. Only p_bMoveLeft is passed on, so a right-only report gives
    /// an arrow with MoveLeft false.
    /// </summary>
    private void OnSlidingDirection(uint deviceId, ApertureState p_eApertureState, bool p_bMoveLeft, bool p_bMoveRight)
    {
      var apTask = task as ApertureTask;
      if (deviceId == apTask.Device.Id)
      {
        switch (p_eApertureState)
        {
          case ApertureState.CALIBRATION_SECOND_PASS_CENTER_DONE:
            if (p_bMoveLeft || p_bMoveRight)
            {
              if (amBottomRight == null)
              {
                // The arrow's y is 30 px above 90% of the height; for example, 800 px tall gives
                // 720 - 30 = 690.
                amBottomRight = new ApertureMove(new Point(Size.Width - 90, (int)(Size.Height*0.9) - 30), p_bMoveLeft);
              }
              else
              {
                amBottomRight.MoveLeft = p_bMoveLeft;
              }
            }
            else if (amBottomRight != null)
            {
              amBottomRight = null;
            }
            break;

          case ApertureState.CALIBRATION_SECOND_PASS_ANGLES_DONE:
            if (p_bMoveLeft || p_bMoveRight)
            {
              if (amBottomLeft == null)
              {
                amBottomLeft = new ApertureMove(new Point(90, (int)(Size.Height*0.9) - 30), p_bMoveLeft);
              }
              else
              {
                amBottomLeft.MoveLeft = p_bMoveLeft;
              }
            }
            else if (amBottomLeft != null)
            {
              amBottomLeft = null;
            }
            break;

          default:
            if (amBottomRight != null)
            {
              amBottomRight = null;
            }
            if (amBottomLeft != null)
            {
              amBottomLeft = null;
            }
            break;
        }

        Invalidate();
      }
    }

    private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
    {
    }

    /// <summary>
    /// Draws each existing target with a yellow background and green progress, then draws the
    /// arrows last so they appear on top.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      lock (this)
      {
        if (atTopLeft != null)
        {
          atTopLeft.Fill(e.Graphics, Color.Yellow, Color.Green);
        }
        if (atTopRight != null)
        {
          atTopRight.Fill(e.Graphics, Color.Yellow, Color.Green);
        }
        if (atBottomRight != null)
        {
          atBottomRight.Fill(e.Graphics, Color.Yellow, Color.Green);
        }
        if (atBottomRightSP != null)
        {
          atBottomRightSP.Fill(e.Graphics, Color.Yellow, Color.Green);
        }
        if (atBottomLeft != null)
        {
          atBottomLeft.Fill(e.Graphics, Color.Yellow, Color.Green);
        }
        if (atBottomLeftSP != null)
        {
          atBottomLeftSP.Fill(e.Graphics, Color.Yellow, Color.Green);
        }

        if (amBottomRight != null)
        {
          amBottomRight.Fill(e.Graphics, Color.Green);
        }
        if (amBottomLeft != null)
        {
          amBottomLeft.Fill(e.Graphics, Color.Green);
        }
      }
    }

    #region Ui implementation

    /// <summary>
    /// Detaches the same handlers as the Task setter and forgets the task; targets already created
    /// are left in place.
    /// </summary>
    public void Close()
    {
      if (task != null)
      {
        var apTask = task as ApertureTask;
        apTask.OnProgressCallback -= OnProgress;
        apTask.OnSlidingDirectionCallback -= OnSlidingDirection;
        task.Completing -= OnComplete;
        task.Update -= OnUpdate;
        task.Starting -= OnStart;

        task = null;
      }
    }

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
