using System;
using System.Windows.Forms;
using BlackBox.Core;

namespace BlackBox.Gui
{
  public static class ControlExtensions
  {
    /// <summary>
    /// Helper function to save checking if an invoke is required
    /// </summary>
    /// <param name="control">Control to invoke on</param>
    /// <param name="actionToExecute">Action to perform</param>
    /// <param name="errorHandler">Optional error handler</param>
    public static void InvokeIfRequired(this Control control, Action actionToExecute, Action<Exception> errorHandler = null)
    {
      Action recordException = () => ExceptionHandlers.RecordExceptions(actionToExecute);
      Action handleException = () => ExceptionHandlers.HandleExceptions(actionToExecute, errorHandler);

      Action selectedAction = errorHandler != null ? handleException : recordException;

      if (control.InvokeRequired)
      {
        control.Invoke(selectedAction);
      }
      else
      {
        selectedAction();
      }
    }

    /// <summary>
    /// Helper function to save checking if an invoke is required
    /// </summary>
    /// <param name="control">Control to invoke on</param>
    /// <param name="actionToExecute">Action to perform</param>
    /// <param name="errorHandler">Optional error handler</param>
    public static void InvokeAsyncIfRequired(this Control control, Action actionToExecute, Action<Exception> errorHandler = null)
    {
      Action recordException = () => ExceptionHandlers.RecordExceptions(actionToExecute);
      Action handleException = () => ExceptionHandlers.HandleExceptions(actionToExecute, errorHandler);

      Action selectedAction = errorHandler != null ? handleException : recordException;

      if (control.InvokeRequired)
      {
        control.BeginInvoke(selectedAction);
      }
      else
      {
        selectedAction();
      }
    }

    /// <summary>
    /// Helper function to save checking if an invoke is required
    /// </summary>
    /// <param name="control">Control to invoke on</param>
    /// <param name="actionToExecute">Action to perform</param>
    /// <param name="param">Parameter to pass to action</param>
    /// <param name="errorHandler">Optional error handler</param>
    public static void InvokeIfRequired<T>(this Control control, Action<T> actionToExecute, T param, Action<Exception> errorHandler = null)
    {
      Action recordException = () => ExceptionHandlers.RecordExceptions(() => actionToExecute.Invoke(param));
      Action handleException = () => ExceptionHandlers.HandleExceptions(() => actionToExecute.Invoke(param), errorHandler);

      Action selectedAction = errorHandler != null ? handleException : recordException;

      if (control.InvokeRequired)
      {
        control.Invoke(selectedAction);
      }
      else
      {
        selectedAction();
      }
    }

    /// <summary>
    /// Helper function to save checking if an invoke is required
    /// </summary>
    /// <param name="control">Control to invoke on</param>
    /// <param name="actionToExecute">Action to perform</param>
    /// <param name="param">Parameter to pass to action</param>
    /// <param name="errorHandler">Optional error handler</param>
    public static void InvokeAsyncIfRequired<T>(this Control control, Action<T> actionToExecute, T param, Action<Exception> errorHandler = null)
    {
      Action recordException = () => ExceptionHandlers.RecordExceptions(() => actionToExecute.Invoke(param));
      Action handleException = () => ExceptionHandlers.HandleExceptions(() => actionToExecute.Invoke(param), errorHandler);

      Action selectedAction = errorHandler != null ? handleException : recordException;

      if (control.InvokeRequired)
      {
        control.BeginInvoke(selectedAction);
      }
      else
      {
        selectedAction();
      }
    }

  }
}
