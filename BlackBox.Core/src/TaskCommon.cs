
/*
 * Static helpers shared by tasks. They format native error parameters as text, find the
 * application's name, folder and output path, stamp device details onto images, and load task
 * settings from application settings text. The output path is computed from the executable's drive
 * on first use and cached in fileOutputPath until it is set again. The settings loader walks a
 * settings object's public fields and calls ParseSetting for each one that has a value;
 * ParseSetting splits array text and passes each item to ParseSettingValue, which uses
 * ParseSettingFloats for point and line values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Reflection;
using Durian.Interop.TouchScreen;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Geometry;
using BlackBox.Core.Services;

namespace BlackBox.Core
{
    public class TaskCommon
    {
        /// <summary>
        /// Cached output path; null or empty means FileOutputPath computes it on the next read.
        /// </summary>
        private static string fileOutputPath = null;


        /// <summary>
        /// Returns an empty string when the size is zero or the buffer is null; otherwise the
        /// values joined by ", " inside " (...)". errorBufferSize must not exceed
        /// errorBuffer.Length. Example: a BYTE of 7 and a UINT16 whose bytes are 2C 01 give " (7,
        /// 300)" on a little-endian machine, since BitConverter reads in machine byte order.
        /// </summary>
        public static string CreateErrorCode(DurianParam[] errorBuffer, uint errorBufferSize)
        {
            string errorCode = "";

            if (errorBufferSize != 0 && errorBuffer != null)
            {
                errorCode += " (";

                // Look at each individual value and add the information
                // to the error code.
                for (uint index = 0; index < errorBufferSize; index++)
                {
                    // If this is not the first value, then separate from
                    // the previous value with a comma.
                    if (index > 0)
                        errorCode += ", ";

                    // Determine the type of the value so it can be converted correctly.
                    switch (errorBuffer[index].eType)
                    {
                        // A type not listed here appends nothing, but the separator was already
                        // added, so the result can hold an empty slot such as " (7, )".
                        case DurianParamType.BOOL:
                            errorCode += Convert.ToString(BitConverter.ToBoolean(errorBuffer[index].aParam, 0));
                            break;
                        case DurianParamType.BYTE:
                            errorCode += Convert.ToString(errorBuffer[index].aParam[0]);
                            break;
                        case DurianParamType.UINT16:
                            errorCode += Convert.ToString(BitConverter.ToUInt16(errorBuffer[index].aParam, 0));
                            break;
                        case DurianParamType.UINT32:
                            errorCode += Convert.ToString(BitConverter.ToUInt32(errorBuffer[index].aParam, 0));
                            break;
                        case DurianParamType.SBYTE:
                            // The unchecked cast reinterprets the raw byte, so 0xFF gives -1.
                            errorCode += Convert.ToString(unchecked((sbyte)errorBuffer[index].aParam[0]));
                            break;
                        case DurianParamType.INT16:
                            errorCode += Convert.ToString(BitConverter.ToInt16(errorBuffer[index].aParam, 0));
                            break;
                        case DurianParamType.INT32:
                            errorCode += Convert.ToString(BitConverter.ToInt32(errorBuffer[index].aParam, 0));
                            break;
                        // Convert.ToString formats the float with the current culture, so the
                        // decimal separator can differ between machines.
                        case DurianParamType.FLOAT32:
                            errorCode += Convert.ToString(BitConverter.ToSingle(errorBuffer[index].aParam, 0));
                            break;
                    }
                }

                errorCode += ")";
            }

            return errorCode;
        }

        /// <summary>
        /// Returns the executable's file name without its extension. When that name is BlackBox in
        /// any letter case, it returns the name of the folder holding it instead. Example:
        /// ...\Tools\Calib\BlackBox.exe gives Calib.
        /// </summary>
        public static String GetAppDisplayName()
        {
            string path = System.Windows.Forms.Application.ExecutablePath;
            string appName = Path.GetFileNameWithoutExtension(path);
            if (appName.ToUpper() == "BLACKBOX")
            {
                string folderPath = Path.GetDirectoryName(path);
                var directory = new DirectoryInfo(folderPath);
                appName = directory.Name;
            }
            
            return appName;
        }

        /// <summary>
        /// Same rule as GetAppDisplayName, after which one fixed folder name is replaced by
        /// ENDUSER_SETUP. Output paths and the image info text use that replacement, while
        /// GetAppDisplayName still returns the folder name.
        /// </summary>
        public static String GetAppName()
        {            
            string path = System.Windows.Forms.Application.ExecutablePath;
            string appName = Path.GetFileNameWithoutExtension(path);
            if (appName.ToUpper() == "BLACKBOX")
            {
                string folderPath = Path.GetDirectoryName(path);
                var directory = new DirectoryInfo(folderPath);
                appName = directory.Name;
            }

            if (appName == "设备检测与puck标定")
            {
                appName = "ENDUSER_SETUP"; // Backwards-compatibility
            }

            return appName;
        }

        public static String GetAppDir()
        {
            return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
        }

        /// <summary>
        /// Computed on first read and cached. Assigning null or an empty string makes the next read
        /// compute it again. The directory itself is not created here.
        /// </summary>
        public static String FileOutputPath
        {
            get
            {
                if (String.IsNullOrEmpty(fileOutputPath))
                {
                    fileOutputPath = FindStandardFileOutputPath();
                }

                return fileOutputPath;
            }
            set
            {
                fileOutputPath = value;
            }
        }

        /// <summary>
        /// Find the standard file output path based on the application's drive.  
        /// If the application is being run from a removable drive (for example a USB Thumb Drive), the standard file output path
        /// is relative to the root of this removable drive.  Otherwise the standard file output path is relative to the default user's My Documents folder.
        /// </summary>
        private static String FindStandardFileOutputPath()
        {
            // The executable's path root is matched case-insensitively against each drive root. A
            // root that matches no drive, such as a network share, leaves appDrive null and falls
            // to the Documents branch. Example: E:\Calib\BlackBox.exe on a removable drive gives
            // E:\PXI\Calib.
            String appPath = System.Windows.Forms.Application.ExecutablePath;

            String appDriveLetter = System.IO.Path.GetPathRoot(appPath);

            DriveInfo appDrive = null;
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (String.Equals(appDriveLetter, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    appDrive = drive;
                    break;
                }
            }


            String appName = TaskCommon.GetAppName();

            if (appDrive != null && appDrive.DriveType == DriveType.Removable)
            {
                String pxiPath = Path.Combine(appDrive.RootDirectory.FullName, "PXI");
                return Path.Combine(pxiPath, appName);
            }
            else 
            {
                String myDocPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                String pxiPath = Path.Combine(myDocPath, "PXI");
                return Path.Combine(pxiPath, appName);
                
            }
        }

        /// <summary>
        /// Builds the text block for AddInfoToImage: the app name and version, then the device's
        /// model, serial number, firmware version and driver version, each on its own line. The
        /// Size and Customer lines appear only when those values are not null, and the Customer
        /// line has no trailing line break.
        /// </summary>
        private static string GetInfo(IDevice device, Model.Info modelInfo)
        {
            string appName = GetAppName();
            String extraInfo = "";
            if (modelInfo.Size != null)
            {
                extraInfo += "Size:                  : " + modelInfo.Size + Environment.NewLine;
            }
            if (modelInfo.Customer != null)
            {
                extraInfo += "Customer           : " + modelInfo.Customer;
            }

            return Environment.NewLine + appName + " v" + System.Windows.Forms.Application.ProductVersion + Environment.NewLine +
                                          "Model                : " + device.ModelNumber.ToString() + Environment.NewLine +
                                          "SerialNumber     : " + device.SerialNumber.ToString() + Environment.NewLine +
                                          "FirmwareVersion: " + device.GetFirmwareVersion() + Environment.NewLine +
                                          "DriverVersion     : " + device.GetDriverVersion() + Environment.NewLine +
                                          extraInfo;
        }

        /// <summary>
        /// Draws on the passed bitmap itself and returns the same object, so the caller's image is
        /// changed. Text is added only when the context holds both "device" and "model". The model
        /// entry must be a Model; otherwise the as cast gives null and reading InfoSettings throws.
        /// </summary>
        public static Bitmap AddInfoToImage(Bitmap bitmap, Tasks.ExecutionContext context)
        {
            Bitmap output = bitmap;
            using (Graphics g = Graphics.FromImage(output))
            {
            if (context["device"] != null && context["model"] != null)
            {
                BlackBox.Core.IDevice device = context["device"] as Core.IDevice;
                var model = context["model"] as Model;
                string info = TaskCommon.GetInfo(device, model.InfoSettings);

                using (Font font = new Font("Arial", 10))
                using (SolidBrush brush = new SolidBrush(Color.Black))
                {
                // Centers the text horizontally and starts it 51 pixels below the vertical middle;
                // Width / 2 and Height / 2 are integer divisions. Example: an 800×600 image with
                // text 300 wide gives x = 250 and y = 351.
                float x = output.Size.Width / 2 - g.MeasureString(info, font).Width / 2;
                g.DrawString(info, font, brush, x, output.Size.Height / 2 + 51);
                }
            }
            }
            return output;
        }

        /// <summary>
        /// True when the product name equals WhiteBox, ignoring case;
        /// DurianConnectionService.Listen relies on this.
        /// </summary>
        public static bool IsWhiteBox()
        {
            return String.Compare(Application.ProductName, "WhiteBox", true) == 0;
        }

        /// <summary>
        /// The quoted literals keep '-', 'T', ':' and '.' fixed, because an unquoted ':' stands for
        /// the culture's time separator. zzz appends the offset from UTC, such as +02:00.
        /// </summary>
        public static String GetCurrentDateTimeInISO8601Format()
        {
            // Return the date time format in ISO8601 format
            // yyyy-MM-ddTHH:mm:ss.fffzzz
            // See http://www.w3.org/TR/NOTE-datetime for details
            return DateTimeOffset.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz");
        }

        /// <summary>
        /// Scalar types that ParseSettingValue converts with Convert.ChangeType. Any other type,
        /// such as short or sbyte, makes it throw UnknownFieldTypeException.
        /// </summary>
        private static readonly Type[] SettingScalarTypes =
        {
            typeof(bool), typeof(byte), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(float), typeof(double)
        };

        /// <summary>
        /// Fills the public fields of a task's settings (a boxed struct) from the model's app settings: where the
        /// model gives "sectionName.fieldName", its text replaces the field's value; other fields keep theirs.
        /// Numbers use the invariant culture and bools are true/false. An array is a comma-separated list
        /// ("1,2,3"), a PointF[] is "x,y;x,y;..." and a Line[] is "startX,startY,endX,endY;...". An array that
        /// already has elements keeps its length (the device library's settings have fixed-length arrays): the
        /// values given fill it from the front.
        /// </summary>
        /// <returns>The settings, with the model's values applied.</returns>
        /// <exception cref="UnknownFieldTypeException">The model gives a value for a field of a type not listed here.</exception>
        public static object UpdateSettingsFromFile(object settings, ApplicationSetting appSettings, ILogService logger, string sectionName)
        {
            // Only public instance fields are visited; properties and non-public fields keep their
            // values.
            foreach (FieldInfo field in settings.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string settingName = sectionName + "." + field.Name;
                if (appSettings.Contains(settingName))
                {
                    // The stored setting must be a string, or this cast throws
                    // InvalidCastException.
                    string text = (string)appSettings[settingName];
                    // SetValue writes into the boxed object that settings refers to, so callers
                    // must unbox the returned object rather than use their own struct copy. The
                    // current value is passed only so that arrays can keep their length.
                    field.SetValue(settings, ParseSetting(field.FieldType, text, field.GetValue(settings) as Array));
                    logger.Log("UpdateSettingsFromFile - {0} = {1}", settingName, text);
                }
            }

            return settings;
        }

        /// <summary>
        /// A non-array field gets one converted value. For arrays, the text is split on ';' for
        /// PointF and Line elements and on ',' otherwise, with empty items dropped. Example: a
        /// current int[4] {0,0,0,0} with "5,6" gives {5,6,0,0}, and "1,2,3,4,5,6" gives {1,2,3,4}.
        /// A null or empty current array gives a new array sized to the item count.
        /// </summary>
        private static object ParseSetting(Type type, string text, Array current)
        {
            if (!type.IsArray)
            {
                return ParseSettingValue(type, text);
            }

            Type elementType = type.GetElementType();
            char separator = (elementType == typeof(PointF) || elementType == typeof(Line)) ? ';' : ',';
            string[] items = text.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);

            Array values;
            if (current != null && current.Length > 0)
            {
                // Cloning leaves the field's existing array untouched until SetValue stores the
                // new one. Elements beyond the given items keep their old values.
                values = (Array)current.Clone();
            }
            else
            {
                values = Array.CreateInstance(elementType, items.Length);
            }

            for (int i = 0; i < items.Length && i < values.Length; i++)
            {
                values.SetValue(ParseSettingValue(elementType, items[i]), i);
            }

            return values;
        }

        /// <summary>
        /// The text is trimmed first, so " 5 " reads as 5. Convert.ChangeType uses the invariant
        /// culture, so "1.5" is read with a dot on any machine; bool text must be true or false in
        /// any letter case.
        /// </summary>
        private static object ParseSettingValue(Type type, string text)
        {
            text = text.Trim();
            if (type == typeof(string))
            {
                return text;
            }
            if (Array.IndexOf(SettingScalarTypes, type) >= 0)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            // A point needs at least two comma-separated numbers and a line needs four. Fewer
            // throw IndexOutOfRangeException, and extra numbers are ignored. Example: "1, 2.5"
            // gives PointF(1, 2.5).
            if (type == typeof(PointF))
            {
                float[] xy = ParseSettingFloats(text);
                return new PointF(xy[0], xy[1]);
            }
            if (type == typeof(Line))
            {
                float[] ends = ParseSettingFloats(text);
                return new Line(new PointF(ends[0], ends[1]), new PointF(ends[2], ends[3]));
            }

            throw new UnknownFieldTypeException(String.Format("Unknown field type {0} found.", type.Name));
        }

        /// <summary>
        /// Splits on ',' without dropping empty items, so "1,,2" makes float.Parse throw
        /// FormatException. Spaces around a number are accepted.
        /// </summary>
        private static float[] ParseSettingFloats(string text)
        {
            return Array.ConvertAll(text.Split(','), item => float.Parse(item, CultureInfo.InvariantCulture));
        }
   } // end of class TaskCommon

}
