/*
 * Turns a dash-separated message of "key:value" pieces into at most one sub-test result on a
 * SigmaSureReport. The type, name, value and grade pieces are required, and the type must parse as
 * an integer; if any of these fails, nothing is added. The lsl and usl pieces are optional and
 * stay null when absent. The numeric type chooses which report method gets the fields.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.SigmaSure
{
    internal class SigmaSureCommon
    {
        #region Methods

        public static void AddToSigmaSureReport(string message, SigmaSureReport report)
        {
            // The lookahead splits only at a dash followed by letters and a colon, so dashes
            // inside values survive: "type:3-name:V-value:-1.5" gives "type:3", "name:V" and
            // "value:-1.5".
            string[] strArray = Regex.Split(message, "-(?=[A-Za-z]+:)");

            string typeString;
            int type;
            if (GetAttribute(strArray, "type:", out typeString) && int.TryParse(typeString, out type))
            {
                string name;
                if (!GetAttribute(strArray, "name:", out name))
                {
                    return;
                }

                string value;
                if (!GetAttribute(strArray, "value:", out value))
                {
                    return;
                }

                string gradeString;
                if (!GetAttribute(strArray, "grade:", out gradeString))
                {
                    return;
                }

                string lsl;
                string usl;
                // Any grade other than exactly "0" counts as a pass, including non-numeric text.
                bool pass = (gradeString == "0") ? false : true;

                // Optional
                GetAttribute(strArray, "lsl:", out lsl);
                GetAttribute(strArray, "usl:", out usl);

                switch ((SigmaSureValueType)type)
                {
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_RECORD:
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_UNKNOWN:
                        break;
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_STRING:
                        report.AddSubTestResultString(name, value, lsl, usl, pass);
                        break;
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_DOUBLE:
                        report.AddSubTestResultDouble(name, value, lsl, usl, pass);
                        break;
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_INTEGER:
                        report.AddSubTestResultInteger(name, value, lsl, usl, pass);
                        break;
                    case SigmaSureValueType.SIGMA_SURE_VALUE_TYPE_BOOL:
                        // Boolean results pass only the name and the grade, so value, lsl and usl
                        // are dropped.
                        report.AddSubTestResultBoolean(name, pass);
                        break;
                    default:
                        break;
                }
            }
        }

        private static bool GetAttribute(string[] strArray, string attribute, out string value)
        {
            value = null;
            // Contains matches the key anywhere in a piece, so a key that appears in two pieces
            // gives a count of 2 and the lookup fails.
            var tempList = from x in strArray where x.Contains(attribute) select x;

            if (tempList.Count() == 1)
            {
                string tempString = tempList.ElementAt(0);
                // The value is everything after the first colon, so "value:a:b" yields "a:b". A
                // piece that ends at its colon has no value and fails.
                int index = tempString.IndexOf(':');
                if (index != tempString.Length - 1)
                {
                    value = tempString.Substring(index + 1);
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
