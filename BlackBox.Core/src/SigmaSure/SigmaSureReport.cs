/*
 * Assembles an in-memory UnitReport tree for one tested unit. The constructor fills mode, station,
 * operator and software properties, and creates a root TestRun whose first item is a property
 * list. StartTestRun selects or creates a named child run holding a Property list first and a
 * Result list last. Those two lists receive the AddTestProperties and AddResult/AddSubTestResult
 * calls until the next StartTestRun. StopTestRun grades the current run and the root run; once any
 * run fails, the root stays FAIL. StartTestRun must therefore precede the result and stop calls.
 */
using System;
using System.Collections.Generic;

namespace BlackBox.Core.SigmaSure
{
    public class SigmaSureReport
    {
        private UnitReport report;
        private Result testResult;
        private Property testProperties;
        private Property rootRunProperties;
        private TestRun test;
        /// <summary>
        /// Overall grade. It starts true and only StopTestRun can turn it false; nothing turns it
        /// back.
        /// </summary>
        private bool testGrade = true;
        
        public UnitReport unitReport
        {
            get { return report; }
        }

        public string FQNPath { get; set; }

        public SigmaSureReport(string reportName, string category, string sStation, string sGUID, string machineName, string operatorName,
            string applicationName, string version, string exePath)
        {
            report = new UnitReport();
	        // Mode follows TaskCommon.IsWhiteBox(): true gives "Troubleshooting", false gives
	        // "Production".
	        report.mode = TaskCommon.IsWhiteBox() ? "Troubleshooting" : "Production";
            report.starttime = TaskCommon.GetCurrentDateTimeInISO8601Format();
	        report.Category = new Category();
	        report.Category.Items = new List<object>();

	        report.Station = new Station();
	        report.Property = new Property();
	        report.Property.Items = new List<object>();
	        report.Operator = new Operator();
	        report.TestRun = new TestRun();
	        report.TestRun.Items = new List<object>(); 

            rootRunProperties = new Property();
	        rootRunProperties.Items = new List<object>();
	        // Added before any child run, so it stays the root run's first item; AddAttachement
	        // appends to it.
	        report.TestRun.Items.Add(rootRunProperties);

	        report.TestRun.name = reportName;
            report.TestRun.starttime = TaskCommon.GetCurrentDateTimeInISO8601Format();
	        report.Station.name = sStation;
	        report.Station.guid = sGUID;
	        report.Category.name = category;

	        ValueString computerName = new ValueString();
	        computerName.name = "ComputerName";
	        // Taken from the name of the machine the code runs on.
	        computerName.Value = Environment.MachineName;
	        report.Station.Item = new Property();
	        report.Station.Item.Items = new List<object>();
	        report.Station.Item.Items.Add(computerName);
	        
            report.Operator.name = operatorName;

	        ValueString app = new ValueString();
	        app.name = "Software Name";
	        app.Value = applicationName;
	        report.Property.Items.Add(app);

	        ValueString ver = new ValueString();
	        ver.name = "Software Version";
	        ver.Value = version;
	        report.Property.Items.Add(ver);

	        ValueString exe = new ValueString();
	        exe.name = "Executable Path";
	        exe.Value = exePath;
	        report.Property.Items.Add(exe);
        }

        public void AddProduct(string serialNumber, string[] partNames, string[] partNumbers)
        {
            // Only the first call adds a product; later calls do nothing once Category holds an
            // item.
            if (report.Category.Items.Count == 0)
            {
                Product product = new Product();
                product.serialno = serialNumber;

                // The first part name and number describe the product itself. partNumbers must be
                // at least as long as partNames, or indexing throws.
                if (partNames.Length > 0)
                {
                    product.name = partNames[0];
                    product.partno = partNumbers[0];
                }

                report.Category.Items.Add(product);

                // The remaining parts become name/number properties of the current test run. If no
                // run has been started they are dropped silently, because AddTestProperties
                // ignores calls then.
                for (int i = 1; i < partNames.Length; i++)
                {
                    AddTestProperties(partNames[i], partNumbers[i]);
                }
            }
        }

