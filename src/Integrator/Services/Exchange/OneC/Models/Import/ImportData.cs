/*
 * Models the 1C equipment-service sale report XML for XmlSerializer and provides string-level
 * transforms for raw export XML. The nested types mirror the document: sale reports containing
 * checks, goods, payments and income/outcome checks, plus alcohol tare openings. Static helpers
 * strip device serial numbers, wrap excise stamps in CDATA, rewrite the protocol version in both
 * the FormatVersion attribute and the namespace URI, and drop sale reports opened before a start
 * date. RemoveDeviceData and FilterOldReports round-trip through serialization, while the others
 * only use text replacement or regular expressions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Integrator.Services.Integrator;
using Integrator.Utils;
using Newtonsoft.Json;
using XmlSerializer = Integrator.Utils.XmlSerializer;

namespace Integrator.Services.Exchange.OneC.Models.Import
{
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    [XmlRoot(Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1", IsNullable = false)]
    public class ImportData
    {
        /// <summary>
        /// Each array serializes as a wrapper element named after the property, holding one child
        /// per item under the XmlArrayItem name.
        /// </summary>
        [XmlArrayItem("SaleReport", IsNullable = false)]
        public ImportDataSaleReport[] SaleReports { get; set; }
        [XmlArrayItem("AlcoholTareOpening", IsNullable = false)]
        public ImportDataAlcoholTareOpening[] AlcoholTareOpenings { get; set; }

        [XmlAttribute]
        public string KKTSerialNumber { get; set; }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize plus the property name to decide whether to write
        /// the attribute, so a null or empty serial is left out.
        /// </summary>
        public bool ShouldSerializeKKTSerialNumber()
        {
            return KKTSerialNumber.IsNotNullNorEmpty();
        }


        [XmlAttribute]
        public string FNSerialNumber { get; set; }

        public bool ShouldSerializeFNSerialNumber()
        {
            return FNSerialNumber.IsNotNullNorEmpty();
        }

        public static string RemoveDeviceData(string xml)
        {
            // The control-character reference is swapped for a plain-text escape before parsing
            // and restored after serializing, which keeps the XML reader from rejecting it;
            // nulling both serials then drops those attributes through the ShouldSerialize
            // methods.
            var import = XmlSerializer.XmlDeserialize<ImportData>(xml.Replace("&#x1D;", @"\u001d"));
            import.FNSerialNumber = null;
            import.KKTSerialNumber = null;
            return XmlSerializer.XmlSerialize(import).Replace(@"\u001d", "&#x1D;");
        }
        public static string SanitizeData(string xml)
        {
            // Wraps each ExciseStamp's text in CDATA so stamp strings containing markup characters
            // stay text, and removes empty ExciseStamps elements in both self-closing spellings;
            // only these exact tag spellings are matched.
            return xml
                .Replace("<ExciseStamp>", "<ExciseStamp><![CDATA[")
                .Replace("</ExciseStamp>", "]]></ExciseStamp>")
                .Replace("<ExciseStamps />", string.Empty)
                .Replace("<ExciseStamps/>", string.Empty);
        }

        /// <summary>
        /// Excluded from JSON output; the default is the numeric value of OneCProtocolVersion.V31.
        /// </summary>
        [XmlAttribute, JsonIgnore]
        public ushort FormatVersion { get; set; } = (ushort)OneCProtocolVersion.V31;


        public static string SetVersion(string xml, OneCProtocolVersion version)
        {
            return SetVersion(xml, (ushort)version);
        }

        public static string SetVersion(string xml, ushort versionValue)
        {
            // Both the attribute and the namespace URI are rewritten so they stay consistent with
            // each other.
            xml = ReplaceFormatVersion(xml, versionValue);

            return ReplaceXmlns(xml, versionValue);
        }

        private static string ReplaceFormatVersion(string xml, int versionValue)
        {
            // Only a four-digit FormatVersion value is matched, and every match in the text is
            // replaced.
            return Regex.Replace(xml, @"FormatVersion=""(\d{4})""", $@"FormatVersion=""{versionValue}""");
        }

        private static string ToXmlnsVersion(int versionValue)
        {
            int first = (versionValue/1000)%10;
            int second = (versionValue/100)%10;
            int third = (versionValue/10)%10;
            int fourth = (versionValue/1)%10;

            return $"{first}.{second}.{third}.{fourth}";
        }

        /// <summary>
        /// Changes only the namespace URI and leaves FormatVersion attributes as they are.
        /// </summary>
        public static string SetXmlns(string xml, OneCProtocolVersion version)
        {
            return ReplaceXmlns(xml, (int)version);
        }

        private static string ReplaceXmlns(string xml, int versionValue)
        {
            var xmlnsVersion = ToXmlnsVersion(versionValue);
            // Matches every EquipmentService namespace URI with a four-part numeric version,
            // whatever that version currently is.
            return Regex.Replace(
                xml,
                @"http://www.1c.ru/EquipmentService/\d+\.\d+\.\d+\.\d+",
                $@"http://www.1c.ru/EquipmentService/{xmlnsVersion}");
        }
        public static string FilterOldReports(string dataToWrite, DateTime? initialLoadDate)
        {
            // Without a start date the input is returned unchanged and is never parsed.
            if (!initialLoadDate.HasValue) return dataToWrite;

            var importData = XmlSerializer.XmlDeserialize<ImportData>(dataToWrite);
            // Reports that open exactly at the start date are kept; GetOpeningDate throws on an
            // unparsable OpeningDate, which aborts the whole filter.
            importData.SaleReports = importData.SaleReports
                .Where(x => x.GetOpeningDate() >= initialLoadDate.Value)
                .ToArray();
            // Returns null instead of an empty document when no report remains, and tare openings
            // alone do not keep the document.
            return importData.SaleReports.Length == 0 ? null : XmlSerializer.XmlSerialize(importData);
        }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataAlcoholTareOpening
    {
        [XmlAttribute]
        public uint Number { get; set; }
        [XmlAttribute]
        public DateTime Date { get; set; }
        [XmlArrayItem("Good", IsNullable = false)]
        public ImportDataSaleReportAlcoholTareOpeningGood[] Goods { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReport
    {
        [XmlAttribute]
        public uint ShiftNumber { get; set; }
        /// <summary>
        /// Dates are stored as strings and parsed on demand by the two methods below.
        /// </summary>
        [XmlAttribute]
        public string OpeningDate { get; set; }
        [XmlAttribute]
        public string ClosingDate { get; set; }
        [XmlAttribute]
        public string UUID { get; set; }
        [XmlArrayItem("Check", IsNullable = false)]
        public ImportDataSaleReportCheck[] Checks { get; set; }
        [XmlArrayItem("IncomeOutcomeCheck", IsNullable = false)]
        public ImportDataSaleReportIncomeOutcomeChecks[] IncomeOutcomeChecks { get; set; }
        [XmlAttribute]
        public int ShiftState { get; set; }

        /// <summary>
        /// Parses with the current culture and falls back to the raw string when parsing fails; a
        /// parsed date is shown as day.month.year with 24-hour time.
        /// </summary>
        public string GetPrettyOpeningDate()
        {
            string prettyOpeningDate = OpeningDate;
            if (DateTime.TryParse(OpeningDate, out DateTime openingDate))
            {
                prettyOpeningDate = openingDate.ToString("dd.MM.yyyy HH:mm:ss");
            }

            return prettyOpeningDate;
        }

        /// <summary>
        /// Unlike GetPrettyOpeningDate, this throws when the value cannot be parsed.
        /// </summary>
        public DateTime GetOpeningDate()
        {
            return DateTime.Parse(OpeningDate);
        }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReportAlcoholTareOpeningGood
    {
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public decimal Quantity { get; set; }
        [XmlAttribute]
        public string AlcoholExciseStamp { get; set; }

        [XmlAttribute]
        public string GoodUUID { get; set; }

        [XmlAttribute]
        public string CharacteristicUUID { get; set; }

        [XmlAttribute]
        public string PackingUUID { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReportCheck
    {
        [XmlAttribute]
        public uint Number { get; set; }
        [XmlAttribute]
        public string Date { get; set; }
        [XmlAttribute]
        public int TaxationSystem { get; set; }
        [XmlAttribute]
        public int OperationType { get; set; }
        [XmlAttribute]
        public string UUID { get; set; }
        [XmlAttribute]
        public string RefDocumentUUID { get; set; }
        [XmlAttribute]
        public string RefDocumentType { get; set; }
        [XmlArrayItem("Good", IsNullable = false)]
        public ImportDataSaleReportCheckGood[] Goods { get; set; }
        [XmlArrayItem("Payment", IsNullable = false)]
        public ImportDataSaleReportCheckPayment[] Payments { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReportCheckGood
    {
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public decimal Quantity { get; set; }
        [XmlAttribute]
        public decimal Price { get; set; }
        [XmlAttribute]
        public decimal Sum { get; set; }
        [XmlAttribute]
        public string TaxRate { get; set; }
        [XmlAttribute]
        public int PaymentMethod { get; set; }
        /// <summary>
        /// These are the ExciseStamp elements whose text SanitizeData wraps in CDATA at the string
        /// level.
        /// </summary>
        [XmlArrayItem("ExciseStamp", IsNullable = false)]
        public string[] ExciseStamps { get; set; }

        [XmlAttribute]
        public string GoodUUID { get; set; }

        [XmlAttribute]
        public string CharacteristicUUID { get; set; }

        [XmlAttribute]
        public string PackingUUID { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReportCheckPayment
    {
        [XmlAttribute]
        public decimal Cash { get; set; }
        [XmlAttribute]
        public decimal ElectronicPayment { get; set; }
        [XmlAttribute]
        public decimal PrePayment { get; set; }
        [XmlAttribute]
        public decimal PostPayment { get; set; }
        [XmlAttribute]
        public decimal Barter { get; set; }

        [XmlAttribute]
        public string ElectronicPaymentOptionCode { get; set; }
        [XmlAttribute]
        public string ElectronicPaymentOptionUUID { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ImportDataSaleReportIncomeOutcomeChecks
    {
        [XmlAttribute]
        public uint Number { get; set; }
        [XmlAttribute]
        public string Date { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public decimal Sum { get; set; }
        [XmlAttribute]
        public string UUID { get; set; }
    }
}
