/*
 * Declares the JSON message shapes exchanged with a backend for login, POS sessions, tokens, QR
 * payments, payment status, refunds, paged receipts, terminal actions, error reports and version
 * checks. Every class is a DataContract, so serializers that honor these attributes send only
 * DataMember members, under the given Name rather than the property name. Most request types start
 * their fields at string.Empty or a fixed default, so a field left unset in code still carries a
 * value. Strings initialized with null! are null whenever the payload omits them, because null!
 * only silences nullable warnings. The types hold no logic or shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace evreto
{
    /// <summary>
    /// Error body shape: Message is declared non-nullable but is null whenever the payload has no
    /// "message" member, and every other member is optional.
    /// </summary>
    [DataContract]
    public class ProblemDetails
    {
        [DataMember(Name = "message")]
        public string Message { get; set; } = null!;

        [DataMember(Name = "detail")]
        public string? Detail { get; set; }

        [DataMember(Name = "code")]
        public string? Code { get; set; }

        [DataMember(Name = "title")]
        public string? Title { get; set; }

        /// <summary>
        /// Nullable, so a body without "status" stays null instead of reading as 0, which keeps it
        /// distinct from a real status code.
        /// </summary>
        [DataMember(Name = "status")]
        public int? Status { get; set; }
    }

    /// <summary>
    /// Both credentials start as empty strings, so an object sent before they are set carries ""
    /// rather than null for either member.
    /// </summary>
    [DataContract]
    public class UserLoginRequest
    {
        [DataMember(Name = "loginId")]
        public string LoginId { get; set; } = string.Empty;

        [DataMember(Name = "password")]
        public string Password { get; set; } = string.Empty;
    }

    [DataContract]
    public class UserLoginAllowedPos
    {
        /// <summary>
        /// A long, so a missing "posId" reads as 0; Id and TerminalId are separate optional strings
        /// and are not derived from it.
        /// </summary>
        [DataMember(Name = "posId")]
        public long PosId { get; set; }

        [DataMember(Name = "id")]
        public string? Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; } = null!;

        [DataMember(Name = "terminalId")]
        public string? TerminalId { get; set; }
    }

    [DataContract]
    public class UserLoginResponse
    {
        [DataMember(Name = "userId")]
        public long UserId { get; set; }

        [DataMember(Name = "loginId")]
        public string LoginId { get; set; } = null!;

        [DataMember(Name = "userName")]
        public string UserName { get; set; } = null!;

        [DataMember(Name = "role")]
        public string Role { get; set; } = null!;

        /// <summary>
        /// False both when the server sends false and when the member is missing.
        /// </summary>
        [DataMember(Name = "isFirstLogin")]
        public bool IsFirstLogin { get; set; }

        [DataMember(Name = "merchantNo")]
        public string MerchantNo { get; set; } = null!;

        [DataMember(Name = "merchantName")]
        public string MerchantName { get; set; } = null!;

        /// <summary>
        /// Starts null despite the null! initializer; null (member absent) and an empty array are
        /// separate states for anyone iterating it.
        /// </summary>
        [DataMember(Name = "allowedPos")]
        public UserLoginAllowedPos[]? AllowedPos { get; set; } = null!;

        [DataMember(Name = "status")]
        public string? Status { get; set; }

        [DataMember(Name = "message")]
        public string? Message { get; set; }
    }

    [DataContract]
    public class AccountSessionRequest
    {
        [DataMember(Name = "loginId")]
        public string LoginId { get; set; } = string.Empty;

        [DataMember(Name = "password")]
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Same long type as UserLoginAllowedPos.PosId, so an entry's PosId can be copied in
        /// directly; left unset it is sent as 0.
        /// </summary>
        [DataMember(Name = "posId")]
        public long PosId { get; set; }
    }

    [DataContract]
    public class AccountSessionResponse
    {
        [DataMember(Name = "sessionId")]
        public long SessionId { get; set; }

        [DataMember(Name = "sessionToken")]
        public string SessionToken { get; set; } = null!;

        [DataMember(Name = "userId")]
        public long UserId { get; set; }

        [DataMember(Name = "posId")]
        public long PosId { get; set; }

        [DataMember(Name = "merchantId")]
        public long MerchantId { get; set; }

        /// <summary>
        /// Kept as raw text; this type does no parsing or time zone handling of the expiry.
        /// </summary>
        [DataMember(Name = "expiresAt")]
        public string ExpiresAt { get; set; } = null!;
    }

    [DataContract]
    public class TokenRequest
    {
        [DataMember(Name = "mid")]
        public string Mid { get; set; } = string.Empty;  // Merchant ID

        [DataMember(Name = "tid")]
        public string Tid { get; set; } = string.Empty;  // Terminal ID
    }

    [DataContract]
    public class TokenResponse
    {
        [DataMember(Name = "accessToken")]
        public string AccessToken { get; set; } = null!;

        [DataMember(Name = "tokenType")]
        public string TokenType { get; set; } = null!;

        /// <summary>
        /// A long that reads as 0 when the member is missing, which cannot be told apart here from
        /// an explicit zero.
        /// </summary>
        [DataMember(Name = "expiresIn")]
        public long ExpiresIn { get; set; }

        [DataMember(Name = "status")]
        public string? Status { get; set; }

        [DataMember(Name = "message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// The three amounts are independent longs; nothing in this type checks that they are
    /// non-negative or that Gratuity and Tax relate to TotalAmount in any way.
    /// </summary>
    [DataContract]
    public class QrGenerateRequest
    {
        [DataMember(Name = "totalAmount")]
        public long TotalAmount { get; set; }

        [DataMember(Name = "gratuity")]
        public long Gratuity { get; set; }

        [DataMember(Name = "tax")]
        public long Tax { get; set; }

        /// <summary>
        /// Sends the ISO 4217 code KRW unless the caller sets another currency.
        /// </summary>
        [DataMember(Name = "currency")]
        public string Currency { get; set; } = "KRW";
    }

    [DataContract]
    public class QrGenerateData
    {
        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = null!;

        [DataMember(Name = "qrCode")]
        public string QrCode { get; set; } = null!;

        [DataMember(Name = "responseTime")]
        public string ResponseTime { get; set; } = null!;
    }

    [DataContract]
    public class QrGenerateResponse
    {
        [DataMember(Name = "status")]
        public string Status { get; set; } = null!;

        [DataMember(Name = "message")]
        public string Message { get; set; } = null!;

        [DataMember(Name = "tid")]
        public string? Tid { get; set; }

        /// <summary>
        /// Null when the payload has no "data" member, so check it before reading TransactionNo or
        /// QrCode through it.
        /// </summary>
        [DataMember(Name = "data")]
        public QrGenerateData? Data { get; set; }
    }

    /// <summary>
    /// Shared by the "approval" and "approvalInfo" members of PaymentStatusResponse; the three
    /// strings marked null! are null when omitted.
    /// </summary>
    [DataContract]
    public class ApprovalDetail
    {
        [DataMember(Name = "approvalNo")]
        public string ApprovalNo { get; set; } = null!;

        [DataMember(Name = "approvalTime")]
        public string ApprovalTime { get; set; } = null!;

        [DataMember(Name = "payUniqueNo")]
        public string PayUniqueNo { get; set; } = null!;

        [DataMember(Name = "paymentBrand")]
        public string? PaymentBrand { get; set; }

        [DataMember(Name = "paymentBrandName")]
        public string? PaymentBrandName { get; set; }

        [DataMember(Name = "paymentTypeDesc")]
        public string? PaymentTypeDesc { get; set; }
    }

    [DataContract]
    public class PaymentStatusResponse
    {
        /// <summary>
        /// Status, State and PaymentStatus map three distinct wire members to three properties;
        /// none is derived from another, so a payload may fill any subset of them.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; } = null!;

        [DataMember(Name = "state")]
        public string? State { get; set; }

        [DataMember(Name = "paymentStatus")]
        public string? PaymentStatus { get; set; }

        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = null!;

        [DataMember(Name = "amount")]
        public long Amount { get; set; }

        [DataMember(Name = "approvalNo")]
        public string ApprovalNo { get; set; } = null!;

        [DataMember(Name = "paymentBrand")]
        public string PaymentBrand { get; set; } = null!;

        [DataMember(Name = "paymentBrandName")]
        public string PaymentBrandName { get; set; } = null!;

        /// <summary>
        /// A long that defaults to 0 when omitted, so a missing "remainingTime" looks the same as
        /// an explicit 0.
        /// </summary>
        [DataMember(Name = "remainingTime")]
        public long RemainingTime { get; set; }

        [DataMember(Name = "message")]
        public string? Message { get; set; }

        [DataMember(Name = "approval")]
        public ApprovalDetail? Approval { get; set; }

        /// <summary>
        /// Same type as Approval under a second wire name; a payload can fill either, both or
        /// neither, and nothing here copies one into the other.
        /// </summary>
        [DataMember(Name = "approvalInfo")]
        public ApprovalDetail? ApprovalInfo { get; set; }

        /// <summary>
        /// Typed as PaymentStatusResponse itself, so the whole shape can also arrive nested under
        /// "data", as in {"status":...,"data":{"transactionNo":...}}; which level holds the fields
        /// depends on the payload, and the type puts no limit on nesting depth.
        /// </summary>
        [DataMember(Name = "data")]
        public PaymentStatusResponse? Data { get; set; }
    }

    [DataContract]
    public class PaymentRefundRequest
    {
        /// <summary>
        /// Both transaction numbers are optional; the type does not require either one.
        /// </summary>
        [DataMember(Name = "transactionNo")]
        public string? TransactionNo { get; set; }

        [DataMember(Name = "originalTransactionNo")]
        public string? OriginalTransactionNo { get; set; }

        /// <summary>
        /// Nullable, so leaving it null differs from sending a refund amount of 0.
        /// </summary>
        [DataMember(Name = "refundAmount")]
        public long? RefundAmount { get; set; }

        [DataMember(Name = "reason")]
        public string? Reason { get; set; }

        [DataMember(Name = "reasonCode")]
        public string? ReasonCode { get; set; }
    }

    [DataContract]
    public class PaymentRefundResponse
    {
        [DataMember(Name = "status")]
        public string Status { get; set; } = null!;

        [DataMember(Name = "message")]
        public string? Message { get; set; }

        [DataMember(Name = "refundTransactionNo")]
        public string? RefundTransactionNo { get; set; }

        [DataMember(Name = "refundTime")]
        public string? RefundTime { get; set; }
    }

    [DataContract]
    public class ReceiptItemDto
    {
        [DataMember(Name = "id")]
        public string? Id { get; set; }

        /// <summary>
        /// Declared non-nullable but null if the payload omits "transactionNo"; the same holds for
        /// PaymentBrand below.
        /// </summary>
        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = null!;

        /// <summary>
        /// Amount and TotalAmount are separate nullable longs; neither is computed from the other.
        /// </summary>
        [DataMember(Name = "amount")]
        public long? Amount { get; set; }

        [DataMember(Name = "totalAmount")]
        public long? TotalAmount { get; set; }

        [DataMember(Name = "timestamp")]
        public long? Timestamp { get; set; }

        [DataMember(Name = "approvalNo")]
        public string? ApprovalNo { get; set; }

        [DataMember(Name = "paymentBrand")]
        public string PaymentBrand { get; set; } = null!;

        [DataMember(Name = "paymentBrandName")]
        public string? PaymentBrandName { get; set; }

        [DataMember(Name = "paymentChannel")]
        public string? PaymentChannel { get; set; }

        [DataMember(Name = "paymentTypeDesc")]
        public string? PaymentTypeDesc { get; set; }

        [DataMember(Name = "approvalDate")]
        public string? ApprovalDate { get; set; }

        [DataMember(Name = "approvalTime")]
        public string? ApprovalTime { get; set; }

        [DataMember(Name = "approvedAt")]
        public string? ApprovedAt { get; set; }

        [DataMember(Name = "state")]
        public string? State { get; set; }

        /// <summary>
        /// Three states: true, false, or null when the payload leaves it out.
        /// </summary>
        [DataMember(Name = "refunded")]
        public bool? Refunded { get; set; }

        [DataMember(Name = "merchantNo")]
        public string? MerchantNo { get; set; }

        /// <summary>
        /// Text here, unlike the long PosId on the login and session types, so comparing against
        /// those needs a conversion.
        /// </summary>
        [DataMember(Name = "posId")]
        public string? PosId { get; set; }

        [DataMember(Name = "maskedCardNumber")]
        public string? MaskedCardNumber { get; set; }
    }

    [DataContract]
    public class ReceiptsPagedResponse
    {
        /// <summary>
        /// Null, not an empty list, if the payload omits "payments"; the two counts are plain ints
        /// and read as 0 when missing.
        /// </summary>
        [DataMember(Name = "payments")]
        public List<ReceiptItemDto> Payments { get; set; } = null!;

        [DataMember(Name = "totalElements")]
        public int TotalElements { get; set; }

        [DataMember(Name = "totalPages")]
        public int TotalPages { get; set; }
    }

    [DataContract]
    public class TossPayRequest
    {
        [DataMember(Name = "amount")]
        public long Amount { get; set; }

        [DataMember(Name = "orderTitle")]
        public string OrderTitle { get; set; } = string.Empty;

        [DataMember(Name = "merchantNo")]
        public string MerchantNo { get; set; } = string.Empty;

        /// <summary>
        /// PosCode defaults to the same POS_01 value in every terminal request type and in the
        /// error report.
        /// </summary>
        [DataMember(Name = "posCode")]
        public string PosCode { get; set; } = "POS_01";

        [DataMember(Name = "tid")]
        public string Tid { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 60 here and in the cash receipt request, against 180 for the QR display
        /// request.
        /// </summary>
        [DataMember(Name = "timeoutSeconds")]
        public int TimeoutSeconds { get; set; } = 60;
    }

    [DataContract]
    public class TossPayResponse
    {
        /// <summary>
        /// A plain bool, so a body without "success" deserializes as false and reads as a failed
        /// payment.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = null!;

        [DataMember(Name = "approvalNo")]
        public string ApprovalNo { get; set; } = null!;

        [DataMember(Name = "approvalDate")]
        public string ApprovalDate { get; set; } = null!;

        [DataMember(Name = "approvalTime")]
        public string ApprovalTime { get; set; } = null!;

        [DataMember(Name = "paymentBrand")]
        public string? PaymentBrand { get; set; }

        [DataMember(Name = "paymentBrandName")]
        public string? PaymentBrandName { get; set; }

        [DataMember(Name = "maskedCardNumber")]
        public string? MaskedCardNumber { get; set; }
    }

    [DataContract]
    public class TossCashReceiptRequest
    {
        [DataMember(Name = "amount")]
        public long Amount { get; set; }

        /// <summary>
        /// ReceiptType and OrderTitle start at fixed text defaults, the title being a Korean
        /// literal, and are sent as they are unless overwritten.
        /// </summary>
        [DataMember(Name = "receiptType")]
        public string ReceiptType { get; set; } = "PERSONAL";

        [DataMember(Name = "orderTitle")]
        public string OrderTitle { get; set; } = "현금영수증 발행";

        [DataMember(Name = "merchantNo")]
        public string MerchantNo { get; set; } = string.Empty;

        [DataMember(Name = "posCode")]
        public string PosCode { get; set; } = "POS_01";

        [DataMember(Name = "tid")]
        public string Tid { get; set; } = string.Empty;

        [DataMember(Name = "timeoutSeconds")]
        public int TimeoutSeconds { get; set; } = 60;
    }

    [DataContract]
    public class TossCashReceiptResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = null!;

        [DataMember(Name = "approvalNo")]
        public string ApprovalNo { get; set; } = null!;

        /// <summary>
        /// False when omitted, like Success above.
        /// </summary>
        [DataMember(Name = "isCashReceipt")]
        public bool IsCashReceipt { get; set; }

        [DataMember(Name = "receiptType")]
        public string? ReceiptType { get; set; }

        [DataMember(Name = "customerIdentityNumber")]
        public string? CustomerIdentityNumber { get; set; }
    }

    [DataContract]
    public class TossDisplayQrRequest
    {
        [DataMember(Name = "amount")]
        public long Amount { get; set; }

        /// <summary>
        /// QrCode and TransactionNo share wire names with QrGenerateData's members, so values from
        /// a generate answer can be copied across field for field; both start empty.
        /// </summary>
        [DataMember(Name = "qrCode")]
        public string QrCode { get; set; } = string.Empty;

        [DataMember(Name = "transactionNo")]
        public string TransactionNo { get; set; } = string.Empty;

        [DataMember(Name = "orderTitle")]
        public string OrderTitle { get; set; } = "간편결제";

        [DataMember(Name = "tid")]
        public string Tid { get; set; } = string.Empty;

        [DataMember(Name = "posCode")]
        public string PosCode { get; set; } = "POS_01";

        /// <summary>
        /// Three times the 60-second default of the pay and cash receipt requests.
        /// </summary>
        [DataMember(Name = "timeoutSeconds")]
        public int TimeoutSeconds { get; set; } = 180;
    }

    [DataContract]
    public class TossStandbyRequest
    {
        [DataMember(Name = "merchantNo")]
        public string MerchantNo { get; set; } = string.Empty;

        [DataMember(Name = "posCode")]
        public string PosCode { get; set; } = "POS_01";

        [DataMember(Name = "tid")]
        public string Tid { get; set; } = string.Empty;
    }

    [DataContract]
    public class TossTerminalStatusResponse
    {
        /// <summary>
        /// Connected and ActiveSessions are value types, so a sparse status body reads as
        /// disconnected with 0 sessions; LastHeartbeat stays raw text.
        /// </summary>
        [DataMember(Name = "connected")]
        public bool Connected { get; set; }

        [DataMember(Name = "tid")]
        public string? Tid { get; set; }

        [DataMember(Name = "posCode")]
        public string? PosCode { get; set; }

        [DataMember(Name = "protocol")]
        public string? Protocol { get; set; }

        [DataMember(Name = "lastHeartbeat")]
        public string? LastHeartbeat { get; set; }

        [DataMember(Name = "activeSessions")]
        public int ActiveSessions { get; set; }
    }

    /// <summary>
    /// Every member except MerchantNo and StackTrace starts with a value, so a report built with
    /// only Message set still sends posCode, screen, severity, source, platform, device info and a
    /// timestamp.
    /// </summary>
    [DataContract]
    public class MobileErrorReportRequest
    {
        [DataMember(Name = "merchantNo")]
        public string? MerchantNo { get; set; }

        [DataMember(Name = "posCode")]
        public string PosCode { get; set; } = "POS_01";

        [DataMember(Name = "screen")]
        public string Screen { get; set; } = "FloatingApp";

        [DataMember(Name = "severity")]
        public string Severity { get; set; } = "ERROR";

        [DataMember(Name = "source")]
        public string Source { get; set; } = "zenvodor-floating-wpf";

        [DataMember(Name = "message")]
        public string Message { get; set; } = string.Empty;

        [DataMember(Name = "stackTrace")]
        public string? StackTrace { get; set; }

        [DataMember(Name = "platform")]
        public string Platform { get; set; } = "windows";

        /// <summary>
        /// Built once per instance at construction, reading the OS version,
        /// UpdateManager.CurrentVersionString and AppEnvironment.Current.Environment at that
        /// moment; the result is semicolon-separated key=value pairs, as in
        /// platform=windows;os=…;version=…;env=….
        /// </summary>
        [DataMember(Name = "deviceInfo")]
        public string DeviceInfo { get; set; } = $"platform=windows;os={System.Environment.OSVersion};version={UpdateManager.CurrentVersionString};env={AppEnvironment.Current.Environment}";

        /// <summary>
        /// Captured at construction, not at send time, and taken from UTC. In this custom format T
        /// and Z are literal characters, giving a fixed 20-character layout: 10 for the date, T, 8
        /// for the time, then Z. The ':' characters come from the current culture's time separator.
        /// </summary>
        [DataMember(Name = "occurredAt")]
        public string OccurredAt { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }

    /// <summary>
    /// Answer of GET /api/v1/app/version. HasUpdate is not on the wire: UpdateManager sets it
    /// after comparing LatestVersion with the running version.
    /// </summary>
    [DataContract]
    public class AppVersionInfo
    {
        [DataMember(Name = "latestVersion")]
        public string LatestVersion { get; set; } = string.Empty;

        [DataMember(Name = "isRequired")]
        public bool IsRequired { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string? ReleaseNotes { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        public bool HasUpdate { get; set; }
    }
}
