/*
 * Checks ImportData's static text transforms on one small document with two reports: version
 * rewriting, device-data removal, SanitizeData's escaping and list removal, and the opening-date
 * filter.
 */
using System;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Utils;
using Xunit;

namespace Integrator.Tests
{
    public class ImportDataTests
    {
        /// <summary>
        /// The first report's UUID holds a group separator as a character reference, which the
        /// removal test expects to survive unchanged.
        /// </summary>
        private const string Xml = @"<ImportData xmlns=""http://www.1c.ru/EquipmentService/3.0.0.1"" FormatVersion=""3001"" KKTSerialNumber=""K1"" FNSerialNumber=""F1""><SaleReports><SaleReport ShiftNumber=""1"" OpeningDate=""2026-11-30T09:00:00"" UUID=""a&#x1D;b"" /><SaleReport ShiftNumber=""2"" OpeningDate=""2026-12-01T09:00:00"" /></SaleReports></ImportData>";

        [Fact]
        public void SetVersionRewritesFormatVersionAndNamespaceWhileSetXmlnsOnlyTheNamespace()
        {
            // SetVersion with V45 is expected to change both the attribute and the namespace,
            // while SetXmlns with V37 must leave FormatVersion at the source value.
            var versioned = ImportData.SetVersion(Xml, OneCProtocolVersion.V45);
            Assert.Contains("FormatVersion=\"4005\"", versioned);
            Assert.Contains("\"http://www.1c.ru/EquipmentService/4.0.0.5\"", versioned);

            var namespaced = ImportData.SetXmlns(Xml, OneCProtocolVersion.V37);
            Assert.Contains("FormatVersion=\"3001\"", namespaced);
            Assert.Contains("\"http://www.1c.ru/EquipmentService/3.0.0.7\"", namespaced);
        }

        [Fact]
        public void RemoveDeviceDataDropsTheSerialNumbersAndKeepsGroupSeparators()
        {
            var result = ImportData.RemoveDeviceData(Xml);

            Assert.DoesNotContain("SerialNumber", result);
            Assert.Contains("UUID=\"a&#x1D;b\"", result);
            Assert.Equal(2, XmlSerializer.XmlDeserialize<ImportData>(result).SaleReports.Length);
        }

        [Fact]
        public void SanitizeDataWrapsExciseStampsAndDropsEmptyLists()
        {
            Assert.Equal("<G><ExciseStamp><![CDATA[a<b]]></ExciseStamp></G><H></H>",
                ImportData.SanitizeData("<G><ExciseStamp>a<b</ExciseStamp></G><H><ExciseStamps /><ExciseStamps/></H>"));
        }

        [Fact]
        public void FilterOldReportsKeepsReportsFromTheCutoffOn()
        {
            // A null cutoff must return the very same string instance, not a copy.
            Assert.Same(Xml, ImportData.FilterOldReports(Xml, null));

            // The cutoff equals the second report's opening, so only shift 2 is kept; a cutoff one
            // day later drops both reports, and the result is null.
            var kept = XmlSerializer.XmlDeserialize<ImportData>(ImportData.FilterOldReports(Xml, new DateTime(2026, 12, 1)));
            Assert.Equal(2u, Assert.Single(kept.SaleReports).ShiftNumber);

            Assert.Null(ImportData.FilterOldReports(Xml, new DateTime(2026, 12, 2)));
        }
    }
}
