/*
 * Maps a fiscal document XML for System.Xml.Serialization, with FiscalDocument as the root holding
 * a header, a receipt, a linked receipt, a reason and a report. Properties marked XmlAttribute
 * read XML attributes, and unmarked ones read child elements named after the property. Lists use
 * one of two forms: XmlArray with XmlArrayItem expects a wrapper element, while XmlElement expects
 * repeated elements with no wrapper. Most attributes are kept as strings, but int, long, decimal
 * and DateTime ones are converted while reading. Elements absent from the XML leave their
 * properties null, and missing numeric attributes leave them zero.
 */
using NorbeRex.FiscalDriveModels;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorbeRex.Models.RKeeperReceiptModels
{
    #region Основной класс документа
    public class FiscalDocument
    {
        [XmlAttribute] public string Options { get; set; }

        [XmlAttribute] public string DocType { get; set; }

        public Header Header { get; set; }

        /// <summary>
        /// The element name comes from the property, so the XML carries a Receipt element even
        /// though the type is MyReceipt.
        /// </summary>
        public MyReceipt Receipt { get; set; }

        /// <summary>
        /// At document level this points to another receipt; the same type is also used inside
        /// Deletion.
        /// </summary>
        [XmlElement("LinkReceipt")] public LinkReceipt LinkReceipt { get; set; }

        [XmlElement("Reason")] public Reason Reason { get; set; }

        [XmlElement("Report")] public Report Report { get; set; }
    }
    #endregion
}
#region Заголовок
namespace NorbeRex.Models.RKeeperReceiptModels
{
    /// <summary>
    /// Groups where and by whom the document was produced, together with custom properties and the
    /// non-fiscal print content in Unfiscal.
    /// </summary>
    public class Header
    {
        public Restaurant Restaurant { get; set; }
        public Operator Operator { get; set; }
        public Station Station { get; set; }
        public CustomProperties CustomProperties { get; set; }
        public Unfiscal Unfiscal { get; set; }
    }

    public class Restaurant
    {
        [XmlAttribute] public string Id { get; set; }

        [XmlAttribute] public string Code { get; set; }

        [XmlAttribute] public string Name { get; set; }
    }

    public class Operator
    {
        [XmlAttribute] public string Id { get; set; }

        [XmlAttribute] public string Code { get; set; }

        [XmlAttribute] public string Name { get; set; }
    }

    public class Station
    {
        [XmlAttribute] public string Id { get; set; }

        [XmlAttribute] public string Code { get; set; }

        [XmlAttribute] public string Name { get; set; }
    }

    public class CustomProperties
    {
        /// <summary>
        /// XmlElement on a list means each CustomProp element sits directly under CustomProperties,
        /// with no extra wrapper.
        /// </summary>
        [XmlElement("CustomProp")] public List<CustomProp> CustomProps { get; set; }
    }

    public class CustomProp
    {
        /// <summary>
        /// Name and Data carry no XmlAttribute, so they are read from child elements, not
        /// attributes.
        /// </summary>
        public string Name { get; set; }
        public string Data { get; set; }
    }

    public class LinkReceipt
    {
        /// <summary>
        /// Number and FiscalDocNum are int, so a non-numeric attribute makes deserialization fail,
        /// and a missing one leaves 0.
        /// </summary>
        [XmlAttribute("Number")] public int Number { get; set; }

        [XmlAttribute("FiscalDocNum")] public int FiscalDocNum { get; set; }

        [XmlAttribute("Guid")] public string Guid { get; set; }
        [XmlAttribute("GlobalFiscalId")] public string GlobalFiscalId { get; set; }
    }

    public class Unfiscal
    {
        /// <summary>
        /// TextLine elements repeat directly under Unfiscal, while TextPart and Drawer are single
        /// child elements.
        /// </summary>
        [XmlElement("TextLine")] public List<TextLine> TextLines { get; set; }
        public TextPart TextPart { get; set; }
        public Drawer Drawer { get; set; }
    }

    public class TextLine
    {
        /// <summary>
        /// The formatting flags are kept as raw attribute strings; nothing here converts them to
        /// booleans or numbers.
        /// </summary>
        [XmlAttribute] public string Bold { get; set; }
        [XmlAttribute] public string BigHeight { get; set; }
        [XmlAttribute] public string BigWidth { get; set; }
        [XmlAttribute] public string Inverted { get; set; }
        [XmlAttribute] public string Tapes { get; set; }
        [XmlAttribute] public string Text { get; set; }
    }

    public class TextPart
    {
        [XmlAttribute] public string Bold { get; set; }
        [XmlAttribute] public string BigHeight { get; set; }
        [XmlAttribute] public string BigWidth { get; set; }
        [XmlAttribute] public string Inverted { get; set; }
        [XmlAttribute] public string Tapes { get; set; }
        [XmlAttribute] public string Text { get; set; }
    }

    public class Drawer
    {
        [XmlAttribute] public string Number { get; set; }
    }
}
#endregion
namespace NorbeRex.Models.RKeeperReceiptModels
{
    #region Даннае о чаке
    /// <summary>
    /// Attributes identify and time the receipt, and Order, Items, Payments, receipt-level
    /// discounts and an optional Deletion follow as child elements. Time stays a string here,
    /// unlike Deletion.Time.
    /// </summary>
    public class MyReceipt
    {
        [XmlAttribute] public string DocNumber { get; set; }
        [XmlAttribute] public string Guid { get; set; }
        [XmlAttribute] public string LastBill { get; set; }

        [XmlAttribute] public string Time { get; set; }
        [XmlAttribute] public string TaxType { get; set; }

        public Order Order { get; set; }

        /// <summary>
        /// Expects an Items wrapper holding Item elements, each of which is read into a MyItem.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("Item")]
        public List<MyItem> Items { get; set; }

