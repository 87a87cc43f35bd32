/*
 * Runs the widget's server calls end to end through ZenvodorApiClient and UpdateManager. The calls
 * covered are login and POS session, a QR payment that an HttpClient pays by opening the QR text,
 * receipts and refund, terminal card and cash-receipt payments, error reports, and the update
 * check and download. Each test first awaits Servers.UseStubAsync. The two shape tests instead
 * answer one fixed body through Servers.WithListenerAsync, so the client's parsing rules can be
 * checked on replies the other tests never produce. Assertions pick out each test's own records by
 * transaction number with Single, so they never depend on how many other payments the list holds
 * or in what order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using evreto;
using Xunit;

namespace ZenvodorFloating.Tests
{
    /// <summary>The widget's server jobs, through ZenvodorApiClient and UpdateManager as MainWindow calls them.</summary>
    public class ApiClientTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit builds a new instance for each test and awaits this before running it, so every
        /// test starts after Servers.UseStubAsync has finished; DisposeAsync tears nothing down.
        /// </summary>
        public Task InitializeAsync() => Servers.UseStubAsync();
        public Task DisposeAsync() => Task.CompletedTask;

        /// <summary>
        /// Taken from Servers.Seed so the merchant number and terminal id match what the server was
        /// seeded with.
        /// </summary>
        private static string Mid => Servers.Seed.Merchant.MerchantNo;
        private static string Tid => Servers.Seed.Pos.TerminalId;
        /// <summary>
        /// Local calendar date as yyyy-MM-dd; the tests pass it as both ends of a receipts range to
        /// ask for today's approvals only.
        /// </summary>
        private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>A QR payment made and paid by the customer, as the widget and the phone do it.</summary>
        private static async Task<string> PaidQrAsync(long amount)
        {
            var qr = await ZenvodorApiClient.CreateQrPaymentAsync(Mid, Tid, amount);
            // The QR text is a URL, and a GET on it plays the customer's phone paying;
            // EnsureSuccessStatusCode turns any non-2xx reply into an exception, so the helper
            // returns a transaction number only for a paid payment.
            using (var phone = new HttpClient())
                (await phone.GetAsync(qr.Data.QrCode)).EnsureSuccessStatusCode();
            return qr.Data.TransactionNo;
        }

        [Fact]
        public async Task Login_and_pos_session_with_the_seed_user()
        {
            var user = Servers.Seed.User;
            var login = await ZenvodorApiClient.LoginUserAsync(user.LoginId, user.Password);
            Assert.Equal(Mid, login.MerchantNo);
            // The first allowed POS must carry the seeded terminal id, and its PosId is reused
            // below, so the login reply itself must hold a usable id.
            Assert.Equal(Tid, login.AllowedPos[0].TerminalId);

            var session = await ZenvodorApiClient.CreateAccountSessionAsync(user.LoginId, user.Password, login.AllowedPos[0].PosId);
            Assert.False(string.IsNullOrEmpty(session.SessionToken));

            // Failures surface as plain Exception with the server's message text;
            // ThrowsAsync<Exception> demands that exact type, so throwing a subclass would fail
            // these checks.
            var wrong = await Assert.ThrowsAsync<Exception>(() => ZenvodorApiClient.LoginUserAsync(user.LoginId, "wrong"));
            Assert.Equal("아이디 또는 비밀번호를 확인해 주세요.", wrong.Message);
            // A blank password gets a different message from a wrong one, so the test tells the
            // two failure paths apart by text.
            var empty = await Assert.ThrowsAsync<Exception>(() => ZenvodorApiClient.LoginUserAsync(user.LoginId, " "));
            Assert.Equal("아이디와 비밀번호를 모두 입력해 주세요.", empty.Message);
        }

        [Fact]
        public async Task Qr_payment_is_pending_until_the_customer_pays()
        {
            var qr = await ZenvodorApiClient.CreateQrPaymentAsync(Mid, Tid, 15000);
            Assert.Equal("SUCCESS", qr.Status);
            // Straight after creation, before anyone opens the QR, the payment must still be
            // PENDING.
            Assert.Equal("PENDING", (await ZenvodorApiClient.CheckQrStatusAsync(Mid, Tid, qr.Data.TransactionNo)).State);

            using (var phone = new HttpClient())
                (await phone.GetAsync(qr.Data.QrCode)).EnsureSuccessStatusCode();

            var paid = await ZenvodorApiClient.CheckQrStatusAsync(Mid, Tid, qr.Data.TransactionNo);
            Assert.Equal("COMPLETED", paid.State);
            // An approval number is expected only once the payment is COMPLETED.
            Assert.False(string.IsNullOrWhiteSpace(paid.Approval.ApprovalNo));

            // A zero amount is refused, and the exception carries the server's message rather than
            // a generic one.
            var zero = await Assert.ThrowsAsync<Exception>(() => ZenvodorApiClient.CreateQrPaymentAsync(Mid, Tid, 0));
            Assert.Equal("결제 금액은 0보다 커야 합니다.", zero.Message);
        }

        [Fact]
        public async Task Receipts_then_refund_of_a_qr_payment()
        {
            string txNo = await PaidQrAsync(8000);
            // Single fails if today's receipts hold the new sale zero times or twice, so it also
            // guards against duplicate entries.
            var sale = (await ZenvodorApiClient.GetReceiptsAsync(Mid, Tid, Today, Today)).Single(r => r.TransactionNo == txNo);
            Assert.True(sale.IsRefundable);
            // A paid QR sale counts as refundable and is not taken for a card or cash-receipt
            // payment.
            Assert.False(sale.IsCardOrCashReceipt);
            Assert.Equal(8000, sale.Amount);

            // The refund goes by the original sale's transaction number, and the reply names the
            // new refund entry.
            var refund = await ZenvodorApiClient.CancelPaymentAsync(Mid, Tid, txNo);
            Assert.Equal("SUCCESS", refund.Status);

            var after = await ZenvodorApiClient.GetReceiptsAsync(Mid, Tid, Today, Today);
            // After the refund the original sale stays in the list, marked as a refunded sale that
            // can no longer be refunded.
            var refunded = after.Single(r => r.TransactionNo == txNo);
            Assert.True(refunded.IsRefundedSale);
            Assert.False(refunded.IsRefundable);
            // The refund shows up as its own receipt with its own transaction number, type REFUND
            // and the negated amount: 8000 becomes -8000.
            var slip = after.Single(r => r.TransactionNo == refund.RefundTransactionNo);
            Assert.Equal("REFUND", slip.ReceiptType);
            Assert.Equal(-8000, slip.Amount);

            // A second refund of the same sale is refused with the already-refunded message.
            var again = await Assert.ThrowsAsync<Exception>(() => ZenvodorApiClient.CancelPaymentAsync(Mid, Tid, txNo));
            Assert.Equal("이미 환불된 거래입니다.", again.Message);
            // A range with no approvals yields an empty list rather than null or an exception.
            Assert.Empty(await ZenvodorApiClient.GetReceiptsAsync(Mid, Tid, "2000-01-01", "2000-01-02"));
        }

        [Fact]
        public async Task Terminal_card_payment_and_cash_receipt_are_not_refundable_here()
        {
            // Card and cash-receipt payments go through the terminal calls, and the reply already
            // reports them as approved.
            var card = await ZenvodorApiClient.TossPayAsync(Mid, Tid, "POS_01", 7000);
            Assert.True(card.Success);
            var cash = await ZenvodorApiClient.TossCashReceiptAsync(Mid, Tid, "POS_01", 3000);
            Assert.True(cash.IsCashReceipt);

            var receipts = await ZenvodorApiClient.GetReceiptsAsync(Mid, Tid, Today, Today);
            // Receipts tell both terminal payments apart from QR ones; the cash receipt is also
            // flagged as such.
            Assert.True(receipts.Single(r => r.TransactionNo == card.TransactionNo).IsCardOrCashReceipt);
            Assert.True(receipts.Single(r => r.TransactionNo == cash.TransactionNo).IsCashReceipt);

            Assert.True(await ZenvodorApiClient.TossDisplayQrAsync(Mid, Tid, "POS_01", "qr", 1000, "ZQ1"));
            Assert.True(await ZenvodorApiClient.TossStandbyAsync(Mid, Tid, "POS_01"));
            // The status reply must report the terminal as connected and echo back the terminal id
            // it was asked about.
            var status = await ZenvodorApiClient.GetTossTerminalStatusAsync(Mid, Tid, "POS_01");
            Assert.True(status.Connected);
            Assert.Equal(Tid, status.Tid);
        }

        [Fact]
        public void Unhandled_error_report_reaches_the_server()
        {
            string message = "crash " + Guid.NewGuid();
            // The report is in the server's list as soon as the call returns, so
            // ReportExceptionSync waits for the server's reply before returning.
            ZenvodorApiClient.ReportExceptionSync(new InvalidOperationException(message), "AppDomainUnhandled", "CRITICAL");
            // The lock keeps this read from racing a report that a request thread is adding.
            lock (Servers.Stub)
                Assert.Contains(Servers.Stub.ErrorReports, r => r.Message == message && r.Severity == "CRITICAL" && r.Screen == "AppDomainUnhandled");

            // From the UI thread: its context can't run the report's continuations while the handler waits.
            string fromUi = "ui " + message;
            var saved = SynchronizationContext.Current;
            // With a context whose Post drops callbacks, any await in the report that resumed on
            // the captured context would never continue; the call must still finish within 2000 ms
            // and deliver the report.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            var watch = Stopwatch.StartNew();
            try { ZenvodorApiClient.ReportExceptionSync(new InvalidOperationException(fromUi)); }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }
            Assert.True(watch.ElapsedMilliseconds < 2000, $"the report was given up after {watch.ElapsedMilliseconds} ms");
            lock (Servers.Stub)
                Assert.Contains(Servers.Stub.ErrorReports, r => r.Message == fromUi && r.Severity == "FATAL");
        }

        /// <summary>A UI thread's context while that thread is blocked: what is posted to it never runs.</summary>
        private sealed class BlockedUiContext : SynchronizationContext
        {
            /// <summary>
            /// Dropping every posted callback imitates a UI thread that is stuck waiting; Send is
            /// not overridden, so the base class still runs it inline.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public async Task Update_is_offered_and_downloaded_with_progress()
        {
            var info = await UpdateManager.CheckForUpdateAsync();
            // HasUpdate holds only while the seeded release version is above the running widget's
            // version.
            Assert.True(info.HasUpdate);
            Assert.Equal(Servers.Seed.Release.LatestVersion, info.LatestVersion);

            var progress = new List<int>();
            string path = await UpdateManager.DownloadUpdateAsync(info, progress.Add);
            // The downloaded file must match byte for byte the release file that sits next to the
            // test binaries.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, Servers.Seed.Release.File)), File.ReadAllBytes(path));
            // The last report is 100 whether or not the reply gave a content length.
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task Receipts_of_other_shapes_are_read_by_the_same_rules()
        {
            string bareArray = "[" +
                "{\"transactionNo\":\"A1\",\"amount\":5000,\"paymentBrandName\":\"신한카드\",\"approvalNo\":\"111\"}," +
                "{\"transactionNo\":\"A2\",\"amount\":3000,\"state\":\"PENDING\"}," +
                "{\"transactionNo\":\"A3\",\"amount\":-2000,\"paymentBrandName\":\"ZENVODOR QR 결제\"}," +
                "{\"id\":\"A4\",\"totalAmount\":1000,\"paymentBrand\":\"현금영수증\"}]";
            // The body is a bare array and uses mixed field names; A2 is PENDING and is expected
            // to be left out.
            var records = await Servers.WithListenerAsync(bareArray, () => ZenvodorApiClient.GetReceiptsAsync("M1", "T1"));

            Assert.Equal(new[] { "A1", "A3", "A4" }, records.Select(r => r.TransactionNo));
            // A card brand name with no channel or state is read as a completed CARD sale.
            Assert.Equal(("CARD", "COMPLETED", "SALE"), (records[0].PaymentChannel, records[0].Status, records[0].ReceiptType));
            // A negative amount alone makes A3 a REFUNDED refund receipt, and its QR brand name
            // gives channel QR.
            Assert.Equal(("QR", "REFUNDED", "REFUND", -2000L), (records[1].PaymentChannel, records[1].Status, records[1].ReceiptType, records[1].Amount));
            // A4 gives its number as id and its amount as totalAmount, and its approval number
            // falls back to that id.
            Assert.Equal(("CASH_RECEIPT", true, 1000L, "A4"), (records[2].PaymentChannel, records[2].IsCashReceipt, records[2].Amount, records[2].ApprovalNo));

            // A body that is not JSON yields an empty list rather than an exception.
            Assert.Empty(await Servers.WithListenerAsync("<html>", () => ZenvodorApiClient.GetReceiptsAsync("M1", "T1")));
        }

        [Fact]
        public async Task Update_compares_versions_ignoring_a_leading_v()
        {
            // After the leading v is trimmed, 1.0.1 counts as newer and 1.0.0 does not, so these
            // three checks hold only while the widget's major.minor.build is 1.0.0; an unparsable
            // version is never newer.
            Assert.True((await Servers.WithListenerAsync("{\"latestVersion\":\"v1.0.1\"}", UpdateManager.CheckForUpdateAsync)).HasUpdate);
            Assert.False((await Servers.WithListenerAsync("{\"latestVersion\":\"v1.0.0\"}", UpdateManager.CheckForUpdateAsync)).HasUpdate);
            Assert.False((await Servers.WithListenerAsync("{\"latestVersion\":\"최신\"}", UpdateManager.CheckForUpdateAsync)).HasUpdate);
        }
    }
}
