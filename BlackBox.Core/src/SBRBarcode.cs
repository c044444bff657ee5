using System;

namespace BlackBox.Core
{
    public class SBRBarcode : IBarcode
    {
        /// <summary>
        /// Below events added to enable events being raised from core library to server
        /// </summary>
        public event EventOnLogging OnLogging;
        public event EventOnModelSet OnModelSet;
        /// <summary>
        /// This is main configuration of Product attributes -
        /// Factory and Products are configures here
        /// </summary>
        public struct ProductConfig
        {
            public string Factory;
            public byte FactoryID;
            public char SmartPID;
            public uint NWModel;
            public uint NWID;
        }

        private enum NWBitSet { VenderCode = 0, VenderLength = 3, ProdStage = 3, ProdStageLength = 3, Year = 6, YearLength = 3, Week = 9, WeekLength = 6, ProdID = 15, ProdIDLength = 3, Serial = 18, SerialLength = 14 };
        private enum SBRLayout { VenderCode = 0, VenderLength = 3, ProdStage = 3, ProdStageLength = 1, Year = 4, YearLength = 1, WeekIdx = 5, WeekIdxLength = 1, Week = 6, WeekLength = 2, ProdID = 8, ProdIDLength = 1, Serial = 9, SerialLength = 4 };

        // Configuration.Factory Configuration
        private ProductConfig[] productConfigList;
        private int FactoryID;

        // Configuration / Constructors
        /// <summary>
        /// Default Constructor for SBRBarcode - Configures for Factories
        /// G01 and C02
        /// Products:
        /// SB3000 connected to 5702
        /// Wireless SB3000 connected to 5701
        /// SB3002 Wireless connected to 5702
        /// </summary>
        public SBRBarcode()
        {
            ProductConfig[] productList = new ProductConfig[5];
            productList[0].FactoryID = 0;
            productList[0].Factory = "C02";
            productList[0].SmartPID = 'A';
            productList[0].NWModel = 5702;
            productList[0].NWID = 0;
            productList[1].FactoryID = 0;
            productList[1].Factory = "C02";
            productList[1].SmartPID = 'B';
            productList[1].NWModel = 5701;
            productList[1].NWID = 1;
            productList[2].FactoryID = 1;
            productList[2].Factory = "G01";
            productList[2].SmartPID = 'O';
            productList[2].NWModel = 5702;
            productList[2].NWID = 0;
            productList[3].FactoryID = 0;
            productList[3].Factory = "C02";
            productList[3].SmartPID = 'C';
            productList[3].NWModel = 0;
            productList[3].NWID = 0;
            productList[4].FactoryID = 0;
            productList[4].Factory = "C02";
            productList[4].SmartPID = 'D';
            productList[4].NWModel = 0;
            productList[4].NWID = 0;

            this.SetProductConfigList(productList);
        }

        /// <summary>
        /// Overloaded Customer Configuration for SBRBarcode 
        /// An item from ProductList would be:
        /// ProductList[4].Factory = "C02";
        /// ProductList[4].FactoryID = 0;
        /// ProductList[4].SmartPID = 'D';
        /// ProductList[4].NWModel =  0;
        /// ProductList[4].NWID =  0;
        /// Where the items in
        /// item[n].Factory - Factory in String Format
        /// item[n].FactoryID - Internal ID for the Factory
        /// item[n].SmartPID - Characterized as the first digit in an SBR with the Model
        /// item[n].NWModel - Model of the device connected to a Network
        /// item[n].NWID -  Network Type, such as: ( 0 ) Ethernet, ( 1 ) Wireless, ( 2 ) Cable Modem, ( 3 ) MoCA
        /// 
        /// </summary>
        public SBRBarcode(ProductConfig[] ProductList)
        {
            this.SetProductConfigList(ProductList);
        }

        /// <summary>
        /// Sets the list of models and configurations
        /// </summary>
        private void SetProductConfigList(ProductConfig[] productList)
        {
            this.productConfigList = productList;
        }

        #region IBarcode Members