        public Payments Payments { get; set; }

        [XmlArray("DiscInfos")]
        [XmlArrayItem("DiscInfo")]
        public List<DiscInfo> DiscInfos { get; set; }

        [XmlElement("Deletion")]
        public Deletion Deletion { get; set; }
    }
    public class Deletion
    {
        /// <summary>
        /// Typed as DateTime, so the attribute must use the xs:dateTime form the serializer
        /// accepts, or reading fails.
        /// </summary>
        [XmlAttribute("Time")]
        public DateTime Time { get; set; }

        [XmlElement("LinkReceipt")]
        public LinkReceipt LinkReceipt { get; set; }

        [XmlElement("Operator")]
        public Operator Operator { get; set; }
    }

    public class Order
    {
        [XmlAttribute] public string Table { get; set; }
        [XmlAttribute] public string Guests { get; set; }
        [XmlAttribute] public string StartService { get; set; }
        [XmlAttribute] public string Guid { get; set; }
        public Operator Operator { get; set; }
    }

    public class Items
    {
        [XmlElement("Item")]
        public List<Item> ItemList { get; set; }
    }

    /// <summary>
    /// One receipt line. Quantity is int, so a fractional quantity in the XML cannot be read, while
    /// PricePerOne and Value are decimal and accept fractions.
    /// </summary>
    public class MyItem
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Code")]
        public string Code { get; set; }

        [XmlAttribute("Department")]
        public int Department { get; set; }

        [XmlAttribute("DepartmentName")]
        public string DepartmentName { get; set; }

        [XmlAttribute("Quantity")]
        public int Quantity { get; set; }

        [XmlAttribute("QuantityUnitType")]
        public int QuantityUnitType { get; set; }

        [XmlAttribute("PartsPerPackage")]
        public int PartsPerPackage { get; set; }

        [XmlAttribute("PricePerOne")]
        public decimal PricePerOne { get; set; }

        [XmlAttribute("ItemKind")]
        public int ItemKind { get; set; }

        [XmlAttribute("PaymentKind")]
        public int PaymentKind { get; set; }

        [XmlAttribute("Value")]
        public decimal Value { get; set; }

        /// <summary>
        /// A single CustomData child whose fields are child elements named exactly as its
        /// properties.
        /// </summary>
        [XmlElement("CustomData")]
        public CustomData CustomData { get; set; }

        [XmlArray("DiscInfos")]
        [XmlArrayItem("DiscInfo")]
        public List<DiscInfo> DiscInfos { get; set; }

        [XmlArray("Taxes")]
        [XmlArrayItem("Tax")]
        public List<Tax> Taxes { get; set; }

        [XmlArray("Barcodes")]
        [XmlArrayItem("Barcode")]
        public List<Barcode> Barcodes { get; set; }

        [XmlElement("MarkingData")]
        public MarkingData MarkingData { get; set; }

        /// <summary>
        /// Expects a RawTLVAttributes wrapper of TLVBIN elements, each with Id and Value attributes
        /// kept as strings.
        /// </summary>
        [XmlArray("RawTLVAttributes")]
        [XmlArrayItem("TLVBIN")]
        public List<TLVBIN> RawTLVAttributes { get; set; }
    }

    public class CustomData
    {
        public string GENMXIK { get; set; }
        public string GENPC { get; set; }
        public string GENOT { get; set; }
        public string GENML { get; set; }
        public string GENROZLIV { get; set; }
        public string GENComTin { get; set; }
    }

    public class Tax
    {
        [XmlAttribute]
        public string TaxRateIndex { get; set; }
        [XmlAttribute]
        public string RateValue { get; set; }
        [XmlAttribute]
        public string TaxValue { get; set; }
    }

    public class MarkingData
    {
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class TLVBIN
    {
        [XmlAttribute]
        public string Id { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class Barcode
    {
        [XmlAttribute]
        public string Value { get; set; }
        [XmlAttribute]
        public string Multiplier { get; set; }
    }

    public class DiscInfo
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Code")]
        public string Code { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Value")]
        public decimal Value { get; set; }
    }

    public class Payments
    {
        /// <summary>
        /// Payment elements repeat directly under Payments, with no second wrapper.
        /// </summary>
        [XmlElement("Payment")]
        public List<Payment> PaymentList { get; set; }
    }

    public class Payment
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string ISOCode { get; set; }
        [XmlAttribute] public string Rate { get; set; }
        [XmlAttribute] public string CardHolder { get; set; }
        [XmlAttribute] public string CardNum { get; set; }
        [XmlAttribute] public string AuthCode { get; set; }
        [XmlAttribute] public string PaymentSystem { get; set; }
        [XmlAttribute] public string Name { get; set; }
        /// <summary>
        /// TypeIndex, Value and OriginalValue are long, so these amounts must be whole numbers in
        /// the XML; a decimal point makes deserialization fail.
        /// </summary>
        [XmlAttribute] public long TypeIndex { get; set; }
        [XmlAttribute] public long Value { get; set; }
        [XmlAttribute] public long OriginalValue { get; set; }
    }
    #endregion

    #region Отмена
    /// <summary>
    /// Id is int and must parse as one, while Code and Name stay strings.
    /// </summary>
    public class Reason
    {
        [XmlAttribute("Id")]
        public int Id { get; set; }

        [XmlAttribute("Code")]
        public string Code { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }
    }
    #endregion
    #region Отчет
    /// <summary>
    /// Only the ReportType attribute is mapped; other content inside Report is skipped by the
    /// serializer.
    /// </summary>
    public class Report
    {
        [XmlAttribute("ReportType")]
        public string ReportType { get; set; }
    }
    #endregion

}
