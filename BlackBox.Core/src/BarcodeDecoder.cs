using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core
{
    /// <summary>
    /// Class for encrypted serial number reader task.
    /// </summary>
    public class BarcodeDecoder : IBarcode
    {
        #region Structs

        /// <summary>
        /// Defines the layout of NW serial.
        /// </summary>
        private enum SerialLayout
        {
            VenderCode,
            ProdStage,
            Year,
            WeekIdx,
            Week,
            ProdID,
            Serial
        }

        /// <summary>
        /// The data code position and length in serial data.
        /// </summary>
        private struct DataCode
        {
            /// <summary>
            /// The index of substring.
            /// </summary>
            public int index;
            /// <summary>
            /// The length of the substring.
            /// </summary>
            public int length;

            /// <summary>
            /// Initializes a new instance of the DataCode struct.
            /// </summary>
            /// <param name="index">The start index, count from 0. For example DataCode(2, 3) means DATA-CODE-POSITION 3-5. </param>
            /// <param name="length">The length of the subString.</param>
			public DataCode(int index, int length)
			{
				this.index = index;
				this.length = length;
			}
        }

        /// <summary>
        /// Define the information of different build.
        /// </summary>
        private struct ProductConfig
        {
            /// <summary>
            /// Factory name.
            /// </summary>
            public string Factory;
            /// <summary>
            /// Factory codeNum.
            /// </summary>
            public byte FactoryID;
            /// <summary>
            /// Product ID in smart barcode.
            /// </summary>
            public char SmartPID;
            /// <summary>
            /// Product number for NW.
            /// </summary>
            public uint NWModel;
            /// <summary>
            /// Produc ID for NW.
            /// </summary>
            public uint NWID;

            /// <summary>
            /// Initializes the product config.
            /// </summary>
            public ProductConfig(string factory, byte factoryID, char smartPID, uint nwModel, uint nwID)
            {
                this.Factory = factory;
                this.FactoryID = factoryID;
                this.SmartPID = smartPID;
                this.NWModel = nwModel;
                this.NWID = nwID;
            }
        }

        #endregion

        #region Fields

        private static ReadOnlyCollection<ProductConfig> productConfigList = new ReadOnlyCollection<ProductConfig>(
            new List<ProductConfig> { 
                new ProductConfig("C02", 0, 'A', 5702, 0), 
                new ProductConfig("C02", 0, 'B', 5701, 1), 
                new ProductConfig("G01", 1, 'O', 5702, 0), 
                new ProductConfig("G01", 1, 'P', 5701, 1), 
                new ProductConfig("C02", 0, 'C', 0, 0), 
                new ProductConfig("C02", 0, 'D', 0, 0), 
                new ProductConfig("G03", 2, 'O', 5702, 0), 
                new ProductConfig("G03", 2, 'P', 5701, 1) 
            }
        );

        private static readonly Dictionary<SerialLayout, DataCode> smartSerialLayout = new Dictionary<SerialLayout, DataCode>();
        private static readonly Dictionary<SerialLayout, DataCode> nwSerialLayout = new Dictionary<SerialLayout, DataCode>();
        
        #endregion

        #region Events

        public event EventOnLogging OnLogging;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Static constructor for BarcodeDecoder class.
        /// </summary>
        static BarcodeDecoder()
        {
            smartSerialLayout.Add(SerialLayout.VenderCode, new DataCode(0, 3));
            smartSerialLayout.Add(SerialLayout.ProdStage, new DataCode(3, 1));
            smartSerialLayout.Add(SerialLayout.Year, new DataCode(4, 1));
            smartSerialLayout.Add(SerialLayout.WeekIdx, new DataCode(5, 1));
            smartSerialLayout.Add(SerialLayout.Week, new DataCode(6, 2));
            smartSerialLayout.Add(SerialLayout.ProdID, new DataCode(8, 1));
            smartSerialLayout.Add(SerialLayout.Serial, new DataCode(9, 4));

            nwSerialLayout.Add(SerialLayout.VenderCode, new DataCode(0, 3));
            nwSerialLayout.Add(SerialLayout.ProdStage, new DataCode(3, 3));
            nwSerialLayout.Add(SerialLayout.Year, new DataCode(6, 3));
            nwSerialLayout.Add(SerialLayout.Week, new DataCode(9, 6));
            nwSerialLayout.Add(SerialLayout.ProdID, new DataCode(15, 3));
            nwSerialLayout.Add(SerialLayout.Serial, new DataCode(18, 14));
		}

        #endregion

		#region Methods
		/// <summary>
		/// Convert different build SmartBarcode into a combined 32bit NW SerialNumber.
		/// </summary>
		/// <param name="smartBarcode">The actural barcode scanned on the device.</param>
		/// <param name="nwModel">The product number for NW UI dock.</param>
		/// <param name="nwSerial">32bit NW SerialNumber from last 13 digits of smart barcode.</param>
		/// <returns>Return false if failed to parse the serial number.</returns>
		public bool ConvertSmartBarcodeToNWSerial(string smartBarcode, out uint nwModel, out uint nwSerial)
		{
			nwModel = 0;
			nwSerial = 0;
			string sBuildResult = string.Empty;

            // check the smart barcode length and chars are valid
            if (smartBarcode.Length != 13 || !smartBarcode.All(x => Char.IsLetterOrDigit(x)))
            {
                return false;
            }

            // check the factory and product ID are valid.
            string vendorCode = GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.VenderCode]);
            string prodID = GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.ProdID]);
            ProductConfig config = productConfigList.FirstOrDefault(x => x.Factory == vendorCode && x.SmartPID == prodID.ToCharArray()[0]);
            if (string.IsNullOrEmpty(config.Factory)) // factory id or product id are invalid
            {
                return false;
            }

            // check Week-Indicator
            if (GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.WeekIdx]).ToUpper() != "W")
            {
                LogMessage(string.Format("SmartBarcode - Unknown Week Indicator '{0}'.", GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.WeekIdx])));
                return false;
            }

			// Vendor-Code , 3 bits, values can be A…H
			sBuildResult += ConvertIntToBinaryString(config.FactoryID, nwSerialLayout[SerialLayout.VenderCode].length);

			// Production Stage , 3 bits , values 0-7
			sBuildResult += ConvertProductionStage(GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.ProdStage]));

			// Year , 3 bits , values 0-7
			sBuildResult += ConvertBuildYear(GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.Year]));

			// Week no , 6 bits , values 0-53
			sBuildResult += ConvertBuildWeek(GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.Week]));

			// Product ID , 3 bits , values 0-7
			sBuildResult += ConvertIntToBinaryString((int)config.NWID, nwSerialLayout[SerialLayout.ProdID].length);

			// Serial No , 14 bits , values 0-16383
			sBuildResult += ConvertSerial(GetSubstring(smartBarcode, smartSerialLayout[SerialLayout.Serial]));

			nwModel = config.NWModel;

			if (sBuildResult.Length == 32 && sBuildResult.All(x => Char.IsDigit(x)))
			{
				nwSerial = System.Convert.ToUInt32(sBuildResult, 2);
				return true;
			}

			return false;
		}

		/// <summary>
        /// This function takes the contents of the Production Stage and changes it to a binary string.
		/// The build code follow the next 32b format
		/// Vendor-Code , 3 bits, values can be A…H
		/// Production Stage , 3 bits , values 0-7
		/// Year , 3 bits , values 0-7
		/// Week no , 6 bits , values 0-53
		/// Product ID , 3 bits , values 0-7
		/// Serial No , 14 bits , values 0-16383
        /// </summary>
        /// <param name="productionStage">The Production Stage of the device in character form.</param>
        /// <returns>The Production Stage as three bits. </returns>
        private string ConvertProductionStage(string productionStage)
        {
            int iProductionStage = 0;

            // check build stage code
            if (!int.TryParse(productionStage, out iProductionStage))
            {
                LogMessage(string.Format("SmartBarcode - Unknown Production Stage code {0}.", productionStage));
                return string.Empty;
            }
            
            switch (iProductionStage)
            {
                case 0:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Engineering/Beta.", iProductionStage));
                    break;
                case 1:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Preproduction.", iProductionStage));
                    break;
                case 2:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Mass production.", iProductionStage));
                    break;
                default:
                    LogMessage(string.Format("SmartBarcode - Production stage is undefined.", iProductionStage));
                    return string.Empty;
            }

            return ConvertIntToBinaryString(iProductionStage, 3);
        }

        /// <summary>
        /// This function take the contents of the Build Year and changes it to a binary string.
		/// The build code follow the next 32b format
		/// Vendor-Code , 3 bits, values can be A…H
		/// Production Stage , 3 bits , values 0-7
		/// Year , 3 bits , values 0-7
		/// Week no , 6 bits , values 0-53
		/// Product ID , 3 bits , values 0-7
		/// Serial No , 14 bits , values 0-16383 
        /// The year value is stored incrementally with values 0-7 corresponding to years 2013 - 2020. 
        /// </summary>
        /// <param name="year">The building year of the device in character form.</param>
        /// <returns>Return the building year as 3 bits.</returns>
        private string ConvertBuildYear(string year)
        {
            if (!char.IsLetter(year, 0))
            {
                LogMessage(string.Format("SmartBarcode - Unknown Build Year {0}.", year));
                return string.Empty;
            }
            int charCodeOfYear = Convert.ToInt32(year.ToUpper().ToCharArray(0, 1)[0]);
            int diff = charCodeOfYear - Convert.ToInt32('F');
            if (diff < 0 || diff >= 8)
            {
                LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}, is out of range. The build year must be between 2013-2020 inclusive.", year, diff + 2013));
                return string.Empty;
            }
            else
            {
                LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}.", year, diff + 2013));
                return ConvertIntToBinaryString(diff, 3);
            }
        }

        /// <summary>
        /// This function take the contents of the build Week and changes it to a binary string.
		/// The build code follow the next 32b format
		/// Vendor-Code , 3 bits, values can be A…H
		/// Production Stage , 3 bits , values 0-7
		/// Year , 3 bits , values 0-7
		/// Week no , 6 bits , values 0-53
		/// Product ID , 3 bits , values 0-7
		/// Serial No , 14 bits , values 0-16383 
        /// The week is stored as a 6-bit binary value in the range 1 - 53. 
        /// </summary>
        /// <param name="week">The build week of the device in number form.</param>
        /// <returns>Return the value of week as 6 bits.</returns>
        private string ConvertBuildWeek(string week)
        {
            int iWeek = 0;
            if (!int.TryParse(week, out iWeek))
            {
                LogMessage(string.Format("SmartBarcode - Unknown Build Week {0}.", week));
                return string.Empty;
            }

            if (iWeek < 1 || iWeek > 53)
            {
                LogMessage(string.Format("SmartBarcode - Invalid build week {0}", week));
                return string.Empty;
            }

            return ConvertIntToBinaryString(iWeek, 6);
        }

        /// <summary>
        /// This function takes the contents of the serial number and changes it to a binary string.
		/// The build code follow the next 32b format
		/// Vendor-Code , 3 bits, values can be A…H
		/// Production Stage , 3 bits , values 0-7
		/// Year , 3 bits , values 0-7
		/// Week no , 6 bits , values 0-53
		/// Product ID , 3 bits , values 0-7
		/// Serial No , 14 bits , values 0-16383
        /// The serial number value is stored as a 14-bit binary value, in the range 0 - 16,383. 
        /// </summary>
        /// <param name="serial">The serial number of the device in number form.</param>
        /// <returns>Return the value of serial as 14 bits.</returns>
        private string ConvertSerial(string serial)
        {
            int iserial = 0;
            if (!int.TryParse(serial, out iserial))
            {
                LogMessage(string.Format("SmartBarcode - Invalid Serial Number {0}.", serial));
                return string.Empty;
            }

            LogMessage(string.Format("SmartBarcode - Serial Number is {0}.", serial));
            return ConvertIntToBinaryString(iserial, 14);
        }

        /// <summary>
        /// Convert a integer to binary string with full length.
        /// </summary>
        /// <param name="value">The value which is in int32 format.</param>
        /// <param name="totalLength">The total length of the binary string.</param>
        /// <returns>Return the binary string with destination length.</returns>
        private string ConvertIntToBinaryString(int value, int totalLength)
        {
            return Convert.ToString(value, 2).PadLeft(totalLength, '0');
        }


        /// <summary>
        /// Get the substring from string with the start index and length.
        /// </summary>
        /// <param name="str">The original string which will be divided into substring.</param>
        /// <param name="code">The start index and length of target string.</param>
        /// <returns>Return the substring.</returns>
        private string GetSubstring(string str, DataCode code)
        {
            return str.Substring(code.index, code.length);
        }

		#region ConvertNWSerialToSmartBarcode...

		/// <summary>
		/// Convert combined 32bit NW SerialNumber into characters.
		/// </summary>
		/// <param name="nwSerial">32bit NW SerialNumber.</param>
		/// <param name="smartBarcode">The actural barcode scanned on the device.</param>
		/// <returns>Return false if failed to parse the serial number.</returns>
		public bool ConvertNWSerialToSmartBarcode(uint nwSerial, out string smartBarcode)
        {
            smartBarcode = string.Empty;
			string serialBinaryString = ConvertIntToBinaryString((int)nwSerial, 32);
            
            // get the factory id and validate it
            byte venderBits = Convert.ToByte(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.VenderCode]), 2);
            byte prodIDBits = Convert.ToByte(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.ProdID]), 2);

            ProductConfig config = productConfigList.FirstOrDefault(x => x.FactoryID == venderBits && x.NWID == prodIDBits);
            if (string.IsNullOrEmpty(config.Factory)) // factory id or product id are invalid
            {
                return false;
            }

            smartBarcode = config.Factory;

			// Production Stage
			smartBarcode += ExtractProductionStage(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.ProdStage]));

			// Year
            smartBarcode += ExtractYear(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.Year]));

            // Week
            smartBarcode += ExtractWeek(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.Week]));

            // Product ID
            smartBarcode += config.SmartPID;

            // Serial No
            smartBarcode += ExtractSerialNo(GetSubstring(serialBinaryString, nwSerialLayout[SerialLayout.Serial]));

            if (smartBarcode.Length != 13 || !smartBarcode.All(x => Char.IsLetterOrDigit(x)))
            {
                smartBarcode = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Convert a binary string of Production Stage to natural number.
        /// </summary>
        /// <param name="productionStage"></param>
        /// <returns></returns>
        private string ExtractProductionStage(string productionStage)
        {
            byte stage = Convert.ToByte(productionStage, 2);
			switch (stage)
			{
                case 0:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Engineering/Beta.", stage));
                    break;
                case 1:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Preproduction.", stage));
                    break;
                case 2:
                    LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Mass production.", stage));
                    break;
                default:
                    LogMessage(string.Format("SmartBarcode - Production stage is undefined.", stage));
                    return string.Empty;
			}

			return stage.ToString();
		}

		/// <summary>
		/// Convert a binary string of Year to character.
		/// </summary>
		/// <param name="yearBits"></param>
		/// <returns></returns>
		private string ExtractYear(string yearBits)
        {
            byte year = Convert.ToByte(yearBits, 2);
            string charString = string.Empty;
            if (year < 0 || year >= 8)
            {
                LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}, is out of range. The build year must be between 2013-2020 inclusive.", (char)(Convert.ToByte('F') + year), year + 2013));
            }
            else
            {
                charString = Convert.ToChar((byte)(Convert.ToByte('F') + year)).ToString();
            }
            return charString;
        }

		/// <summary>
		/// Convert a binary string of Week to character.
		/// </summary>
		/// <param name="weekBits"></param>
		/// <returns></returns>
		private string ExtractWeek(string weekBits)
        {
            string weekString = string.Empty;
            byte week = Convert.ToByte(weekBits, 2);
			if (week > 0 && week <= 53)
			{
				weekString = "W" + week.ToString().PadLeft(2, '0');
			}

			return weekString;
        }

		/// <summary>
		/// Convert a binary string of Serial Number to character.
		/// </summary>
		/// <param name="serialNoBits"></param>
		/// <returns></returns>
		private string ExtractSerialNo(string serialNoBits)
        {
            uint serialNo = Convert.ToUInt32(serialNoBits, 2);
            if (serialNo == 0)
            {
                LogMessage(string.Format("SmartBarcode - Invalid Serial Number is {0}.", serialNo));
                return string.Empty;
            }
            LogMessage(string.Format("SmartBarcode - Serial Number is {0}.", serialNo));
            return serialNo.ToString().PadLeft(4, '0');
        }

		#endregion

        private void LogMessage(string message)
        {
            if (this.OnLogging != null)
            {
                this.OnLogging(message);
            }
        }
		#endregion
	}
}
