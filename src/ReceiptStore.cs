/*
 * Models one payment or refund receipt. Only the DataMember properties are serialized, under fixed
 * JSON names. The computed properties classify the record as a sale or refund, as refunded, or as
 * a card or cash receipt, and supply badge text, colors and formatted amounts for UI binding.
 * ReceiptStore holds one shared in-memory list of these records, replaced whole by SetRecords and
 * filtered by local calendar date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace evreto
{
    /// <summary>
    /// 단일 거래(또는 취소) 레코드.
    /// </summary>
    [DataContract]
    public class PaymentRecord
    {
        /// <summary>ZENVODOR 거래 번호 또는 승인 번호</summary>
        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = string.Empty;

        [DataMember(Name = "approvalNo")]
        public string ApprovalNo { get; set; } = string.Empty;

        /// <summary>결제 금액 (환불 전표는 음수)</summary>
        [DataMember(Name = "amount")]
        public long Amount { get; set; }

        /// <summary>결제수단 표기명</summary>
        [DataMember(Name = "paymentBrand")]
        public string PaymentBrand { get; set; } = "ZENVODOR QR 결제";

        [DataMember(Name = "paymentChannel")]
        public string PaymentChannel { get; set; } = string.Empty;

        [DataMember(Name = "isCashReceipt")]
        public bool IsCashReceipt { get; set; }

        /// <summary>SALE: 일반 결제, REFUND: 환불 전표</summary>
        [DataMember(Name = "receiptType")]
        public string ReceiptType { get; set; } = "SALE";

        [DataMember(Name = "refunded")]
        public bool IsRefunded { get; set; } = false;

        /// <summary>
        /// A record is a refund receipt when its type is "REFUND" or its amount is negative, so a
        /// negative amount typed "SALE" still reads as a refund; the other derived flags build on
        /// this one.
        /// </summary>
        public bool IsRefundReceipt => ReceiptType == "REFUND" || Amount < 0;
        public bool IsSaleReceipt => !IsRefundReceipt;
        /// <summary>
        /// A sale is refunded when either the serialized flag is set or Status is "REFUNDED";
        /// refund receipts themselves never count.
        /// </summary>
        public bool IsRefundedSale => IsSaleReceipt && (IsRefunded || Status == "REFUNDED");
        /// <summary>
        /// Only a completed sale that is not yet refunded qualifies; PENDING, FAILED or REFUNDED
        /// status returns false.
        /// </summary>
        public bool IsRefundable => IsSaleReceipt && !IsRefunded && Status == "COMPLETED";

        public bool IsCardOrCashReceipt
        {
            get
            {
                // Matching is case-insensitive, and a null brand or channel is treated as empty.
                // Example: brand "Check card" or channel "CARD" returns true, while a brand with
                // no keyword and channel "QR" returns false.
                if (IsCashReceipt) return true;
                string brandLower = (PaymentBrand ?? string.Empty).ToLowerInvariant();
                string channelLower = (PaymentChannel ?? string.Empty).ToLowerInvariant();
                if (brandLower.Contains("현금영수증") || channelLower.Contains("cash_receipt")) return true;
                if (brandLower.Contains("카드") || brandLower.Contains("card") || brandLower.Contains("신용") || brandLower.Contains("체크") || channelLower.Contains("card")) return true;
                return false;
            }
        }

        /// <summary>
        /// This is the inverse of the card and cash-receipt test, so only records matching none of
        /// its keywords, such as channel "QR", report true.
        /// </summary>
        public bool IsSupportedRefundType => !IsCardOrCashReceipt;

        // non-serialized UI flags
        public string FormattedAmount => $"{Math.Abs(Amount):N0}원";
        public string FormattedDate => Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        public string ShortTime => Timestamp.ToString("HH:mm:ss");

        /// <summary>COMPLETED / REFUNDED / PENDING / FAILED</summary>
        [DataMember(Name = "status")]
        public string Status { get; set; } = "COMPLETED";

        [DataMember(Name = "timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>서버에서 수신한 가맹점 번호</summary>
        [DataMember(Name = "merchantNo")]
        public string MerchantNo { get; set; } = string.Empty;

        /// <summary>서버에서 수신한 POS TID</summary>
        [DataMember(Name = "terminalId")]
        public string TerminalId { get; set; } = string.Empty;

        // ==========================================
        // Non-serialized UI Helpers
        // ==========================================
        public bool IsSuccess => Status == "COMPLETED";
        /// <summary>
        /// True for refund receipts and also for sales that were later refunded, so both sides of a
        /// refund are grouped together.
        /// </summary>
        public bool IsRefund => IsRefundReceipt || IsRefundedSale;

        // UI Bindings
        public string ReceiptTypeBadgeText => IsRefundReceipt ? "환불영수증" : "결제영수증";
        public string ReceiptTypeBadgeBg => IsRefundReceipt ? "#FEE2E2" : "#EFF6FF";
        public string ReceiptTypeBadgeFg => IsRefundReceipt ? "#B91C1C" : "#1E40AF";

        public string DisplaySignedAmount
        {
            get
            {
                // The sign comes only from the receipt type, and Amount is always shown as its
                // magnitude. Example: Amount -3000 on a refund shows "-3,000 원" in a
                // comma-grouping culture; a sale of 3000 shows "3,000 원".
                if (!IsRefundReceipt) return $"{Math.Abs(Amount):N0} 원";
                return $"-{Math.Abs(Amount):N0} 원";
            }
        }

        public string DisplaySignedAmountColor => IsRefundReceipt ? "#DC2626" : "#0F172A";

        public string StatusBadgeText
        {
            get
            {
                // Sales have three states: refunded, completed, or any other status such as
                // PENDING or FAILED, which shares the cancelled label. Refund receipts always get
                // the refunded label, and the two color properties below follow the same branches.
                if (!IsRefundReceipt)
                {
                    if (IsRefundedSale) return "환불완료";
                    return Status == "COMPLETED" ? "승인완료" : "결제취소";
                }
                return "환불완료";
            }
        }

        public string StatusBadgeColor
        {
            get
            {
                if (!IsRefundReceipt)
                {
                    if (IsRefundedSale) return "#64748B";
                    return Status == "COMPLETED" ? "#16A34A" : "#DC2626";
                }
                return "#DC2626";
            }
        }

        public string StatusBadgeBg
        {
            get
            {
                if (!IsRefundReceipt)
                {
                    if (IsRefundedSale) return "#F1F5F9";
                    return Status == "COMPLETED" ? "#DCFCE7" : "#FEE2E2";
                }
                return "#FEE2E2";
            }
        }
    }

    public class ReceiptStore
    {
        private static ReceiptStore _current;
        /// <summary>
        /// The shared store is created on first access and lives for the rest of the process.
        /// </summary>
        public static ReceiptStore Current => _current ?? (_current = new ReceiptStore());

        public List<PaymentRecord> Records { get; set; } = new List<PaymentRecord>();

        public void SetRecords(List<PaymentRecord> records)
        {
            // A null list becomes an empty one, so the query methods below never enumerate null.
            Records = records ?? new List<PaymentRecord>();
        }

        public List<PaymentRecord> GetTodayRecords()
        {
            DateTime today = DateTime.Today;
            return Records.Where(r => r.Timestamp.Date == today).ToList();
        }

        public List<PaymentRecord> GetRecentRecords(int days)
        {
            // The cutoff is midnight `days` days ago and is inclusive. With days = 7, records from
            // seven dates back through today pass, eight calendar dates in all; records dated
            // after today also pass.
            DateTime since = DateTime.Today.AddDays(-days);
            return Records.Where(r => r.Timestamp.Date >= since).ToList();
        }
    }
}