        /// <summary>
        /// Convert a Serial Number in Long Format to an SNM / SBR Format
        /// </summary>
        /// <param name="serialNumber">Serial Number in Long Format, 32 bit</param>
        /// <param name="barcode">Out String of the traditional SBR format</param>
        public bool ConvertToBarcode(uint serialNumber, out string barcode)
        {
            return this.ConvertNWSerialToSBRBarcode(serialNumber, out barcode);
        }
        /// <summary>
        /// Convert a SNM/SBR Format to a Long Format in Integer or UInt32
        /// </summary>
        /// <param name="barcode">Input as String one typed into a handheld</param>
        /// <param name="serialNumber">Converting in a Long Format</param>
        public bool ConvertToSerialNumber(string barcode, out uint serialNumber)
        {
            bool retCode = false;
            string serialString = String.Empty;
            serialNumber = 0;

            if (this.ConvertSmartBarcodeToNWSerial(barcode, out serialString))
            {
                retCode = true;
                serialNumber = Convert.ToUInt32(serialString, 2);
            }
            return retCode;
        }
        #endregion

        #region Convert to Bin
        /// <summary>
        /// Convert an SBR barcode to a formatted binary string of the Long Format serial number
        /// </summary>
        /// <param name="serialBitString">Output to pass back into</param>
        private bool ConvertSmartBarcodeToNWSerial(string barcode, out string serialBitString)
        {
            serialBitString = string.Empty;

            // Must be exactly 13 characters long to be a valid SNM. 
            if (barcode.Length != 13)
            {
                return false;
            }
            
            // Convert Vendor code (3-bits).
            string vendorCodeBits = this.ConvertVendorCode(barcode.Substring(0, 3));

            if (string.IsNullOrEmpty(vendorCodeBits))
            {
                return false;
            }

            serialBitString += vendorCodeBits;

            // Convert Production Stage (3-bits) - Eng, PP or Mass Production
            string productionStageBits = this.ConvertProductionStage(barcode.Substring(3, 1));

            if (string.IsNullOrEmpty(productionStageBits))
            {
                return false;
            }

            serialBitString += productionStageBits;

            // Convert build year (3-bits) - 2013, 2014, ..., 2020
            string buildYearBits = this.ConvertBuildYear(barcode.Substring(4, 1));

            if (string.IsNullOrEmpty(buildYearBits))
            {
                return false;
            }

            serialBitString += buildYearBits;

            #region Validate the Week
            // Week indicator must be W.
            if (barcode.Substring(5, 1).ToUpper() != "W")
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Week Indicator '{0}'.", barcode.Substring(5, 1)));

                return false;
            }
            #endregion

            // Convert build week (6-bits).
            string buildWeekBits = this.ConvertBuildWeek(barcode.Substring(6, 2));

            if (string.IsNullOrEmpty(buildWeekBits))
            {
                return false;
            }

            serialBitString += buildWeekBits;

            // Convert Product Id (3-bits)
            string productIDBits = this.ConvertProductIDAndSetModelNumber(barcode.Substring(8, 1));

            if (string.IsNullOrEmpty(productIDBits))
            {
                return false;
            }

            serialBitString += productIDBits;

            // Convert running serial number (14-bits).
            string serialNoBits = this.ConvertSerial(barcode.Substring(9, 4));

            if (string.IsNullOrEmpty(serialNoBits))
            {
                return false;
            }

            if (Convert.ToUInt32(serialNoBits, 2) == 0)
            {
                this.LogMessage("SmartBarcode - Invalid Serial Number 0.");

                return false;
            }


            // valid Serial.
            serialBitString += serialNoBits;

            return true;
        }

