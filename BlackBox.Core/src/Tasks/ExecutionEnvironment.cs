/*
 * Runs one test cycle per connected unit and repeats it until terminated. Each cycle opens a
 * temporary archive with an in-memory log, then runs device enumeration on a worker thread. Each
 * stage's Complete handler either starts the next stage (selection, start, main, complete tasks)
 * or sets the completed flag. The calling thread polls that flag, then disconnects the device,
 * repacks the archive under a unique final name, optionally writes the XML unit report, and clears
 * per-unit context keys. Tasks share state through the ExecutionContext dictionary (device,
 * package, logger, number overrides); settings read from the selected model control naming and
 * form behaviour.
 */
using BlackBox.Core.AppSettings;
using BlackBox.Core.DurianConnection;
using BlackBox.Core.Services;
using BlackBox.Core.SigmaSure;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;

namespace BlackBox.Core.Tasks
{

	public class ExecutionEnvironment
	{

		/// <summary>
		/// Every event here uses the same accessor pattern: read the handler, build the combined or
		/// reduced delegate, and store it only if the field still holds the value that was read. If
		/// another thread changed it in between, CompareExchange returns the newer value and the
		/// loop retries, so concurrent subscribe and unsubscribe calls never overwrite each other.
		/// </summary>
		public event DeviceChangeHandler DeviceSelected
		{
			add
			{
				DeviceChangeHandler current = this.deviceSelectedHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceSelectedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				DeviceChangeHandler current = this.deviceSelectedHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceSelectedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event DeviceChangeHandler DeviceNotFound
		{
			add
			{
				DeviceChangeHandler current = this.deviceNotFoundHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceNotFoundHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				DeviceChangeHandler current = this.deviceNotFoundHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceNotFoundHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event DeviceChangeHandler DeviceRemoved
		{
			add
			{
				DeviceChangeHandler current = this.deviceRemovedHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceRemovedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				DeviceChangeHandler current = this.deviceRemovedHandler;
				DeviceChangeHandler previous;
				do
				{
					previous = current;
					DeviceChangeHandler updated = (DeviceChangeHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<DeviceChangeHandler>(ref this.deviceRemovedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event EventHandler Terminated
		{
			add
			{
				EventHandler current = this.terminatedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.terminatedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				EventHandler current = this.terminatedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.terminatedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event EventHandler InfoUpdated
		{
			add
			{
				EventHandler current = this.infoUpdatedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.infoUpdatedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				EventHandler current = this.infoUpdatedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.infoUpdatedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event EventHandler PassFailFormClicked
		{
			add
			{
				EventHandler current = this.passFailFormClickedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.passFailFormClickedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				EventHandler current = this.passFailFormClickedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.passFailFormClickedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event EventHandler NWZClosed
		{
			add
			{
				EventHandler current = this.nwzClosedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.nwzClosedHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				EventHandler current = this.nwzClosedHandler;
				EventHandler previous;
				do
				{
					previous = current;
					EventHandler updated = (EventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<EventHandler>(ref this.nwzClosedHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		public event TaskEventHandler MainTaskComplete
		{
			add
			{
				TaskEventHandler current = this.mainTaskCompleteHandler;
				TaskEventHandler previous;
				do
				{
					previous = current;
					TaskEventHandler updated = (TaskEventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<TaskEventHandler>(ref this.mainTaskCompleteHandler, updated, previous);
				}
				while (current != previous);
			}
			remove
			{
				TaskEventHandler current = this.mainTaskCompleteHandler;
				TaskEventHandler previous;
				do
				{
					previous = current;
					TaskEventHandler updated = (TaskEventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<TaskEventHandler>(ref this.mainTaskCompleteHandler, updated, previous);
				}
				while (current != previous);
			}
		}

		/// <summary>
		/// Filled from the model's "formSettings" section by UpdateSettings and exposed through the
		/// read-only properties below; every flag is false unless the section sets it.
		/// </summary>
		private struct FormSettings
		{
			public bool bAutoCloseWhenPass;
			public bool bDisplaySerialNoAsBarcode;
			public bool bDisplayScannedBarcode;
			public bool bEnablePixelMapForm;
		}

		/// <summary>
		/// Controls how CreateUniqueNwzName builds the archive name; filled from the "nwzSettings"
		/// section.
		/// </summary>
		private struct NWZSettings
		{
			public bool bUseScannedBarcodeForNwzName;
			public bool bAppendTimeStamp;
		}

		/// <summary>
		/// sGUID and sStation go into the unit report's constructor; sFqnPath prefixes the archive
		/// attachment path in CompleteUnitReport.
		/// </summary>
		private struct SigmasureSettings
		{
			public string sFqnPath;
			public string sGUID;
			public string sStation;
		}

		/// <summary>
		/// Fixed name inside FileOutputPath; OpenNWZ uses FileMode.Create, so a leftover file from
		/// an earlier cycle is overwritten.
		/// </summary>
		private const string tempNwzName = "temp.nwz";

		private ExecutionEnvironment.NWZSettings nwzSettings;
		private ExecutionEnvironment.FormSettings formSettings;
		private ExecutionEnvironment.SigmasureSettings SigmaSettings;
		private DeviceChangeHandler deviceSelectedHandler;
		private DeviceChangeHandler deviceNotFoundHandler;
		private DeviceChangeHandler deviceRemovedHandler;
		private EventHandler terminatedHandler;
		private EventHandler infoUpdatedHandler;
		private EventHandler passFailFormClickedHandler;
		private EventHandler nwzClosedHandler;
		private TaskEventHandler mainTaskCompleteHandler;
		private string tempfilePath;
		/// <summary>
		/// Set by CloseNWZ to the final archive path without extension, then read and cleared by
		/// CompleteUnitReport, so CloseNWZ must run before OutputUnitReport.
		/// </summary>
		private string nwzFullPath;
		/// <summary>
		/// Reset to 0 at the start of each cycle; set from context overrides or from the device by
		/// UpdateModelSerialForNwzName.
		/// </summary>
		private uint modelNumber;
		private uint serialNumber;
		private ExecutionContext context;
		private ILogService logger;
		private MultiWriter logWriter;
		/// <summary>
		/// Replaced on every OpenNWZ; collects a copy of all log output for the current unit, which
		/// is written as logger.log when the archive closes.
		/// </summary>
		private StreamWriter memLog = new StreamWriter(new MemoryStream());
		private IConnectionService connectionService;
		private DeviceEnumerationTask deviceEnumerator;
		private DeviceSelectorTask deviceSelector;
		private ITaskCollection startTasks;
		private ITaskCollection completeTasks;
		private ITaskCollection mainTasks;
		/// <summary>
		/// The collection that Resume forwards to; it moves from start to main to complete tasks as
		/// each stage finishes.
		/// </summary>
		private ITaskCollection currentTasks;
		/// <summary>
		/// Polled by WaitForDeviceToConnect; any handler that ends the chain sets it to true.
		/// </summary>
		private bool completed;
		/// <summary>
		/// Set only by Terminate and never cleared in this class, so once set, Execute stops
		/// looping after the current cycle.
		/// </summary>
		private bool terminating;
		/// <summary>
		/// Accumulated by OnTaskFailOrAbort across all stages; written as error.log and emptied in
		/// CloseNWZ.
		/// </summary>
		private string errorLog;
		private string resultLog;
		private SigmaSureReport sigmaReport;
		private IPackageService package;
		private FileStream nwzFile;
		/// <summary>
		/// Makes CloseNWZ a no-op on a second call, for example when OnMainTasksComplete has
		/// already closed the archive and the finally block in WaitForDeviceToConnect closes it
		/// again.
		/// </summary>
		private bool bIsNWZOpen;
		/// <summary>
		/// Reset when a unit's verdict is raised to a listener, set again by PassFailFormClicked
		/// (or Terminate); WaitForDeviceToConnect waits on it before the unit is disconnected and its archive closed.
		/// </summary>
		private readonly ManualResetEvent verdictGiven = new ManualResetEvent(true);
		public bool Completed
		{
			get
			{
				return this.completed;
			}
		}

		/// <summary>
		/// Decides whether "_failed" is appended to archive names; set to true only around the
		/// mid-run close in OnMainTasksComplete.
		/// </summary>
		public bool IsPassed
		{
			get;
			set;
		}

		/// <summary>
		/// When either IsRestarting or IsReconnecting is set, a device removal does not abort the
		/// run, and selecting a device does not start a new unit report.
		/// </summary>
		public bool IsRestarting
		{
			get;
			set;
		}

		public bool IsReconnecting
		{
			get;
			set;
		}

		public ExecutionContext Context
		{
			get
			{
				return this.context;
			}
		}

		public ITaskCollection Task
		{
			get
			{
				return this.mainTasks;
			}
		}

		public ITaskCollection StartTask
		{
			get
			{
				return this.startTasks;
			}
		}

		public ITaskCollection CompleteTask
		{
			get
			{
				return this.completeTasks;
			}
		}

		public MultiWriter LogWriter
		{
			get
			{
				return this.logWriter;
			}
		}

		public bool AutoCloseWhenPass
		{
			get
			{
				return this.formSettings.bAutoCloseWhenPass;
			}
		}

		public bool DisplaySerialNoAsBarcode
		{
			get
			{
				return this.formSettings.bDisplaySerialNoAsBarcode;
			}
		}

		public bool DisplayScannedBarcode
		{
			get
			{
				return this.formSettings.bDisplayScannedBarcode;
			}
		}

		public bool EnablePixelMapForm
		{
			get
			{
				return this.formSettings.bEnablePixelMapForm;
			}
		}

		/// <summary>
		/// SetFlow runs before the context exists, which works because SetFlow only subscribes to
		/// task collections. Models must be loaded before the connection service is built, so that
		/// AddDeviceModels can register every model's connections.
		/// </summary>
		public ExecutionEnvironment(Flow flow = null)
		{
			if (flow != null)
			{
				this.SetFlow(flow);
			}
			this.context = new ExecutionContext();
			this.context["ExecutionEnvironment"] = this;
			this.logWriter = new MultiWriter();
			this.logger = new LogService(this.logWriter);
			this.context["logger"] = this.logger;
			string appName = TaskCommon.GetAppName();
			// The application name decides whether built-in models are read from a folder or from
			// embedded resources. Custom models are always loaded from disk afterwards.
			if (appName == "WhiteBox")
			{
				Model.LoadAll("models");
			}
			else
			{
				Model.LoadAllFromResources("models");
			}
			Model.LoadAll("custom_models");
			this.context["models"] = Model.Models;
			this.connectionService = new DurianConnectionService(this.context);
			ExecutionEnvironment.AddDeviceModels(this.connectionService);
			this.connectionService.DeviceRemoved += new DeviceChangeHandler(this.OnDeviceRemoved);
			this.context["connectionService"] = this.connectionService;
			this.deviceEnumerator = new DeviceEnumerationTask("DeviceEnumeration", this.connectionService);
			this.deviceEnumerator.Complete += new TaskEventHandler(this.OnDeviceEnumerationComplete);
			this.deviceEnumerator.DeviceNotFound += new DeviceChangeHandler(this.OnDeviceNotFound);
			this.deviceSelector = new DeviceSelectorTask("deviceSelection", this.connectionService);
			this.deviceSelector.Complete += new TaskEventHandler(this.OnDeviceSelectionComplete);
			this.deviceSelector.DeviceSelected += new DeviceChangeHandler(this.OnDeviceSelected);
			this.PassFailFormClicked += (sender, args) => this.verdictGiven.Set();
			this.IsPassed = false;
		}

		/// <summary>
		/// Fills only the collections that are still null and returns true if it took any of them.
		/// For example, after SetFlow(a), a call to SetFlow(b) returns false and keeps a's tasks,
		/// so ClearFlow must be called first to swap flows.
		/// </summary>
		public bool SetFlow(Flow flow)
		{
			if (flow == null)
			{
				return false;
			}
			bool result = false;
			if (this.startTasks == null)
			{
				this.startTasks = flow.StartTasks;
				this.startTasks.Complete += new TaskEventHandler(this.OnStartTasksComplete);
				this.startTasks.TaskFailOrAbort += new TaskEventHandler(this.OnTaskFailOrAbort);
				result = true;
			}
			if (this.completeTasks == null)
			{
				this.completeTasks = flow.CompleteTasks;
				this.completeTasks.Complete += new TaskEventHandler(this.OnCompleteTasksComplete);
				this.completeTasks.TaskFailOrAbort += new TaskEventHandler(this.OnTaskFailOrAbort);
				result = true;
			}
			if (this.mainTasks == null)
			{
				this.mainTasks = flow.MainTasks;
				this.mainTasks.Complete += new TaskEventHandler(this.OnMainTasksComplete);
				this.mainTasks.TaskFailOrAbort += new TaskEventHandler(this.OnTaskFailOrAbort);
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Removing a freshly created delegate works because delegate removal matches on target and
		/// method, not on instance.
		/// </summary>
		public void ClearFlow()
		{
			if (this.startTasks != null)
			{
				this.startTasks.Complete -= new TaskEventHandler(this.OnStartTasksComplete);
				this.startTasks.TaskFailOrAbort -= new TaskEventHandler(this.OnTaskFailOrAbort);
				this.startTasks = null;
			}
			if (this.completeTasks != null)
			{
				this.completeTasks.Complete -= new TaskEventHandler(this.OnCompleteTasksComplete);
				this.completeTasks.TaskFailOrAbort -= new TaskEventHandler(this.OnTaskFailOrAbort);
				this.completeTasks = null;
			}
			if (this.mainTasks != null)
			{
				this.mainTasks.Complete -= new TaskEventHandler(this.OnMainTasksComplete);
				this.mainTasks.TaskFailOrAbort -= new TaskEventHandler(this.OnTaskFailOrAbort);
				this.mainTasks = null;
			}
		}

		/// <summary>
		/// Blocks the caller. With autoReset set, it runs cycles until Terminate is called, each
		/// after the operator has answered the last unit's verdict; without it, it runs exactly
		/// one cycle. Terminated is raised only when the loop ended through Terminate.
		/// </summary>
		public void Execute(bool autoReset = true)
		{
			do
			{
				this.WaitForDeviceToConnect(autoReset);
			}
			while (!this.terminating && autoReset);
			if (this.terminating)
			{
				EventHandler eventHandler = this.terminatedHandler;
				if (eventHandler != null)
				{
					eventHandler(this, null);
				}
			}
		}

		public void Resume()
		{
			if (this.currentTasks != null)
			{
				this.currentTasks.Resume(this.context);
			}
		}

		/// <summary>
		/// One unit cycle. The archive and the log capture are opened on this thread, and the whole
		/// task chain runs from the worker thread and the event callbacks it triggers. With
		/// waitForVerdict, the unit stays connected and its archive open until the verdict is answered.
		/// </summary>
		private void WaitForDeviceToConnect(bool waitForVerdict)
		{
			this.modelNumber = 0u;
			this.serialNumber = 0u;
			try
			{
				try
				{
					this.OpenNWZ();
					Thread thread = new Thread(delegate()
					{
						ExceptionHandlers.RecordExceptions(new Action(this.StartExecution));
					});
					// Reset before the thread starts so the poll below does not exit on the
					// previous cycle's true value.
					this.completed = false;
					thread.Start();
					while (!this.completed)
					{
						Thread.Sleep(10);
					}
					thread.Join();
					if (waitForVerdict)
					{
						this.verdictGiven.WaitOne();
					}
				}
				catch (Exception ex)
				{
					if (this.logger != null)
					{
						this.logger.Log(ex.ToString());
					}
				}
			}
			finally
			{
				IDevice device = this.context["device"] as IDevice;
				if (device != null)
				{
					device.Disconnect();
				}
				this.CloseNWZ();
				this.OutputUnitReport();
				EventHandler eventHandler = this.nwzClosedHandler;
				if (eventHandler != null)
				{
					eventHandler(this, null);
				}
				// Clears per-unit overrides so the next unit's name is not built from this unit's
				// numbers or barcode.
				this.Context.Remove("modelNumber");
				this.Context.Remove("serialNumber");
				this.Context.Remove("partSerialNumber");
				this.Context.Remove("cumulativeResult");
			}
		}

		/// <summary>
		/// Creates a fresh memory log, attaches it to the shared writer, and opens the temporary
		/// archive. The package is put into the context so tasks can add entries to it.
		/// </summary>
		public void OpenNWZ()
		{
			this.package = null;
			this.nwzFile = null;
			this.memLog = new StreamWriter(new MemoryStream());
			this.logWriter.Add(this.memLog);
			this.logWriter.Start();
			string fileOutputPath = TaskCommon.FileOutputPath;
			if (!Directory.Exists(fileOutputPath))
			{
				Directory.CreateDirectory(fileOutputPath);
			}
			this.tempfilePath = Path.Combine(TaskCommon.FileOutputPath, tempNwzName);
			this.nwzFile = new FileStream(this.tempfilePath, FileMode.Create, FileAccess.ReadWrite);
			this.package = new PackageService(this.nwzFile);
			this.context["package"] = this.package;
			this.bIsNWZOpen = true;
		}

		/// <summary>
		/// error.log and result.log are written only when they have content, while logger.log is
		/// always written. Each is a separate entry in the package.
		/// </summary>
		public void CloseNWZ()
		{
			if (this.bIsNWZOpen)
			{
				// The shared writer copies its last lines into memLog and is closed (memLog with it)
				// before logger.log is written, and memLog is detached, so the next OpenNWZ starts
				// from a new memory log.
				MemoryStream memoryStream = this.memLog.BaseStream as MemoryStream;
				if (this.logWriter != null)
				{
					this.logWriter.Close();
					this.logWriter.Remove(this.memLog);
				}
				try
				{
					if (this.package != null)
					{
						if (!string.IsNullOrEmpty(this.errorLog))
						{
							using (TextWriter errorWriter = new StreamWriter(this.package.Create("error.log", "text/plain").GetStream()))
							{
								errorWriter.Write(this.errorLog);
							}
							this.errorLog = string.Empty;
						}
						if (!string.IsNullOrEmpty(this.resultLog))
						{
							using (TextWriter resultWriter = new StreamWriter(this.package.Create("result.log", "text/plain").GetStream()))
							{
								resultWriter.Write(this.resultLog);
							}
							this.resultLog = string.Empty;
						}
						using (TextWriter loggerWriter = new StreamWriter(this.package.Create("logger.log", "text/plain").GetStream()))
						{
							// GetBuffer returns the whole underlying array, including unused
							// capacity filled with zero bytes. Trim(new char[1]) strips those '\0'
							// characters from the decoded text.
							byte[] buffer = memoryStream.GetBuffer();
							loggerWriter.Write(System.Text.Encoding.UTF8.GetString(buffer).Trim(new char[1]));
						}
					}
				}
				catch (ObjectDisposedException)
				{
				}
				if (this.package != null)
				{
					this.package.Close();
				}
				if (this.nwzFile != null)
				{
					this.nwzFile.Close();
					if (!string.IsNullOrEmpty(this.tempfilePath))
					{
						// In report mode, the name uses the part number and serial of the first
						// Product in the report category, falling back to the model and serial
						// numbers. The start time has its colons removed and is cut at the first
						// dot; for example, a value ending in 10:15:30.250 ends in 101530.
						if (this.Context.IsSigmaSure)
						{
							string partNumber = this.modelNumber.ToString();
							string partSerial = this.serialNumber.ToString();
							string startTime = this.sigmaReport.unitReport.starttime.Replace(":", "");
							startTime = startTime.Substring(0, startTime.IndexOf("."));
							if (this.sigmaReport.unitReport.Category.Items.Count > 0)
							{
								Product product = (Product)this.sigmaReport.unitReport.Category.Items[0];
								partNumber = product.partno;
								partSerial = product.serialno;
							}
							this.nwzFullPath = this.CreateUniqueUnitReportName(partNumber, partSerial, startTime, this.sigmaReport.unitReport.TestRun.grade);
						}
						else
						{
							this.nwzFullPath = this.CreateUniqueNwzName(this.modelNumber, this.serialNumber);
						}
						// Each entry of the temporary archive is extracted to the working
						// directory and added to a new password-protected zip saved as the final
						// name plus ".nwz". The second pass then deletes those extracted files and
						// the temporary archive.
						using (ZipFile outputZip = new ZipFile())
						{
							outputZip.Password = "<ZIP_PASSWORD>";
							using (ZipFile tempZip = ZipFile.Read(this.tempfilePath))
							{
								foreach (ZipEntry entry in tempZip)
								{
									entry.Extract(ExtractExistingFileAction.OverwriteSilently);
									outputZip.AddFile(entry.FileName);
								}
							}
							outputZip.Save(this.nwzFullPath + ".nwz");
						}
						using (ZipFile tempZip = ZipFile.Read(this.tempfilePath))
						{
							foreach (ZipEntry entry in tempZip)
							{
								File.Delete(entry.FileName);
							}
						}
						File.Delete(this.tempfilePath);
					}
				}
				this.bIsNWZOpen = false;
			}
		}

		/// <summary>
		/// Writes the report only in report mode and only when CompleteUnitReport returns a name.
		/// The empty namespace pair stops xsi and xsd declarations from being emitted, and
		/// UTF8Encoding(false) writes no byte order mark. Writing to .tmp and then renaming means
		/// the .xml name appears only once serialization has finished.
		/// </summary>
		private void OutputUnitReport()
		{
			if (this.Context.IsSigmaSure)
			{
				string reportName = null;
				this.CompleteUnitReport(out reportName);
				XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
				xmlSerializerNamespaces.Add("", "");
				XmlWriterSettings settings = new XmlWriterSettings
				{
					Indent = true,
					CloseOutput = true,
					Encoding = new System.Text.UTF8Encoding(false)
				};
				if (reportName != null && reportName != "")
				{
					using (XmlWriter xmlWriter = XmlWriter.Create(reportName + ".tmp", settings))
					{
						XmlSerializer xmlSerializer = new XmlSerializer(this.sigmaReport.unitReport.GetType());
						xmlSerializer.Serialize(xmlWriter, this.sigmaReport.unitReport, xmlSerializerNamespaces);
					}
					File.Move(reportName + ".tmp", reportName + ".xml");
				}
			}
		}

		private void StartExecution()
		{
			this.completed = false;
			this.deviceEnumerator.Execute(this.context);
		}

		/// <summary>
		/// Aborts whichever stages are currently running. Stages that are not running, and
		/// collections not set by SetFlow, are skipped.
		/// </summary>
		public void Abort()
		{
			if (this.deviceEnumerator.IsRunning)
			{
				this.deviceEnumerator.Abort();
			}
			if (this.deviceSelector.IsRunning)
			{
				this.deviceSelector.Abort();
			}
			if (this.completeTasks != null && this.completeTasks.IsRunning)
			{
				this.completeTasks.Abort();
			}
			if (this.startTasks != null && this.startTasks.IsRunning)
			{
				this.startTasks.Abort();
			}
			if (this.mainTasks != null && this.mainTasks.IsRunning)
			{
				this.mainTasks.Abort();
			}
		}

		/// <summary>
		/// If a cycle is still running, each main task's RunCount is set to its RunLimit before the
		/// running stages are aborted.
		/// </summary>
		public void Terminate()
		{
			this.terminating = true;
			this.verdictGiven.Set();
			if (!this.completed)
			{
				if (this.mainTasks != null)
				{
					foreach (ITask task in this.mainTasks)
					{
						task.RunCount = task.RunLimit;
					}
				}
				this.Abort();
			}
		}

		/// <summary>
		/// Refreshes the numbers used for naming and raises InfoUpdated with the device, not this
		/// object, as the sender.
		/// </summary>
		public void UpdateInfo(IDevice device)
		{
			this.UpdateModelSerialForNwzName(device);
			EventHandler eventHandler = this.infoUpdatedHandler;
			if (eventHandler != null)
			{
				eventHandler(device, null);
			}
		}

		/// <summary>
		/// During a restart or reconnect, only the DeviceRemoved event is forwarded. Otherwise an
		/// unfinished run is aborted and marked completed, and the device key is removed from the
		/// context.
		/// </summary>
		private void OnDeviceRemoved(IDevice device)
		{
			if (!this.IsRestarting && !this.IsReconnecting)
			{
				if (!this.completed)
				{
					if (this.mainTasks != null)
					{
						foreach (ITask task in this.mainTasks)
						{
							task.RunCount = task.RunLimit;
						}
					}
					this.Abort();
					this.completed = true;
				}
				this.Context.Remove("device");
			}
			DeviceChangeHandler deviceChangeHandler = this.deviceRemovedHandler;
			if (deviceChangeHandler != null)
			{
				deviceChangeHandler(device);
			}
		}

		/// <summary>
		/// A missing (null) result compares unequal to PASSED, so it ends the cycle like a failure.
		/// </summary>
		private void OnDeviceEnumerationComplete(ITask sender, TaskEventArgs args)
		{
			if (args.Result == new TaskResult?(TaskResult.PASSED))
			{
				this.context.DeviceList = this.connectionService.AvailableDevices;
				if (this.deviceSelector != null)
				{
					this.deviceSelector.Execute(this.context);
					return;
				}
			}
			else
			{
				this.completed = true;
			}
		}

		/// <summary>
		/// currentTasks points to the start tasks even when selection failed; in that case the
		/// failure is the unit's verdict and completed ends the cycle.
		/// </summary>
		private void OnDeviceSelectionComplete(ITask sender, TaskEventArgs args)
		{
			this.currentTasks = this.startTasks;
			if (args.Result == new TaskResult?(TaskResult.PASSED))
			{
				if (this.startTasks != null)
				{
					this.startTasks.Execute(this.context);
					return;
				}
			}
			else
			{
				this.OnMainTaskComplete(sender, args);
				this.completed = true;
			}
		}

		/// <summary>
		/// UpdateSettings must come before InitialiseUnitReport, because the report takes its
		/// station and GUID from SigmaSettings.
		/// </summary>
		public void OnDeviceSelected(IDevice device)
		{
			this.UpdateModelSerialForNwzName(device);
			this.UpdateSettings();
			if (!this.IsRestarting && !this.IsReconnecting)
			{
				this.InitialiseUnitReport();
			}
			DeviceChangeHandler deviceChangeHandler = this.deviceSelectedHandler;
			if (deviceChangeHandler != null)
			{
				deviceChangeHandler(device);
			}
		}

		private void OnDeviceNotFound(IDevice device)
		{
			DeviceChangeHandler deviceChangeHandler = this.deviceNotFoundHandler;
			if (deviceChangeHandler != null)
			{
				deviceChangeHandler(device);
			}
		}

		/// <summary>
		/// Main tasks run only if the start tasks passed; any other result is the unit's verdict
		/// and ends the cycle without running complete tasks.
		/// </summary>
		private void OnStartTasksComplete(ITask sender, TaskEventArgs args)
		{
			this.currentTasks = this.mainTasks;
			if (args.Result == new TaskResult?(TaskResult.PASSED))
			{
				this.mainTasks.Execute(this.context);
				return;
			}
			this.OnMainTaskComplete(sender, args);
			this.completed = true;
		}

		private void OnCompleteTasksComplete(ITask sender, TaskEventArgs args)
		{
			this.completed = true;
		}

		/// <summary>
		/// When more than one device is listed (the current one included) and the main tasks passed
		/// or returned PASSED_BIN2, the current device is disconnected and removed from the list,
		/// and selection runs again for the next one; complete tasks are skipped. For example, with
		/// three devices and a pass, the list drops to two. On the last device, or after a failure,
		/// the list is cleared, complete tasks run, and MainTaskComplete is raised.
		/// </summary>
		private void OnMainTasksComplete(ITask sender, TaskEventArgs args)
		{
			this.currentTasks = this.completeTasks;
			this.resultLog = args.Result.ToString();
			if (this.context.DeviceList.Count > 1 && (args.Result == new TaskResult?(TaskResult.PASSED) || args.Result == new TaskResult?(TaskResult.PASSED_BIN2)))
			{
				// Finalises this unit's archive and report with IsPassed set, so the name has no
				// "_failed" suffix, then opens a fresh archive for the next device. Without this
				// flag, all devices log into the same archive.
				if (sender.SaveSigmaReportOnCompletion)
				{
					this.IsPassed = true;
					this.CloseNWZ();
					this.OutputUnitReport();
					this.IsPassed = false;
					this.OpenNWZ();
				}
				IDevice device = this.context["device"] as IDevice;
				if (device != null)
				{
					device.Disconnect();
					if (this.context.DeviceList.Contains(device))
					{
						this.context.DeviceList.Remove(device);
					}
				}
				this.deviceSelector.Execute(this.context);
				return;
			}
			this.context.DeviceList.Clear();
			// Armed before the complete tasks start, as they may complete the cycle on another thread
			// before MainTaskComplete is raised.
			if (this.mainTaskCompleteHandler != null && !this.terminating)
			{
				this.verdictGiven.Reset();
			}
			this.completeTasks.Execute(this.context);
			this.OnMainTaskComplete(sender, args);
		}

		/// <summary>
		/// Raises MainTaskComplete; a cycle whose verdict was shown is followed by the next only
		/// once it is answered.
		/// </summary>
		private void OnMainTaskComplete(ITask sender, TaskEventArgs args)
		{
			TaskEventHandler taskEventHandler = this.mainTaskCompleteHandler;
			if (taskEventHandler != null)
			{
				// Terminate has answered every verdict still to come.
				if (!this.terminating)
				{
					this.verdictGiven.Reset();
				}
				taskEventHandler(sender, args);
			}
		}

		/// <summary>
		/// Appends one line per failure, such as "[yyyy-MM-dd HH:mm:ss] message", ending in CRLF.
		/// </summary>
		private void OnTaskFailOrAbort(ITask sender, TaskEventArgs args)
		{
			this.errorLog = this.errorLog + string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, args.Message);
		}

		/// <summary>
		/// Registers the connections of every loaded model with the service; models whose
		/// Connections is null are skipped.
		/// </summary>
		private static void AddDeviceModels(IConnectionService connectionService)
		{
			foreach (Model model in Model.Models.Values)
			{
				if (model.Connections != null)
				{
					foreach (ConnectionInfo connection in model.Connections)
					{
						connectionService.AddConnection(connection);
					}
				}
			}
		}

		/// <summary>
		/// Values in the context take precedence over the device's own numbers. The (uint) unboxing
		/// requires the stored object to be exactly a uint, otherwise it throws
		/// InvalidCastException.
		/// </summary>
		private void UpdateModelSerialForNwzName(IDevice device)
		{
			this.modelNumber = ((this.Context["modelNumber"] != null) ? ((uint)this.Context["modelNumber"]) : device.ModelNumber);
			this.serialNumber = ((this.Context["serialNumber"] != null) ? ((uint)this.Context["serialNumber"]) : device.SerialNumber);
		}

		/// <summary>
		/// The serial is padded to 6 digits when the model number is above 9999, otherwise to 7.
		/// For example, model 12345 with serial 42 gives 12345-000042, and model 812 gives
		/// 812-0000042. Timestamp mode returns immediately without checking for an existing file.
		/// The other modes try the base name, then insert _01, _02 and so on, until no file with
		/// that name plus ".nwz" exists.
		/// </summary>
		private string CreateUniqueNwzName(uint p_nModelNumber, uint p_nSerialNumber)
		{
			int index = 0;
			bool found = false;
			string fileOutputPath = TaskCommon.FileOutputPath;
			if (!Directory.Exists(fileOutputPath))
			{
				Directory.CreateDirectory(fileOutputPath);
			}
			string serialText = string.Empty;
			if (p_nModelNumber > 9999u)
			{
				serialText = string.Format("{0:d6}", p_nSerialNumber);
			}
			else
			{
				serialText = string.Format("{0:d7}", p_nSerialNumber);
			}
			if (this.nwzSettings.bAppendTimeStamp)
			{
				return string.Format("{0}\\{1}-{2}_{3}{4}", new object[]
				{
					fileOutputPath,
					p_nModelNumber,
					serialText,
					DateTime.Now.ToString("yyyy_MM_dd-THH_mm_ss"),
					this.IsPassed ? "" : "_failed"
				});
			}
			do
			{
				string candidate = string.Empty;
				// With the barcode option set and a scanned value in the context, the name uses
				// only partSerialNumber; for example, a second unit with the same barcode gets the
				// suffix _01.
				if (this.nwzSettings.bUseScannedBarcodeForNwzName && this.Context["partSerialNumber"] != null)
				{
					candidate = ((index > 0) ? string.Format("{2}\\{0}_{1:D2}{3}", new object[]
					{
						this.Context["partSerialNumber"].ToString(),
						index,
						fileOutputPath,
						this.IsPassed ? "" : "_failed"
					}) : string.Format("{1}\\{0}{2}", this.Context["partSerialNumber"].ToString(), fileOutputPath, this.IsPassed ? "" : "_failed"));
				}
				else
				{
					candidate = ((index > 0) ? string.Format("{3}\\{0}-{1}_{2:D2}{4}", new object[]
					{
						p_nModelNumber,
						serialText,
						index,
						fileOutputPath,
						this.IsPassed ? "" : "_failed"
					}) : string.Format("{2}\\{0}-{1}{3}", new object[]
					{
						p_nModelNumber,
						serialText,
						fileOutputPath,
						this.IsPassed ? "" : "_failed"
					}));
				}
				if (!File.Exists(candidate + ".nwz"))
				{
					found = true;
					return candidate;
				}
				index++;
			}
			while (!found);
			return null;
		}

		/// <summary>
		/// Builds part_serial_time_grade. If that file already exists with ".nwz", the counter goes
		/// before the grade, as in part_serial_time_01_grade, and increases until the name is free.
		/// </summary>
		private string CreateUniqueUnitReportName(string p_sPartNumber, string p_sSerialNumber, string time, string grade)
		{
			int index = 0;
			bool found = false;
			string fileOutputPath = TaskCommon.FileOutputPath;
			if (!Directory.Exists(fileOutputPath))
			{
				Directory.CreateDirectory(fileOutputPath);
			}
			do
			{
				string candidate = (index > 0) ? string.Format("{5}\\{0}_{1}_{2}_{3:D2}_{4}", new object[]
				{
					p_sPartNumber,
					p_sSerialNumber,
					time,
					index,
					grade,
					fileOutputPath
				}) : string.Format("{4}\\{0}_{1}_{2}_{3}", new object[]
				{
					p_sPartNumber,
					p_sSerialNumber,
					time,
					grade,
					fileOutputPath
				});
				if (!File.Exists(candidate + ".nwz"))
				{
					found = true;
					return candidate;
				}
				index++;
			}
			while (!found);
			return null;
		}

		/// <summary>
		/// Copies the report flag and category from the selected model into the context. Without a
		/// model, the context keeps its previous values. The new report records the station, GUID,
		/// machine name, Windows user and the application's name, version and path.
		/// </summary>
		private void InitialiseUnitReport()
		{
			if (this.Context["model"] != null)
			{
				Model model = this.Context["model"] as Model;
				this.Context.IsSigmaSure = model.IsSigmaSure;
				this.Context.SigmaSureCategory = model.SigmaSureCategory;
			}
			if (this.Context.IsSigmaSure)
			{
				this.sigmaReport = new SigmaSureReport(TaskCommon.GetAppName(), this.Context.SigmaSureCategory, this.SigmaSettings.sStation, this.SigmaSettings.sGUID, Environment.MachineName, WindowsIdentity.GetCurrent().Name, Application.ProductName, Application.ProductVersion, Application.ExecutablePath);
				this.Context.SigmaReport = this.sigmaReport;
			}
		}

		/// <summary>
		/// Sets the end time, then attaches the archive as the report's FQNPath (set by
		/// SetSigmaSureInfoTask), or else sFqnPath, plus the file name after the last backslash
		/// plus ".nwz". For example, prefix P and the path out\812-0000042 give P812-0000042.nwz.
		/// Clearing nwzFullPath makes a second call add no attachment and return a null name.
		/// </summary>
		private void CompleteUnitReport(out string reportName)
		{
			reportName = null;
			this.sigmaReport.unitReport.endtime = TaskCommon.GetCurrentDateTimeInISO8601Format();
			if (!string.IsNullOrEmpty(this.nwzFullPath))
			{
				reportName = this.nwzFullPath;
				ValueAttachment valueAttachment = new ValueAttachment();
				valueAttachment.name = "NWZ file";
				valueAttachment.fqn = (string.IsNullOrEmpty(this.sigmaReport.FQNPath) ? this.SigmaSettings.sFqnPath : this.sigmaReport.FQNPath) + this.nwzFullPath.Substring(this.nwzFullPath.LastIndexOf("\\") + 1) + ".nwz";
				valueAttachment.type = "application/nwz";
				this.sigmaReport.AddAttachement(valueAttachment);
				this.nwzFullPath = null;
			}
		}

		/// <summary>
		/// Has the EventHandler signature so it can be wired directly to a form event; it re-raises
		/// PassFailFormClicked with this object as the sender.
		/// </summary>
		public void Continue(object sender, EventArgs arg)
		{
			EventHandler eventHandler = this.passFailFormClickedHandler;
			if (eventHandler != null)
			{
				eventHandler(this, null);
			}
		}

		/// <summary>
		/// Each struct is reset to its defaults and then passed, with its section name, to
		/// TaskCommon.UpdateSettingsFromFile; the boxed copy it returns replaces the struct.
		/// Without a model in the context, the previous settings stay.
		/// </summary>
		private void UpdateSettings()
		{
			if (this.Context["model"] != null)
			{
				ApplicationSetting appSettings = (this.Context["model"] as Model).AppSettings;
				this.nwzSettings.bUseScannedBarcodeForNwzName = false;
				this.nwzSettings.bAppendTimeStamp = false;
				this.nwzSettings = (ExecutionEnvironment.NWZSettings)TaskCommon.UpdateSettingsFromFile(this.nwzSettings, appSettings, this.logger, "nwzSettings");
				this.SigmaSettings.sGUID = "";
				this.SigmaSettings.sStation = "";
				this.SigmaSettings.sFqnPath = "";
				this.SigmaSettings = (ExecutionEnvironment.SigmasureSettings)TaskCommon.UpdateSettingsFromFile(this.SigmaSettings, appSettings, this.logger, "SigmaSettings");
				this.formSettings.bAutoCloseWhenPass = false;
				this.formSettings.bDisplaySerialNoAsBarcode = false;
				this.formSettings.bDisplayScannedBarcode = false;
				this.formSettings.bEnablePixelMapForm = false;
				this.formSettings = (ExecutionEnvironment.FormSettings)TaskCommon.UpdateSettingsFromFile(this.formSettings, appSettings, this.logger, "formSettings");
			}
		}
	}
}
