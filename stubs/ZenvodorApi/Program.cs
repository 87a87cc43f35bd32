// Stand-in for the ZENVODOR POS API server, which can't be had here: a small in-memory server that
// answers only what the widget's ZenvodorApiClient and UpdateManager call, seeded from seed.json.
// It also stands in for the payment terminal (card payments and cash receipts are approved at once)
// and for the customer's phone (a GET on a payment's QR URL approves it). Not the real server.
using System.Text.Json;

namespace ZenvodorApi;

public record SeedMerchant(string MerchantNo, long MerchantId, string Name);
public record SeedUser(long UserId, string LoginId, string Password, string UserName, string Role);
public record SeedPos(long PosId, string Id, string Name, string TerminalId);
public record SeedRelease(string LatestVersion, bool IsRequired, string ReleaseNotes, string File);
public record Seed(SeedMerchant Merchant, SeedUser User, SeedPos Pos, SeedRelease Release);

public record LoginRequest(string? LoginId, string? Password);
public record SessionRequest(string? LoginId, string? Password, long PosId);
public record TokenRequest(string? Mid, string? Tid);
public record QrRequest(long TotalAmount);
public record RefundRequest(string? TransactionNo, string? OriginalTransactionNo, long? RefundAmount);
public record TerminalRequest(long Amount, string? ReceiptType);
public record ErrorReport(string? MerchantNo, string? PosCode, string? Screen, string? Severity, string? Message);

/// <summary>One payment, or one refund entry (negative amount) of a refunded payment.</summary>
public class Payment
{
    public string TransactionNo = "";
    public string MerchantNo = "";
    public string PosId = "";
    public long Amount;
    public string Channel = "QR";
    public string Brand = "ZENVODOR QR 결제";
    public string State = "PENDING";
    public bool Refunded;
    public string? ApprovalNo;
    public DateTime CreatedAt = DateTime.Now;
    public DateTime? ApprovedAt;
}

/// <summary>Everything the stand-in holds; one instance per app, guarded by its own lock.</summary>
public class StubState
{
    public readonly Seed Seed;
    public readonly List<Payment> Payments = new();
    public readonly List<ErrorReport> ErrorReports = new();
    public readonly Dictionary<string, string> SessionTokens = new();
    /// <summary>Bearer token to the terminal it was issued for.</summary>
    public readonly Dictionary<string, string> AccessTokens = new();
    private int _sequence;

    public StubState(Seed seed) => Seed = seed;

    public string NextNo(string prefix) => $"{prefix}{DateTime.Now:yyyyMMddHHmmss}{++_sequence:D4}";

    /// <summary>A QR payment still pending 180 s after it was made has expired.</summary>
    public Payment? Find(string transactionNo)
    {
        var p = Payments.FirstOrDefault(x => x.TransactionNo == transactionNo);
        if (p != null && p.State == "PENDING" && DateTime.Now - p.CreatedAt > TimeSpan.FromSeconds(180)) p.State = "EXPIRED";
        return p;
    }

    public Payment Approve(Payment p)
    {
        p.State = "COMPLETED";
        p.ApprovedAt = DateTime.Now;
        p.ApprovalNo = (++_sequence * 7919 % 100000000).ToString("D8");
        return p;
    }
}

