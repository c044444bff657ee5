/*
 * Starts the station program: reads the command line, makes the exe's folder the working
 * directory (App.ini, Cultures\, custom_models\ and module assemblies are read relative to it)
 * and runs the main window, all inside the top-level exception handler.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Utilities;
using BlackBox.Utilities.ExceptionHandling;

namespace BlackBox.Gui
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			// UI-thread exceptions reach the top-level handler instead of the WinForms dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Directory.SetCurrentDirectory(TaskCommon.GetAppDir());

			// Null source and folder: the handler logs to the "JalreFen" event source and to
			// Documents\JalreFen\BlackBox.Utilities (the file logger names the folder after the
			// assembly it is in).
			TopLevelExceptionHandler.RunWithExceptionHandling(() =>
			{
				bool run = true;
				CommandLineOptions options = null;
				options = new CommandLineOptions(
					new CommandLineOptions.Option { Parameter = "h|help", Description = "Show the command line options",
						Action = v => { run = false; Report(options.WriteDescriptions()); } });
				// An unknown option throws UnknownCommandLineOptionException, which the handler reports.
				options.Process(args);
				if (run)
				{
					Application.Run(new MainForm());
				}
			},
			ex => Report(ex.Message),
			eventLogSource: null, errorLogDirectory: null);
		}

		/// <summary>
		/// A message box for the operator, and the same text on stderr for a start from a shell.
		/// </summary>
		private static void Report(string text)
		{
			Console.Error.WriteLine(text);
			MessageBox.Show(text, TaskCommon.GetAppDisplayName());
		}
	}
}
