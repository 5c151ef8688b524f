/*
 * Tests the derived properties of OdvReport and RfidReport with no network involved, by building
 * reports straight from a RawReport dictionary. The Odv helper fills in a data type, the data
 * under that type's own name, an overall grade and a failure flag. The Rfid helper takes keys and
 * values in alternation. The asserts pin down how Data, the grade parts, DataType,
 * IsWriteOperation and Failed are worked out from those raw strings.
 */
using System.Collections.Generic;
using SylaVex.Sdk.Reports;
using Xunit;

namespace SylaVex.Sdk.Tests
{
    public class ReportTests
    {
        static OdvReport Odv(string dataType, string data)
        {
            // The data@type entry names the key that holds the data, so the second entry uses the
            // type itself as its key. The failure value is False with a capital F, which
            // FailedForAnythingButFalse relies on.
            return new OdvReport
            {
                RawReport = new Dictionary<string, string>
                {
                    { "data@type", dataType }, { dataType, data }, { "gradeOverall", "A (3.5)" }, { "failure", "False" }
                }
            };
        }

        static RfidReport Rfid(params string[] keysAndValues)
        {
            Dictionary<string, string> raw = new Dictionary<string, string>();
            // Arguments must come in key, value pairs. Dictionary.Add also throws if a key is
            // repeated.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                raw.Add(keysAndValues[i], keysAndValues[i + 1]);
            }
            return new RfidReport { RawReport = raw };
        }

        [Fact]
        public void OdvBase64DataLosesItsFourByteLengthHeader()
        {
            // With the base64Data type, the expected Data is plain text rather than the encoded
            // string passed in.
            Assert.Equal("HELLO", Odv("base64Data", "AAAABUhFTExP").Data);
        }

        [Fact]
        public void OdvGradeSplitsIntoLetterAndNumber()
        {
            OdvReport report = Odv("ascii", "HELLO");

            Assert.Equal("A", report.OverallGradeLetter);
            // The grade string A (3.5) splits at the space: the letter comes from before it, and
            // the number inside the parentheses becomes 3.5f.
            Assert.Equal(3.5f, report.OverallGradeAsFloat);
        }

        [Fact]
        public void OdvUnknownDataTypeGivesAnErrorText()
        {
            // The report does not handle hex as a data type, so Data becomes a fixed error text
            // instead of the raw value.
            Assert.Equal("Error: Unknown Data", Odv("hex", "48").Data);
        }

        [Fact]
        public void RfidVersionOneIsAnEpcWriteAndVersionTwoNamesFieldAndOperation()
        {
            RfidReport one = Rfid("version", "1", "epc", "3034", "data", "FF", "fieldType", "TID", "operation", "read");
            RfidReport two = Rfid("version", "2", "epc", "3034", "data", "FF", "fieldType", "TID", "operation", "read");

            // Version 1 ignores data, fieldType and operation. It takes epc, reports EPC, and
            // counts as a write even though operation says read.
            Assert.Equal(("3034", RfidReport.RfidDataType.EPC, true), (one.Data, one.DataType, one.IsWriteOperation));
            Assert.Equal(("FF", RfidReport.RfidDataType.TID, false), (two.Data, two.DataType, two.IsWriteOperation));
            // An unrecognised fieldType maps to UNKNOWN.
            Assert.Equal(RfidReport.RfidDataType.UNKNOWN, Rfid("version", "2", "fieldType", "XYZ").DataType);
        }

        [Fact]
        public void FailedForAnythingButFalse()
        {
            // The comparison is case-sensitive: False counts as failed, and so does the Odv
            // helper's value.
            Assert.False(Rfid("failure", "false").Failed);
            Assert.True(Rfid("failure", "False").Failed);
            Assert.True(Odv("ascii", "HELLO").Failed);
        }
    }
}
