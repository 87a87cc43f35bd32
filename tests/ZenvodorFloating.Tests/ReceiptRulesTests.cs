/*
 * Checks the rules PaymentRecord derives from its fields, and ReceiptStore's date filters, on
 * hand-built records with no server involved.
 */
using System;
using System.Collections.Generic;
using evreto;
using Xunit;

namespace ZenvodorFloating.Tests
{
    public class ReceiptRulesTests
    {
        [Fact]
        public void Refund_slips_refunded_sales_and_refundable_sales()
        {
            Assert.True(new PaymentRecord { ReceiptType = "REFUND", Amount = 5000 }.IsRefundReceipt);
            // A record counts as a refund receipt either by type REFUND or by a negative amount
            // alone.
            Assert.True(new PaymentRecord { Amount = -5000 }.IsRefundReceipt);

            var flagged = new PaymentRecord { Amount = 5000, IsRefunded = true };
            var byStatus = new PaymentRecord { Amount = 5000, Status = "REFUNDED" };
            // A negative entry is a refund, but never a refunded sale, even when its status is
            // REFUNDED.
            var slip = new PaymentRecord { Amount = -5000, Status = "REFUNDED" };
            Assert.True(flagged.IsRefundedSale);
            Assert.True(byStatus.IsRefundedSale);
            Assert.False(slip.IsRefundedSale);
            Assert.True(slip.IsRefund);

            // A positive sale with no status is refundable; a refunded sale, a refund entry and a
            // PENDING sale are not.
            Assert.True(new PaymentRecord { Amount = 5000 }.IsRefundable);
            Assert.False(flagged.IsRefundable);
            Assert.False(byStatus.IsRefundable);
            Assert.False(slip.IsRefundable);
            Assert.False(new PaymentRecord { Amount = 5000, Status = "PENDING" }.IsRefundable);
        }

        [Fact]
        public void Card_and_cash_receipt_payments_are_told_from_qr()
        {
            Assert.True(new PaymentRecord { IsCashReceipt = true }.IsCardOrCashReceipt);
            Assert.True(new PaymentRecord { PaymentBrand = "현금영수증" }.IsCardOrCashReceipt);
            Assert.True(new PaymentRecord { PaymentChannel = "CASH_RECEIPT" }.IsCardOrCashReceipt);
            Assert.True(new PaymentRecord { PaymentBrand = "신용카드" }.IsCardOrCashReceipt);
            Assert.True(new PaymentRecord { PaymentBrand = "VISA", PaymentChannel = "TOSS_CARD" }.IsCardOrCashReceipt);
            var qr = new PaymentRecord { PaymentChannel = "QR" };
            Assert.False(qr.IsCardOrCashReceipt);
            // A QR payment is neither card nor cash receipt, and it is a type that supports
            // refunds.
            Assert.True(qr.IsSupportedRefundType);
        }

        [Fact]
        public void Today_and_recent_ranges_go_by_local_calendar_date()
        {
            var store = new ReceiptStore();
            var today = new PaymentRecord { TransactionNo = "today", Timestamp = DateTime.Today.AddHours(9) };
            // At 23:59 the previous evening this record falls outside today but inside the recent
            // range.
            var lateYesterday = new PaymentRecord { TransactionNo = "yesterday", Timestamp = DateTime.Today.AddMinutes(-1) };
            var weekAgo = new PaymentRecord { TransactionNo = "7", Timestamp = DateTime.Today.AddDays(-7) };
            var older = new PaymentRecord { TransactionNo = "8", Timestamp = DateTime.Today.AddDays(-8).AddHours(23) };
            store.SetRecords(new List<PaymentRecord> { today, lateYesterday, weekAgo, older });

            Assert.Equal(new[] { today }, store.GetTodayRecords());
            // Seven days ago at midnight is included and eight days ago at 23:00 is not, so the
            // range counts calendar dates rather than hours; 0 means today only.
            Assert.Equal(new[] { today, lateYesterday, weekAgo }, store.GetRecentRecords(7));
            Assert.Equal(new[] { today }, store.GetRecentRecords(0));

            // Null records leave the store empty rather than making the later calls throw.
            store.SetRecords(null);
            Assert.Empty(store.GetTodayRecords());
        }
    }
}