public static class StubServer
{
    public static void Main(string[] args)
    {
        int i = Array.IndexOf(args, "--urls");
        Build(i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080").Run();
    }

    static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    static string Time(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

    /// <summary>Builds the stand-in listening on url (keep it on 127.0.0.1); the caller runs it.</summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        string seedJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var state = new StubState(JsonSerializer.Deserialize<Seed>(seedJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        var seed = state.Seed;

        object LoginBody() => new
        {
            userId = seed.User.UserId, loginId = seed.User.LoginId, userName = seed.User.UserName, role = seed.User.Role,
            isFirstLogin = false, merchantNo = seed.Merchant.MerchantNo, merchantName = seed.Merchant.Name, status = "SUCCESS",
            allowedPos = new[] { new { posId = seed.Pos.PosId, id = seed.Pos.Id, name = seed.Pos.Name, terminalId = seed.Pos.TerminalId } },
        };
        bool ValidUser(string? loginId, string? password) => loginId == seed.User.LoginId && password == seed.User.Password;

        // The payment and terminal endpoints act for the merchant of the bearer token's terminal.
        bool Authorized(HttpRequest req)
        {
            string header = req.Headers.Authorization.ToString();
            lock (state) return header.StartsWith("Bearer ") && state.AccessTokens.ContainsKey(header.Substring(7));
        }

        app.MapPost("/api/v1/users/login", (LoginRequest r) =>
            ValidUser(r.LoginId, r.Password) ? Results.Json(LoginBody()) : Error(401, "아이디 또는 비밀번호를 확인해 주세요."));

        app.MapPost("/api/v1/sessions", (SessionRequest r) =>
        {
            if (!ValidUser(r.LoginId, r.Password) || r.PosId != seed.Pos.PosId) return Error(401, "POS 세션을 발급할 수 없습니다.");
            string token = Guid.NewGuid().ToString("N");
            lock (state) state.SessionTokens[token] = r.LoginId!;
            return Results.Json(new
            {
                sessionId = state.SessionTokens.Count, sessionToken = token, userId = seed.User.UserId, posId = seed.Pos.PosId,
                merchantId = seed.Merchant.MerchantId, expiresAt = Time(DateTime.Now.AddHours(12)),
            });
        });

        app.MapPost("/api/v1/auth/token", (TokenRequest r) =>
        {
            if (r.Mid != seed.Merchant.MerchantNo || r.Tid != seed.Pos.TerminalId) return Error(401, "등록되지 않은 가맹점 또는 단말기입니다.");
            string token = Guid.NewGuid().ToString("N");
            lock (state) state.AccessTokens[token] = r.Tid;
            return Results.Json(new { accessToken = token, tokenType = "Bearer", expiresIn = 3600, status = "SUCCESS" });
        });

        app.MapPost("/api/v1/payments/qr", (QrRequest r, HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "인증 토큰이 없거나 유효하지 않습니다.");
            if (r.TotalAmount <= 0) return Error(400, "결제 금액은 0보다 커야 합니다.");
            Payment p;
            lock (state)
            {
                p = new Payment { TransactionNo = state.NextNo("ZQ"), MerchantNo = seed.Merchant.MerchantNo, PosId = seed.Pos.PosId.ToString(), Amount = r.TotalAmount };
                state.Payments.Add(p);
            }
            return Results.Json(new
            {
                status = "SUCCESS", message = "QR이 발급되었습니다.", tid = seed.Pos.TerminalId,
                data = new { transactionNo = p.TransactionNo, qrCode = $"{req.Scheme}://{req.Host}/pay/{p.TransactionNo}", responseTime = Time(p.CreatedAt) },
            });
        });

        // The customer's phone: opening the QR's URL pays it.
        app.MapGet("/pay/{transactionNo}", (string transactionNo) =>
        {
            lock (state)
            {
                var p = state.Find(transactionNo);
                if (p == null || p.Channel != "QR") return Results.Text("없는 결제입니다.", "text/plain; charset=utf-8", statusCode: 404);
                if (p.State != "PENDING") return Results.Text($"이미 처리된 결제입니다. ({p.State})", "text/plain; charset=utf-8", statusCode: 409);
                state.Approve(p);
                return Results.Text($"{p.Amount:N0}원 결제가 승인되었습니다. 승인번호 {p.ApprovalNo}", "text/plain; charset=utf-8");
            }
        });

        app.MapGet("/api/v1/payments/check/{transactionNo}", (string transactionNo, HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "인증 토큰이 없거나 유효하지 않습니다.");
            lock (state)
            {
                var p = state.Find(transactionNo);
                if (p == null || p.Amount < 0) return Error(404, "거래를 찾을 수 없습니다.");
                return Results.Json(new
                {
                    status = "SUCCESS", state = p.State, transactionNo = p.TransactionNo, amount = p.Amount,
                    remainingTime = p.State == "PENDING" ? Math.Max(0, 180 - (long)(DateTime.Now - p.CreatedAt).TotalSeconds) : 0,
                    approval = p.ApprovedAt == null ? null : new { approvalNo = p.ApprovalNo, approvalTime = Time(p.ApprovedAt), paymentBrandName = p.Brand },
                });
            }
        });

