/*
 * Declares the shape XmlSerializer maps the accounting system's goods export onto: a root with
 * settings and a price list, the price list holding units and goods, and each good holding
 * barcodes and packs. Scalars are XML attributes. Arrays are wrapper elements named after the
 * property, with items named by XmlArrayItem. Every type is bound to the same namespace, so a
 * document in another namespace does not match these types.
 */
using System;
using System.Xml.Serialization;

namespace Integrator.Services.Exchange.OneC.Models.Export
{
    /// <summary>
    /// Root of the accounting system's goods export; once taken in, the file is rewritten with
    /// only FormatVersion and Processed.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    [XmlRoot(Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1", IsNullable = false)]
    public class ExportData
    {
        public ExportDataSettings Settings { get; set; }

        public ExportDataPriceList PriceList { get; set; }

        /// <summary>
        /// ushort caps the attribute at 65535, so a larger or non-numeric value makes
        /// deserialization throw.
        /// </summary>
        [XmlAttribute]
        public ushort FormatVersion { get; set; }

        /// <summary>
        /// Left out of the document while null.
        /// </summary>
        [XmlAttribute]
        public string Processed { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataSettings
    {
        [XmlAttribute]
        public string CompanyName { get; set; }
        [XmlAttribute]
        public string INN { get; set; }
        [XmlAttribute]
        public string SenderEmail { get; set; }
        /// <summary>
        /// Items are read from TaxationSystem children of a TaxationSystems wrapper; with
        /// IsNullable false, a null entry is left out on writing instead of being written as
        /// xsi:nil.
        /// </summary>
        [XmlArrayItem("TaxationSystem", IsNullable = false)]
        public ExportDataTaxationSystem[] TaxationSystems { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataTaxationSystem
    {
        [XmlAttribute]
        public int Code { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataPriceList
    {
        [XmlArrayItem("Unit", IsNullable = false)]
        public ExportDataUnit[] Units { get; set; }
        /// <summary>
        /// Goods come from Good children of a Goods wrapper, just as Units come from Unit children
        /// of Units.
        /// </summary>
        [XmlArrayItem("Good", IsNullable = false)]
        public ExportDataGood[] Goods { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataUnit
    {
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string UUID { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataGood
    {
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Article { get; set; }
        /// <summary>
        /// Decimal attributes use XmlConvert's invariant form with a dot as separator, so a price
        /// written with a decimal comma fails to parse.
        /// </summary>
        [XmlAttribute]
        public decimal Price { get; set; }
        [XmlAttribute]
        public string TaxRate { get; set; }
        [XmlAttribute]
        public string UUID { get; set; }
        [XmlAttribute]
        public string UnitUUID { get; set; }
        [XmlAttribute]
        public int CalculationSubject { get; set; }
        /// <summary>
        /// Bool attributes accept true, false, 1 or 0, as XML Schema defines them; any other text
        /// fails deserialization.
        /// </summary>
        [XmlAttribute]
        public bool IsMarked { get; set; }
        [XmlAttribute]
        public string MarkedGoodTypeCode { get; set; }
        [XmlAttribute]
        public bool HasPacks { get; set; }
        [XmlArrayItem("Barcode", IsNullable = false)]
        public ExportDataBarcode[] Barcodes { get; set; }
        [XmlArrayItem("Pack", IsNullable = false)]
        public ExportDataPack[] Packs { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataBarcode
    {
        /// <summary>
        /// The barcode is the element's text content, so the text inside each Barcode element
        /// becomes Value.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.1c.ru/EquipmentService/3.0.0.1")]
    public class ExportDataPack
    {
        [XmlAttribute]
        public string UUID { get; set; }
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public decimal Price { get; set; }
        [XmlAttribute]
        public decimal UnitsPerPack { get; set; }
        [XmlAttribute]
        public string UnitUUID { get; set; }
        [XmlArrayItem("Barcode", IsNullable = false)]
        public ExportDataBarcode[] Barcodes { get; set; }
    }
}
