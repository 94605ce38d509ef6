/*
 * Plain data record for one imported ShtrihM transaction. It holds identifiers, device and POS
 * numbers, shift and document numbers, a cashier code, a timestamp with offset, and five fields
 * named only by number.
 */
using System;

namespace OneCIntegrator.Models.ShtrihM {
    public class ShtrihMImportTransaction {
        public long Id { get; set; }
        public string DeviceNumber { get; set; }
        public long TransactionId { get; set; }
        public DateTimeOffset DateTime { get; set; }
        public int Type { get; set; }
        public int PosNumber { get; set; }
        public long ShiftNumber { get; set; }
        public long DocumentNumber { get; set; }
        public int CashierCode { get; set; }
        public string Field8 { get; set; }
        public int Field9 { get; set; }
        public decimal Field10 { get; set; }
        public decimal Field11 { get; set; }
        public decimal Field12 { get; set; }

    }
}