        app.MapPost("/api/v1/payments/refund", (RefundRequest r, HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "인증 토큰이 없거나 유효하지 않습니다.");
            lock (state)
            {
                var p = state.Find(r.TransactionNo ?? r.OriginalTransactionNo ?? "");
                if (p == null || p.Amount < 0) return Error(404, "거래를 찾을 수 없습니다.");
                if (p.Refunded) return Error(409, "이미 환불된 거래입니다.");
                if (p.State != "COMPLETED") return Error(409, "승인 완료된 거래만 환불할 수 있습니다.");
                long amount = r.RefundAmount ?? p.Amount;
                if (amount <= 0 || amount > p.Amount) return Error(400, "환불 금액이 올바르지 않습니다.");
                p.Refunded = true;
                p.State = "REFUNDED";
                var refund = new Payment
                {
                    TransactionNo = state.NextNo("ZR"), MerchantNo = p.MerchantNo, PosId = p.PosId, Amount = -amount, Channel = p.Channel,
                    Brand = p.Brand, State = "REFUNDED", ApprovalNo = p.ApprovalNo, ApprovedAt = DateTime.Now,
                };
                state.Payments.Add(refund);
                return Results.Json(new { status = "SUCCESS", message = "환불되었습니다.", refundTransactionNo = refund.TransactionNo, refundTime = Time(refund.ApprovedAt) });
            }
        });

        app.MapGet("/api/v1/payments/receipts", (HttpRequest req, string? merchantNo, int? limit, DateTime? startDate, DateTime? endDate) =>
        {
            if (!Authorized(req)) return Error(401, "인증 토큰이 없거나 유효하지 않습니다.");
            if (merchantNo != null && merchantNo != seed.Merchant.MerchantNo) return Error(403, "다른 가맹점의 내역은 조회할 수 없습니다.");
            lock (state)
            {
                var found = state.Payments
                    .Where(p => p.ApprovedAt != null && (startDate == null || p.ApprovedAt.Value.Date >= startDate.Value.Date) && (endDate == null || p.ApprovedAt.Value.Date <= endDate.Value.Date))
                    .OrderByDescending(p => p.ApprovedAt).ToList();
                int max = Math.Max(1, limit ?? 100);
                var page = found.Take(max).Select(p => new
                {
                    transactionNo = p.TransactionNo, amount = p.Amount, timestamp = new DateTimeOffset(p.ApprovedAt!.Value).ToUnixTimeMilliseconds(),
                    approvalNo = p.ApprovalNo, paymentBrandName = p.Brand, paymentChannel = p.Channel, state = p.State, refunded = p.Refunded,
                    merchantNo = p.MerchantNo, posId = p.PosId,
                }).ToList();
                return Results.Json(new { payments = page, totalElements = found.Count, totalPages = (found.Count + max - 1) / max });
            }
        });

        // The payment terminal: a device, so it approves at once and records the payment.
        IResult TerminalPayment(TerminalRequest r, HttpRequest req, string channel, string brand)
        {
            if (!Authorized(req)) return Error(401, "인증 토큰이 없거나 유효하지 않습니다.");
            if (r.Amount <= 0) return Error(400, "결제 금액은 0보다 커야 합니다.");
            Payment p;
            lock (state)
            {
                p = new Payment { TransactionNo = state.NextNo("ZT"), MerchantNo = seed.Merchant.MerchantNo, PosId = seed.Pos.PosId.ToString(), Amount = r.Amount, Channel = channel, Brand = brand };
                state.Payments.Add(state.Approve(p));
            }
            return Results.Json(new
            {
                success = true, transactionNo = p.TransactionNo, approvalNo = p.ApprovalNo, approvalDate = p.ApprovedAt!.Value.ToString("yyyyMMdd"),
                approvalTime = p.ApprovedAt.Value.ToString("HHmmss"), paymentBrand = channel, paymentBrandName = brand,
                maskedCardNumber = channel == "TOSS_CARD" ? "1234-56**-****-7890" : null,
                isCashReceipt = channel == "CASH_RECEIPT", receiptType = channel == "CASH_RECEIPT" ? r.ReceiptType ?? "PERSONAL" : null,
            });
        }
        app.MapPost("/api/v1/toss/terminal/pay", (TerminalRequest r, HttpRequest req) => TerminalPayment(r, req, "TOSS_CARD", "신용카드"));
        app.MapPost("/api/v1/toss/terminal/cash-receipt", (TerminalRequest r, HttpRequest req) => TerminalPayment(r, req, "CASH_RECEIPT", "현금영수증"));
        app.MapPost("/api/v1/toss/terminal/display-qr", (HttpRequest req) => Authorized(req) ? Results.Json(new { success = true }) : Error(401, "인증 토큰이 없거나 유효하지 않습니다."));
        app.MapPost("/api/v1/toss/terminal/standby", (HttpRequest req) => Authorized(req) ? Results.Json(new { success = true }) : Error(401, "인증 토큰이 없거나 유효하지 않습니다."));
        app.MapGet("/api/v1/toss/terminal/status", (HttpRequest req, string? tid, string? posCode) =>
            Authorized(req)
                ? Results.Json(new { connected = true, tid, posCode, protocol = "STAND-IN", lastHeartbeat = Time(DateTime.Now), activeSessions = 1 })
                : Error(401, "인증 토큰이 없거나 유효하지 않습니다."));

        app.MapPost("/api/v1/mobile/error-reports", (ErrorReport r) =>
        {
            lock (state) state.ErrorReports.Add(r);
            Console.WriteLine($"[error-report] {r.Severity} {r.Screen} {r.MerchantNo}/{r.PosCode}: {r.Message}");
            return Results.Json(new { status = "RECEIVED" });
        });

        app.MapGet("/api/v1/app/version", (HttpRequest req) => Results.Json(new
        {
            latestVersion = seed.Release.LatestVersion, isRequired = seed.Release.IsRequired, releaseNotes = seed.Release.ReleaseNotes,
            downloadUrl = $"{req.Scheme}://{req.Host}/api/v1/app/download/{seed.Release.File}",
        }));
        app.MapGet("/api/v1/app/download/{file}", (string file) => file == seed.Release.File
            ? Results.File(Path.Combine(AppContext.BaseDirectory, file), "application/octet-stream", file)
            : Error(404, "파일을 찾을 수 없습니다."));

        return app;
    }
}