        /// <summary>
        /// Convert a vendor code or Factory in Integer Format to an Binary Format in a string
        /// Support for globally configured list of factories
        /// </summary>
        /// <param name="vendorCode">Vendor Code in String or Integer Format</param>
        private string ConvertVendorCode(string vendorCode)
        {
            bool found = false;
            // Factory index defaults to 0 (C02); other factories are looked up in the configured list
            FactoryID = 0;

            for (int i = 0; i < productConfigList.Length; i++)
            {
                if (productConfigList[i].Factory == vendorCode)
                {
                    FactoryID = productConfigList[i].FactoryID;
                    found = true;
                    break;
                }
            }

            if (found == false)
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Vendor Code {0}.", vendorCode));

                return string.Empty;
            }
            else
            {
                this.LogMessage(string.Format("SmartBarcode - The Vendor Code {0} is for {1}.", FactoryID, vendorCode));
            }
            return ConvertIntToBinaryString(FactoryID, (int)NWBitSet.VenderLength);
        }
        /// <summary>
        /// Convert a prooduction stage code from String or Integer format to a Binary Format in a string
        /// </summary>
        /// <param name="productionStage">Production State in String or Integer Format</param>
        private string ConvertProductionStage(string productionStage)
        {
            int intProductionStage = 0;
            if (int.TryParse(productionStage, out intProductionStage) == false)
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Production Stage code {0}.", productionStage));

                return string.Empty;
            }

            // 0 for EB/Beta, 1 for Preproduction and 2 for Production.
            switch (intProductionStage)
            {
                case 0:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Engineering/Beta.", intProductionStage));
                    break;

                case 1:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Preproduction.", intProductionStage));
                    break;

                case 2:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Mass production.", intProductionStage));
                    break;

                default:
                    this.LogMessage(string.Format("SmartBarcode - Production stage is undefined.", intProductionStage));

                    return string.Empty;
            }

            return ConvertIntToBinaryString(intProductionStage, (int)NWBitSet.ProdStageLength);
        }

        /// <summary>
        /// Convert a year in string to a binary formatted string
        /// </summary>
        /// <param name="year">Year Input</param>
        private string ConvertBuildYear(string year)
        {
            if (char.IsLetter(year, 0) == false)
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Build Year {0}.", year));

                return string.Empty;
            }

            // Year ranges from 2013-2020: F - M.
            // Calculate as binary equvialent of (2013-2020) as 000-111
            int ascii = Convert.ToInt32(year.ToUpper().ToCharArray(0, 1)[0]);
            int buildYear = ascii - Convert.ToInt32('F');

            // ensure that the year is valid - 0 <= buildYear <= 7
            if (buildYear < 0 || buildYear >= 8)
            {
                this.LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}, is out of range. The build year must be between 2013-2020 inclusive.", year, (buildYear + 2013)));

                return string.Empty;
            }

            this.LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}.", year, (buildYear + 2013)));

            return ConvertIntToBinaryString(buildYear, (int)NWBitSet.YearLength);
        }

        /// <summary>
        /// Convert a build week to binary formatted string
        /// </summary>
        /// <param name="week">Week Number</param>
        private string ConvertBuildWeek(string week)
        {
            int buildWeek = 0;
            if (int.TryParse(week, out buildWeek) == false)
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Build Week {0}.", week));

                return string.Empty;
            }

            // for buildWeek ranging from 1 - 53
            if (buildWeek < 1 || buildWeek > 53)
            {
                this.LogMessage(string.Format("SmartBarcode - Invalid build week {0}", week));

                return string.Empty;
            }

            return ConvertIntToBinaryString(buildWeek, (int)NWBitSet.WeekLength);
        }

        /// <summary>
        /// This function will convert a Product Identification in Long Format to a String
        /// Defining a Model at the same time
        /// </summary>
        /// <param name="productID">Product Identification (ID)</param>
        private string ConvertProductIDAndSetModelNumber(string productID)
        {
            string SBRBinary = String.Empty;

            if (char.IsLetter(productID, 0) == false)
            {
                this.LogMessage(string.Format("SmartBarcode - Unknown Product ID {0}.", productID));

                return string.Empty;
            }

            for (int i = 0; i < productConfigList.Length; i++)
            {
                if (productConfigList[i].FactoryID == this.FactoryID && productConfigList[i].SmartPID == productID.ToCharArray()[0])
                {
                    this.SetModelNo(productConfigList[i].NWModel);
                    SBRBinary = ConvertIntToBinaryString((int)productConfigList[i].NWID, (int)NWBitSet.ProdIDLength);
                    this.LogMessage(string.Format("SmartBarcode - Product ID {0} is equivalent to {1}", productID, productConfigList[i].NWModel));
                    break;
                }


            }
            return SBRBinary;
        }

        /// <summary>
        /// Format a serial number into a 14-bit long binary number
        /// </summary>
        /// <param name="serial">Serial Number in Long Format</param>
        private string ConvertSerial(string serial)
        {
            int intSerial = 0;
            if (int.TryParse(serial, out intSerial) == false || intSerial < 0)
            {
                this.LogMessage(string.Format("SmartBarcode - Invalid Serial Number {0}.", serial));

                return string.Empty;
            }

            this.LogMessage(string.Format("SmartBarcode - Serial Number is {0}.", serial));

            return this.ConvertIntToBinaryString(intSerial, (int)NWBitSet.SerialLength);
        }

        /// <summary>
        /// Convert an Integer to a Formatted Binary String
        /// </summary>
        /// <param name="value">Integer Input</param>
        /// <param name="totalLength">Total Length of the Integer - in bits</param>
        private string ConvertIntToBinaryString(int value, int totalLength)
        {
            return Convert.ToString(value, 2).PadLeft(totalLength, '0');
        }
        #endregion

        #region Convert to SBR
        ///<summary>
        /// Convert a 32-bit Serial Number to a 13-character SBR
        /// </summary>
        /// <param name="serialNo">Serial Number in Long Format</param>
        /// <param name="sbrBarcode">Out String Value of the SBR Only</param>
        private bool ConvertNWSerialToSBRBarcode(uint serialNo, out string sbrBarcode)
        {
            bool retCode = true;
            sbrBarcode = String.Empty;
            string serialString = ConvertIntToBinaryString((int)serialNo, 32);
            sbrBarcode = ExtractVendorCode(serialString.Substring(0, 3));
            sbrBarcode += ExtractProductionStage(serialString.Substring(3, 3));
            sbrBarcode += ExtractYear(serialString.Substring(6, 3));
            sbrBarcode += ExtractWeek(serialString.Substring(9, 6));
            sbrBarcode += ExtractPID(serialString.Substring(15, 3));
            sbrBarcode += ExtractSerialNo(serialString.Substring(18, 14));

            if (sbrBarcode.Length != 13)
            {
                sbrBarcode = string.Empty;
                retCode = false;
            }
            return retCode;
        }

        /// <summary>
        /// Convert a 32-bit Serial Number's Sub-string Vendor Code to an SBR
        /// Attempt to find a support factory code associated in the list
        /// </summary>
        /// <param name="vendorBits">Vendor Bits</param>
        private string ExtractVendorCode(string vendorBits)
        {
            bool found = false;
            byte vendorNum = Convert.ToByte(vendorBits, 2);
            string vendorCode = string.Empty;
            for (int i = 0; i < productConfigList.Length; i++)
            {
                if (productConfigList[i].FactoryID == vendorNum)
                {
                    FactoryID = productConfigList[i].FactoryID;
                    vendorCode = productConfigList[i].Factory;
                    this.LogMessage(string.Format("SmartBarcode - Vendor Code is {0}.", vendorCode));
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                this.LogMessage(string.Format("SmartBarcode - Undefined Vendor Code is {0}.", vendorNum));
            }
            return vendorCode;
        }

        /// <summary>
        /// Convert a stage of production (3-bits) format of the longer serial number to SBR Format
        /// </summary> 
        /// <param name="productionStage">Production Stage in Long Serial Binary Bits</param>
        private string ExtractProductionStage(string productionStage)
        {
            byte prodStageCode = Convert.ToByte(productionStage, 2);

            // 0 for EB/Beta, 1 for Preproduction and 2 for Production.
            switch (prodStageCode)
            {
                case 0:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Engineering/Beta.", prodStageCode));
                    break;

                case 1:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Preproduction.", prodStageCode));
                    break;

                case 2:
                    this.LogMessage(string.Format("SmartBarcode - Production stage ({0}) = Mass production.", prodStageCode));
                    break;

                default:
                    this.LogMessage(string.Format("SmartBarcode - Production stage is undefined.", prodStageCode));

                    return string.Empty;
            }

            return prodStageCode.ToString();
        }

        /// <summary>
        /// Convert a year from bits as defined by the total number of years
        /// </summary>
        /// <param name="yearBits">Year in Bits as per the Long Serial Number Format</param>
        private string ExtractYear(string yearBits)
        {
            // build year(3-bits) as 000,001 - 2013,2014, ... 2020
            byte buildYearCode = Convert.ToByte(yearBits, 2);

            string sbrYear = string.Empty;

            if (buildYearCode < 0 || buildYearCode >= 8)
            {
                this.LogMessage(string.Format("SmartBarcode - Build year {0} is equivalent to {1}, is out of range. The build year must be between 2013-2020 inclusive.", (char)(Convert.ToByte('F') + buildYearCode), (buildYearCode + 2013)));
            }
            else
            {
                // calculate the ascii character  - F=Year 2013, G= 2014 etc
                sbrYear = Convert.ToChar((byte)(Convert.ToByte('F') + buildYearCode)).ToString();
            }

            return sbrYear;
        }

        /// <summary>
        /// Convert a week from bits to a standard SBR format
        /// </summary>
        /// <param name="weekBits">Week in Bits defined by the Long Serial Format</param>
        private string ExtractWeek(string weekBits)
        {
            string sbrWeek = string.Empty;

            // get the weeks's decimal value
            byte buildWeekCode = Convert.ToByte(weekBits, 2);

            if (buildWeekCode > 0 && buildWeekCode <= 53)
            {
                // get the week as 'W' + digits 01-53
                sbrWeek = "W" + buildWeekCode.ToString().PadLeft(2, '0');
            }
            return sbrWeek;
        }

        /// <summary>
        /// Convert a Product Identification Bits to a Format Equivalent of the SBR Short Format
        /// </summary>
        /// <param name="productIDBits">Product Identification in Bits</param>
        private string ExtractPID(string productIDBits)
        {
            bool found = false;
            byte pidDecimal = Convert.ToByte(productIDBits, 2);
            string sbrPID = string.Empty;

            for (int i = 0; i < productConfigList.Length; i++)
            {
                if ((productConfigList[i].NWID == pidDecimal) && (productConfigList[i].FactoryID == FactoryID))
                {
                    sbrPID = productConfigList[i].SmartPID.ToString();
                    this.LogMessage(string.Format("SmartBarcode - Product ID {0} is equivalent to {1}", pidDecimal, productConfigList[i].NWModel));
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                this.LogMessage(string.Format("SmartBarcode - Undefined Product ID {0}", pidDecimal));
            }
            return sbrPID;
        }

        /// <summary>
        /// Convert a Serial Number expressed in bits to a standard 4-digit serial number
        /// </summary>
        /// <param name="serialNoBits">Serial Number in bits</param>
        private string ExtractSerialNo(string serialNoBits)
        {
            uint intSerialNo = Convert.ToUInt32(serialNoBits, 2);

            if (intSerialNo == 0) // Serial Number of 0 is likely an error
            {
                this.LogMessage(string.Format("SmartBarcode - Invalid Serial Number is {0}.", intSerialNo));

                return string.Empty;
            }

            this.LogMessage(string.Format("SmartBarcode - Serial Number is {0}.", intSerialNo));

            return intSerialNo.ToString().PadLeft(4, '0');
        }
        #endregion

        #region Event Hanlders
        /// <summary>
        /// Event Handler for event triggering - sends a message to a client connected to this library
        /// </summary>
        /// <param name="message">A message to be sent to a client connected to this library</param>
        private void LogMessage(string message)
        {
            if (OnLogging != null)
            {
                OnLogging(message);
            }
        }

        /// <summary>
        /// Event Handler for event triggering - sends a message to a client connected to this library (with Model for NW)
        /// </summary>
        /// <param name="modelNo">A message to be sent to a client connected to this library</param>
        private void SetModelNo(uint modelNo)
        {
            if (OnModelSet != null)
            {
                OnModelSet(modelNo);
            }
        }
        #endregion

    }
}