        public void StartTestRun(string name)
        {
            bool found = false;

            for (int i = 0; i < report.TestRun.Items.Count; i++)
            {
                // Matches the exact type only, so the root property list and other items are
                // skipped. Names compare case-sensitively.
                if (report.TestRun.Items[i].GetType() == typeof(TestRun))
                {
                    TestRun runner = (TestRun)report.TestRun.Items[i];
                    if (runner.name == name)
                    {
                        test = (TestRun)report.TestRun.Items[i];
                        // A reused run takes its property list from its first item and its results
                        // from its last, when those have the expected types. Otherwise the lists
                        // of the previously selected run stay current.
                        if (test.Items.Count > 0)
                        {
                            if (test.Items[0].GetType() == typeof(Property))
                            {
                                testProperties = (Property)test.Items[0];
                            }

                            if (test.Items[test.Items.Count - 1].GetType() == typeof(Result))
                            {
                                testResult = (Result)test.Items[test.Items.Count - 1];
                            }
                        }

                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                // New runs get a start time and the property-then-result order that the search
                // above relies on.
                test = new TestRun();
                test.Items = new List<object>();
                test.name = name;
                test.starttime = TaskCommon.GetCurrentDateTimeInISO8601Format();

                testProperties = new Property();
                testProperties.Items = new List<object>();
                test.Items.Add(testProperties);

                testResult = new Result();
                testResult.Items = new List<object>();
                test.Items.Add(testResult);

                report.TestRun.Items.Add(test);
            }
        }

        public void StopTestRun(bool pass)
        {
            // Throws NullReferenceException if StartTestRun was never called.
            test.endtime = TaskCommon.GetCurrentDateTimeInISO8601Format();
            test.grade = pass ? "PASS" : "FAIL";
            if (!pass)
            {
                testGrade = false;
            }

            // The root end time is overwritten on every stop, so it ends up as the last run's end.
            // Its grade reflects every run stopped so far.
            report.TestRun.endtime = TaskCommon.GetCurrentDateTimeInISO8601Format();
            report.TestRun.grade = testGrade ? "PASS" : "FAIL";
        }

        public void AddTestProperties(string name, string result)
        {
            bool exists = false;
            // Before any StartTestRun the property is silently ignored.
            if (testProperties != null)
            {
                for (int i = 0; i < testProperties.Items.Count; i++)
                {
                    if (testProperties.Items[i].GetType() == typeof(ValueString))
                    {
                        ValueString vs = (ValueString)testProperties.Items[i];
                        // Skips only an exact name-and-value duplicate; the same name with another
                        // value is added as a second entry.
                        if (vs.name == name && vs.Value == result)
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (!exists)
                {
                    ValueString serialNumber = new ValueString();
                    serialNumber.name = name;
                    serialNumber.Value = result;
                    testProperties.Items.Add(serialNumber);
                }
            }
        }

        public void AddTestProperties(string name, uint result)
        {
            bool exists = false;
            if (testProperties != null)
            {
                for (int i = 0; i < testProperties.Items.Count; i++)
                {
                    if (testProperties.Items[i].GetType() == typeof(ValueInteger))
                    {
                        ValueInteger vi = (ValueInteger)testProperties.Items[i];
                        // Compares as decimal text, the form the value is stored in, so 42 matches
                        // an existing "42".
                        if (vi.name == name && vi.Value == result.ToString())
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (!exists)
                {
                    ValueInteger prop = new ValueInteger();
                    prop.name = name;
                    prop.Value = result.ToString();
                    testProperties.Items.Add(prop);
                }
            }
        }

        public void AddResultString(string name, string result)
        {
            ValueString val = new ValueString();
            val.name = name;
            val.Value = result;
            // Result methods need a started run, because testResult is null until then. None of
            // the string overloads sets a grade.
            testResult.Items.Add(val);
        }

        public void AddResultString(string name, uint lsl, string result)
        {
            ValueString val = new ValueString();
            val.name = name;
            // Limits are stored as decimal text.
            val.lsl = lsl.ToString();
            val.Value = result;
            testResult.Items.Add(val);
        }

        public void AddResultString(string name, string result, uint lsl, uint usl)
        {
            ValueString val = new ValueString();
            val.name = name;
            val.lsl = lsl.ToString();
            val.usl = usl.ToString();
            val.Value = result.ToString();
            testResult.Items.Add(val);
        }

        public void AddResultInt(string name, uint result)
        {
            ValueInteger val = new ValueInteger();
            val.name = name;
            val.Value = result.ToString();
            testResult.Items.Add(val);
        }
        
        public void AddResultInt(string name, bool pass, uint result, uint lsl)
        {
            ValueInteger val = new ValueInteger();
            val.name = name;
            val.lsl = lsl.ToString();
            // The grade comes from the caller's pass flag; the code never compares the result with
            // the limits.
            val.grade = pass ? "PASS" : "FAIL";
            val.Value = result.ToString();
            testResult.Items.Add(val);
        }

        public void AddResultInt(string name, bool pass, uint result, uint lsl, uint usl)
        {
            ValueInteger val = new ValueInteger();
            val.name = name;
            val.lsl = lsl.ToString();
            val.usl = usl.ToString();
            val.grade = pass ? "PASS" : "FAIL";
            val.Value = result.ToString();
            testResult.Items.Add(val);
        }

        /// <summary>
        /// Sets the upper limit only, mirroring the lower-limit overload with a grade.
        /// </summary>
        public void AddResultIntUsl(string name, bool pass, uint result, uint usl)
        {
            ValueInteger val = new ValueInteger();
            val.name = name;
            val.usl = usl.ToString();
            val.grade = pass ? "PASS" : "FAIL";
            val.Value = result.ToString();

            testResult.Items.Add(val);
        }

		public void AddResultBoolean(string name, bool pass)
		{
            ValueBoolean val = new ValueBoolean();
			val.name = name;
			val.grade = pass ? "PASS" : "FAIL";
			// The value equals the pass flag, so a boolean result is true exactly when it is
			// graded PASS.
			val.Value = pass;
			testResult.Items.Add(val);
		}
        
        public void AddSubTestResultString(string name, string value, string lsl, string usl, bool pass)
        {
            ValueString val = new ValueString();
            val.name = name;
            val.lsl = lsl;
            val.usl = usl;
            val.grade = pass ? "PASS" : "FAIL";
            val.Value = value;
            testResult.Items.Add(val);
        }

        public void AddSubTestResultDouble(string name, string value, string lsl, string usl, bool pass)
        {
            // Stored as a ValueString, so the value stays text and is not converted to a number.
            AddSubTestResultString(name, value, lsl, usl, pass);
        }

        public void AddSubTestResultInteger(string name, string value, string lsl, string usl, bool pass)
        {
            ValueInteger val = new ValueInteger();
            val.name = name;
            val.lsl = lsl;
            val.usl = usl;
            val.grade = pass ? "PASS" : "FAIL";
            val.Value = value;
            testResult.Items.Add(val);
        }

        public void AddSubTestResultBoolean(string name, bool pass)
        {
            AddResultBoolean(name, pass);
        }

        public void AddAttachement(ValueAttachment attachment)
        {
			// Attachments go to the root run's property list, not to the current test run, so no
			// StartTestRun is needed.
			rootRunProperties.Items.Add(attachment);
            // Both the flag and its Specified companion are set, marking the attachments field as
            // present.
            report.attachmentsSpecified = true;
            report.attachments = true;
        }
    }
}
