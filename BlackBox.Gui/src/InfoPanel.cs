/*
 * Shows the application name and version in a small auto-sized label and, once an execution
 * environment is assigned, adds device details. Setting ExecutionEnvironment reads the device and
 * model info from its context, builds the screen size and customer lines once, then calls
 * UpdateInfo. UpdateInfo builds the model, optional barcode, serial, firmware and driver lines. It
 * reads executionEnvironment and device without null checks, so it should only run after a
 * non-null environment has been set. DeviceNotFound and NoDeviceInfo reduce the label back to the
 * app name line.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BlackBox.Core.Tasks;
using BlackBox.Core;

namespace BlackBox.Gui
{
	public class InfoPanel : ContainerControl
	{
		/// <summary>
		/// Labels are padded to this width so the values line up in the fixed-width font; for
		/// example "Customer" (8 characters) gets two trailing spaces before ": ".
		/// </summary>
		const int paddingCount = 10;

		private Label labelInfo;
		private IDevice device;
		private ExecutionEnvironment executionEnvironment;
		private string strModel;
        private string strSerialNumber;
        private string strFirmwareVersion;
        private string strDriverVersion;
		private string strSizeCustomer;
		private string strAppName;
		private string strAppVersion;
		public InfoPanel()
		{			
			strAppName = TaskCommon.GetAppDisplayName();
            strAppVersion = " v" + System.Windows.Forms.Application.ProductVersion;
			labelInfo = new Label();       
			labelInfo.Font = new Font("Consolas", 8);
            labelInfo.Text = Environment.NewLine + strAppName + strAppVersion;
            labelInfo.AutoSize = true;
	        Controls.Add(labelInfo);				
			labelInfo.Visible = true;			
			this.Size = new Size (100, 100);
		}

		private void setStrSizeCustomer(Model.Info info)
		{					
			// Reset first so that assigning the environment again does not append duplicate lines.
			// Each non-null field adds one padded line ending in a newline; if both fields are
			// null the result stays empty.
			strSizeCustomer = string.Empty;
			if(info.Size != null)
			{
				string size = LanguageManager.Instance.GetText("ScreenSize");
				strSizeCustomer += string.Format("{0}: {1}", size.PadRight(paddingCount), info.Size) + Environment.NewLine;
			}
			if(info.Customer != null)
			{
				string customer = LanguageManager.Instance.GetText("Customer");
				strSizeCustomer += string.Format("{0}: {1}", customer.PadRight(paddingCount), info.Customer) + Environment.NewLine;
			}			
		}

		public void UpdateInfo()
		{			
            ExecutionContext context = executionEnvironment.Context;

            string strBarcode = SetBarcodeString();

			// A value in the context overrides the device's own number. It is unboxed as uint, so
			// a value stored as any other type throws InvalidCastException.
			strModel = context["modelNumber"] != null ? ((uint)context["modelNumber"]).ToString() : device.ModelNumber.ToString();
			strSerialNumber =  context["serialNumber"] != null ? ((uint)context["serialNumber"]).ToString() : device.SerialNumber.ToString();
            // The device is queried on the calling thread; only the label assignment below is
            // marshalled to the UI thread.
            strFirmwareVersion = device.GetFirmwareVersion();
            strDriverVersion = device.GetDriverVersion();

			this.InvokeIfRequired(() => 
			{
				string ModelNumber = LanguageManager.Instance.GetText("ModelNumber");
				string SerialNumber = LanguageManager.Instance.GetText("SerialNumber");
				string FirmwareVersion = LanguageManager.Instance.GetText("FirmwareVersion");
				string DriverVersion = LanguageManager.Instance.GetText("DriverVersion");
                // strBarcode is either empty or already ends in a newline, so it fits between the
                // model and serial lines without leaving a blank line.
                labelInfo.Text = Environment.NewLine + strAppName + strAppVersion + Environment.NewLine + 
                                                            string.Format("{0}: {1}", ModelNumber.PadRight(paddingCount), strModel)+ Environment.NewLine +  
                                                            strBarcode + string.Format("{0}: {1}", SerialNumber.PadRight(paddingCount), strSerialNumber) + Environment.NewLine + 
                                                            string.Format("{0}: {1}", FirmwareVersion.PadRight(paddingCount), strFirmwareVersion) + Environment.NewLine + 
                                                            string.Format("{0}: {1}", DriverVersion.PadRight(paddingCount), strDriverVersion) + Environment.NewLine + 
                                                            strSizeCustomer;
			});
		}

		public void DeviceNotFound(IDevice device)
		{
			this.InvokeIfRequired(() => 
			{                
                // Replaces all device details with one message line, keeping only the app name
                // line above it.
                labelInfo.Text = Environment.NewLine + strAppName  + strAppVersion + Environment.NewLine +  "No device connected.";
			});
		}

		public void NoDeviceInfo()
		{
			this.InvokeIfRequired(() =>
			{
                labelInfo.Text = Environment.NewLine + strAppName + strAppVersion;
			});
		}


		public ExecutionEnvironment ExecutionEnvironment {
			get {
				return executionEnvironment;
			}
			set {
				executionEnvironment = value;
				if (executionEnvironment != null) {
					ExecutionContext context = executionEnvironment.Context;
					this.device = context ["device"] as IDevice;
					// If the context has no "model" entry of type Model, the as-cast yields null
					// and reading InfoSettings throws.
					Model.Info info = (context["model"] as Model).InfoSettings;
					setStrSizeCustomer(info);
					UpdateInfo();
				}
			}
		}

        private string SetBarcodeString()
        {
            ExecutionContext context = executionEnvironment.Context;
            
            string strBarcode = string.Empty;
            // Showing the serial number as a barcode takes precedence, so when both flags are set
            // the scanned barcode is not shown.
            if (executionEnvironment.DisplaySerialNoAsBarcode)
            {
                BlackBox.Core.BarcodeDecoder barcode = new BlackBox.Core.BarcodeDecoder();                
                barcode.ConvertNWSerialToSmartBarcode(device.SerialNumber, out strBarcode);
            }
            else if (executionEnvironment.DisplayScannedBarcode && (context["partSerialNumber"] != null))
            {                
                strBarcode = (string)context["partSerialNumber"];
            }

            // The localized prefix and newline are added only when some barcode text was produced;
            // otherwise an empty string is returned and no line appears.
            if (!string.IsNullOrEmpty(strBarcode))
            {
                string barcode = LanguageManager.Instance.GetText("BarcodeNumber");
                strBarcode = string.Format("{0}: {1}", barcode.PadRight(paddingCount), strBarcode) + Environment.NewLine;
            }

            return strBarcode;
        }
    }
}
