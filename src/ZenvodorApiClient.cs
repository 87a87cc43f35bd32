/*
 * Static client for the payment backend's REST API, covering login and session creation, a cached
 * bearer token, QR payment creation and status polling, refunds, receipt history, terminal
 * commands and error reporting. Each call builds a request object, serializes it with
 * DataContractJsonSerializer and sends it through SendHttpRequestAsync. That helper turns HTTP
 * errors into exceptions carrying the server's message or a fixed text. The payment methods first
 * get a token from GetAccessTokenAsync, whose token and expiry are static state shared by every
 * caller. Some methods rethrow failures, while others swallow them and return false, null or an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace evreto
{
    public static class ZenvodorApiClient
    {
        public const string TestBaseUrl = "https://test-pos-api.payments.example";
        public const string ProdBaseUrl = "https://pos-api.payments.example";

        public static string BaseUrl
        {
            get
            {
                // A blank environment override falls back to the production or test constant
                // according to AppSettings; any non-blank override wins regardless of that flag.
                if (string.IsNullOrWhiteSpace(AppEnvironment.Current.ApiBaseUrl))
                {
                    return AppSettings.Current.IsProduction ? ProdBaseUrl : TestBaseUrl;
                }
                return AppEnvironment.Current.ApiBaseUrl;
            }
        }

        /// <summary>
        /// One process-wide token and its UTC expiry, not keyed by mid or tid, so the token fetched
        /// last is returned to every caller until it expires or a refresh is forced.
        /// </summary>
        private static string _cachedAccessToken = null;
        private static DateTime _tokenExpireTime = DateTime.MinValue;

        static ZenvodorApiClient()
        {
            // Sets the protocol for all ServicePointManager-based requests in the process, and
            // runs once before any member of this class is first used.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        // ==========================================
        // 사용자 로그인 인증 API
        // ==========================================
        
        public static async Task<UserLoginResponse> LoginUserAsync(string loginId, string password)
        {
            // Blank input is rejected before any network call; the login id is trimmed, but the
            // password is sent unchanged.
            if (string.IsNullOrWhiteSpace(loginId) || string.IsNullOrWhiteSpace(password))
            {
                throw new Exception("아이디와 비밀번호를 모두 입력해 주세요.");
            }

            var reqBody = new UserLoginRequest
            {
                LoginId = loginId.Trim(),
                Password = password
            };
            string jsonReq = SerializeJson(reqBody);

            string url = $"{BaseUrl}/api/v1/users/login";
            
            string responseJson = await SendHttpRequestAsync(url, "POST", jsonReq, null);
            var response = DeserializeJson<UserLoginResponse>(responseJson);

            // A parsed response is accepted when it has either a positive UserId or a non-empty
            // MerchantNo. Otherwise the server's message is thrown, or a fixed message if none was
            // sent.
            if (response == null || (response.UserId <= 0 && string.IsNullOrEmpty(response.MerchantNo)))
            {
                throw new Exception(response?.Message ?? "로그인에 실패했습니다. 아이디 또는 비밀번호를 확인해 주세요.");
            }

            return response;
        }

        public static async Task<AccountSessionResponse> CreateAccountSessionAsync(string loginId, string password, long posId)
        {
            var reqBody = new AccountSessionRequest
            {
                LoginId = loginId,
                Password = password,
                PosId = posId
            };
            string jsonReq = SerializeJson(reqBody);
            string responseJson = await SendHttpRequestAsync($"{BaseUrl}/api/v1/sessions", "POST", jsonReq, null);
            var response = DeserializeJson<AccountSessionResponse>(responseJson);
            // Success requires a non-empty SessionToken; a response without one raises the fixed
            // failure message.
            if (response != null && !string.IsNullOrEmpty(response.SessionToken)) return response;
            throw new Exception("계정 세션 발급에 실패했습니다.");
        }

        // ==========================================
        // 인증 토큰 발급 및 캐싱
        // ==========================================
        public static async Task<string> GetAccessTokenAsync(string mid, string tid, bool forceRefresh = false)
        {
            // The cached token is reused only when it exists, has not reached its shortened
            // expiry, and no refresh is forced.
            if (!forceRefresh && !string.IsNullOrEmpty(_cachedAccessToken) && DateTime.UtcNow < _tokenExpireTime)
            {
                return _cachedAccessToken;
            }

            var tokenReq = new TokenRequest
            {
                Mid = mid,
                Tid = tid
            };
            string jsonReq = SerializeJson(tokenReq);

            string url = $"{BaseUrl}/api/v1/auth/token";
            string responseJson = await SendHttpRequestAsync(url, "POST", jsonReq, null);
            var tokenRes = DeserializeJson<TokenResponse>(responseJson);

            if (tokenRes != null && !string.IsNullOrEmpty(tokenRes.AccessToken))
            {
                _cachedAccessToken = tokenRes.AccessToken;
                // 토큰 만료 시간보다 1분 먼저 갱신 처리
                long exp = tokenRes.ExpiresIn > 60 ? tokenRes.ExpiresIn - 60 : tokenRes.ExpiresIn;
                _tokenExpireTime = DateTime.UtcNow.AddSeconds(exp);
                return _cachedAccessToken;
            }

            // Reached when the response has no AccessToken; the server's message is preferred over
            // the fixed text.
            throw new Exception(tokenRes?.Message ?? "ZENVODOR 토큰 발급에 실패했습니다.");
        }

        // ==========================================
        // 결제 API (QR, 승인 조회, 취소)
        // ==========================================
        
        public static async Task<QrGenerateResponse> CreateQrPaymentAsync(string mid, string tid, long amount, string currency = "KRW", long tax = 0)
        {
            // forceRefresh is true, so each QR creation fetches a new token and replaces the
            // shared cache for all later calls.
            string token = await GetAccessTokenAsync(mid, tid, true);

            // Gratuity is always sent as zero; tax is zero unless the caller passes one.
            var reqBody = new QrGenerateRequest
            {
                TotalAmount = amount,
                Tax = tax,
                Gratuity = 0,
                Currency = currency
            };
            string jsonReq = SerializeJson(reqBody);

            string url = $"{BaseUrl}/api/v1/payments/qr";
            string responseJson = await SendHttpRequestAsync(url, "POST", jsonReq, token);
            
            var qrRes = DeserializeJson<QrGenerateResponse>(responseJson);
            if (qrRes != null) return qrRes;

            throw new Exception("QR 코드 생성 응답을 해석할 수 없습니다.");
        }

        public static async Task<PaymentStatusResponse> CheckQrStatusAsync(string mid, string tid, string transactionNo)
        {
            string token = await GetAccessTokenAsync(mid, tid);
            // This millisecond timestamp is appended as a query value so that each poll URL
            // differs, alongside the no-cache headers set in SendHttpRequestAsync.
            long nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            string responseJson;
            // Any exception from the first path, including server error messages and timeouts,
            // triggers one attempt on the second path. Only a failure on the second path reaches
            // the caller.
            try
            {
                // Used standard frontend path first
                responseJson = await SendHttpRequestAsync($"{BaseUrl}/api/v1/payments/check/{transactionNo}?_={nonce}", "GET", null, token);
            }
            catch
            {
                // Fallback to another common path style
                responseJson = await SendHttpRequestAsync($"{BaseUrl}/api/v1/payments/qr/status/{transactionNo}?_={nonce}", "GET", null, token);
            }

            var statusRes = DeserializeJson<PaymentStatusResponse>(responseJson);
            if (statusRes != null)
            {
                // Fields may arrive at top level or inside Data. Top-level values win, and empty
                // ones are filled from Data, with PaymentStatus and ApprovalInfo as further
                // fallbacks, so callers can read State, Status, Approval and TransactionNo from
                // the top level alone.
                if (statusRes.Data != null)
                {
                    if (string.IsNullOrEmpty(statusRes.State)) statusRes.State = statusRes.Data.State ?? statusRes.Data.PaymentStatus;
                    if (string.IsNullOrEmpty(statusRes.Status)) statusRes.Status = statusRes.Data.Status;
                    if (statusRes.Approval == null) statusRes.Approval = statusRes.Data.Approval ?? statusRes.Data.ApprovalInfo;
                    if (string.IsNullOrEmpty(statusRes.TransactionNo)) statusRes.TransactionNo = statusRes.Data.TransactionNo;
                }

                if (string.IsNullOrEmpty(statusRes.State) && !string.IsNullOrEmpty(statusRes.PaymentStatus)) statusRes.State = statusRes.PaymentStatus;
                if (statusRes.Approval == null && statusRes.ApprovalInfo != null) statusRes.Approval = statusRes.ApprovalInfo;

                return statusRes;
            }

            throw new Exception("결제 상태 확인 응답을 해석할 수 없습니다.");
        }

        public static async Task<PaymentRefundResponse> CancelPaymentAsync(string mid, string tid, string transactionNo, long? refundAmount = null, string reason = "고객 요청 환불")
        {
            string token = await GetAccessTokenAsync(mid, tid);

            // The same transaction number fills both fields, a null refundAmount is passed through
            // as given, and the reason code is fixed.
            var reqBody = new PaymentRefundRequest
            {
                TransactionNo = transactionNo,
                OriginalTransactionNo = transactionNo,
                RefundAmount = refundAmount,
                Reason = reason,
                ReasonCode = "CUSTOMER_REQUEST"
            };
            string jsonReq = SerializeJson(reqBody);

            string url = $"{BaseUrl}/api/v1/payments/refund";
            string responseJson = await SendHttpRequestAsync(url, "POST", jsonReq, token);

            var refundRes = DeserializeJson<PaymentRefundResponse>(responseJson);
            if (refundRes != null) return refundRes;

            throw new Exception("결제 취소 응답을 해석할 수 없습니다.");
        }

        // ==========================================
        // 영수증 내역 조회 (GET /api/v1/payments/receipts)
        // ==========================================
        public static async Task<List<PaymentRecord>> GetReceiptsAsync(string mid, string tid, string startDate = null, string endDate = null, int limit = 100)
        {
            string token = await GetAccessTokenAsync(mid, tid);
            
            // ZENVODOR 서버 규격에 맞춰 쿼리 파라미터 구성
            string url = $"{BaseUrl}/api/v1/payments/receipts?merchantNo={Uri.EscapeDataString(mid)}&limit={limit}";
            if (!string.IsNullOrEmpty(startDate))
                url += $"&startDate={Uri.EscapeDataString(startDate)}";
            if (!string.IsNullOrEmpty(endDate))
                url += $"&endDate={Uri.EscapeDataString(endDate)}";

            // Every failure inside this block, whether network, HTTP status or an unparseable
            // body, ends in the empty list at the bottom, so an error and an empty history look
            // the same. The token fetch above sits outside this block and still throws.
            try 
            {
                string responseJson = await SendHttpRequestAsync(url, "GET", null, token);

                var records = new List<PaymentRecord>();
                List<ReceiptItemDto> items = null;
                // Two shapes are tried in order: an object whose Payments holds the list, then a
                // bare JSON array. If neither parses, items stays null and the empty list is
                // returned.
                try
                {
                    var paged = DeserializeJson<ReceiptsPagedResponse>(responseJson);
                    if (paged?.Payments != null) items = paged.Payments;
                }
                catch { /* try direct list below */ }

                if (items == null)
                {
                    try { items = DeserializeJson<List<ReceiptItemDto>>(responseJson); }
                    catch { /* unknown shape */ }
                }

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Each field falls back through alternative names: a missing amount
                        // becomes 0, and a missing approval number reuses the transaction number.
                        string txNo = item.TransactionNo ?? item.Id ?? string.Empty;
                        long amt = item.Amount ?? item.TotalAmount ?? 0;
                        string appNo = item.ApprovalNo ?? txNo;
                        string brand = item.PaymentBrandName ?? item.PaymentTypeDesc ?? item.PaymentBrand ?? (item.PaymentChannel == "TOSS_CARD" ? "신용카드" : "ZENVODOR QR 결제");
                        // An absent state is treated as "COMPLETED".
                        string rawState = item.State?.ToUpperInvariant() ?? "COMPLETED";

                        bool isNegative = amt < 0;
                        // A negative amount always counts as refunded, as do the refunded flag and
                        // the state codes "R", "REFUNDED" and "2".
                        bool isRefundedSale = (item.Refunded == true || rawState == "R" || rawState == "REFUNDED" || rawState == "2") || isNegative;

                        // An item is kept when its state is a completed code, when it has an
                        // approval number and is not pending or initial, or when it is refunded.
                        // All other items are dropped. Example: state "P" with an approval number
                        // and amount 1000 is dropped, while a null state with amount -1000 becomes
                        // a REFUND record of -1000 with status REFUNDED.
                        bool isCompleted = 
                            rawState == "C" || rawState == "COMPLETED" || rawState == "SUCCESS" || rawState == "APPROVED" ||
                            (!string.IsNullOrWhiteSpace(item.ApprovalNo) && rawState != "P" && rawState != "PENDING" && rawState != "INIT") ||
                            isRefundedSale;

                        if (isCompleted)
                        {
                            // A positive amount in a refunded state stays a SALE marked REFUNDED;
                            // only negative amounts produce REFUND records.
                            string recType = isNegative ? "REFUND" : "SALE";
                            long normAmt = isNegative ? -Math.Abs(amt) : Math.Abs(amt);
                            string status = isRefundedSale ? "REFUNDED" : "COMPLETED";

                            DateTime ts = DateTime.Now;
                            // A positive epoch-millisecond timestamp is preferred and converted to
                            // local time. Otherwise the first non-null of the three approval date
                            // strings is parsed with the current culture, and the current time is
                            // kept if nothing parses.
                            if (item.Timestamp.HasValue && item.Timestamp.Value > 0) ts = DateTimeOffset.FromUnixTimeMilliseconds(item.Timestamp.Value).LocalDateTime;
                            else
                            {
                                string rawDate = item.ApprovedAt ?? item.ApprovalTime ?? item.ApprovalDate;
                                if (!string.IsNullOrEmpty(rawDate) && DateTime.TryParse(rawDate, out var parsed))
                                    ts = parsed;
                            }

                            string channel = item.PaymentChannel ?? string.Empty;
                            // An item is a cash receipt when either brand field contains the
                            // cash-receipt keyword or the channel is "CASH_RECEIPT".
                            bool isCashRec = (item.PaymentBrand?.Contains("현금영수증") == true || item.PaymentBrandName?.Contains("현금영수증") == true || channel == "CASH_RECEIPT");

                            // With no channel from the server, one is inferred in order: card
                            // keywords in the brand, then the cash-receipt flag, then the cash
                            // keyword, else "QR". Unlike PaymentRecord.IsCardOrCashReceipt, this
                            // check is case-sensitive. An item with no brand and no channel falls
                            // to the default brand above, which matches no keyword and so becomes
                            // "QR".
                            if (string.IsNullOrEmpty(channel))
                            {
                                if (brand.Contains("카드") || brand.Contains("Card") || brand.Contains("신용") || brand.Contains("체크"))
                                    channel = "CARD";
                                else if (isCashRec)
                                    channel = "CASH_RECEIPT";
                                else if (brand.Contains("현금"))
                                    channel = "CASH";
                                else
                                    channel = "QR";
                            }

                            // MerchantNo and TerminalId use the server's values when present,
                            // otherwise the mid and tid of this request.
                            records.Add(new PaymentRecord
                            {
                                TransactionNo = txNo,
                                ApprovalNo = appNo,
                                Amount = normAmt,
                                PaymentBrand = brand,
                                PaymentChannel = channel,
                                IsCashReceipt = isCashRec,
                                ReceiptType = recType,
                                IsRefunded = isRefundedSale,
                                Status = status,
                                Timestamp = ts,
                                MerchantNo = item.MerchantNo ?? mid,
                                TerminalId = item.PosId ?? tid,
                            });
                        }
                    }
                    return records;
                }
            }
            catch (Exception) { /* fall back to empty list */ }

            return new List<PaymentRecord>();
        }

        // ==========================================
        // Toss Terminal Payment API
        // ==========================================

        public static async Task<TossPayResponse> TossPayAsync(string mid, string tid, string posCode,
            long amount, string orderTitle = "ZENVODOR 결제", int timeoutSeconds = 60)
        {
            // Token errors propagate. Any non-null parsed response is returned without checking
            // its contents.
            string token = await GetAccessTokenAsync(mid, tid);
            var reqBody = new TossPayRequest
            {
                Amount = amount,
                OrderTitle = orderTitle,
                MerchantNo = mid,
                Tid = tid,
                PosCode = posCode,
                TimeoutSeconds = timeoutSeconds
            };
            string jsonReq = SerializeJson(reqBody);
            string responseJson = await SendHttpRequestAsync($"{BaseUrl}/api/v1/toss/terminal/pay", "POST", jsonReq, token);
            var res = DeserializeJson<TossPayResponse>(responseJson);
            if (res != null) return res;
            throw new Exception("토스 단말기 결제 응답을 해석할 수 없습니다.");
        }

        public static async Task<TossCashReceiptResponse> TossCashReceiptAsync(string mid, string tid, string posCode,
            long amount, string receiptType = "PERSONAL", string orderTitle = "현금영수증", int timeoutSeconds = 60)
        {
            // Same flow as TossPayAsync, with a receipt type that defaults to "PERSONAL".
            string token = await GetAccessTokenAsync(mid, tid);
            var reqBody = new TossCashReceiptRequest
            {
                Amount = amount,
                ReceiptType = receiptType,
                OrderTitle = orderTitle,
                MerchantNo = mid,
                Tid = tid,
                PosCode = posCode,
                TimeoutSeconds = timeoutSeconds
            };
            string jsonReq = SerializeJson(reqBody);
            string responseJson = await SendHttpRequestAsync($"{BaseUrl}/api/v1/toss/terminal/cash-receipt", "POST", jsonReq, token);
            var res = DeserializeJson<TossCashReceiptResponse>(responseJson);
            if (res != null) return res;
            throw new Exception("현금영수증 발행 응답을 해석할 수 없습니다.");
        }

        public static async Task<bool> TossDisplayQrAsync(string mid, string tid, string posCode,
            string qrCode, long amount, string transactionNo, string orderTitle = "간편결제", int timeoutSeconds = 180)
        {
            string token = await GetAccessTokenAsync(mid, tid);
            var reqBody = new TossDisplayQrRequest
            {
                QrCode = qrCode,
                Amount = amount,
                TransactionNo = transactionNo,
                OrderTitle = orderTitle,
                Tid = tid,
                PosCode = posCode,
                TimeoutSeconds = timeoutSeconds
            };
            string jsonReq = SerializeJson(reqBody);
            // Only the send is guarded: a failure returns false, while a token failure above still
            // throws. The response body is ignored.
            try
            {
                await SendHttpRequestAsync($"{BaseUrl}/api/v1/toss/terminal/display-qr", "POST", jsonReq, token);
                return true;
            }
            catch { return false; }
        }

        public static async Task<bool> TossStandbyAsync(string mid, string tid, string posCode)
        {
            string token = await GetAccessTokenAsync(mid, tid);
            var reqBody = new TossStandbyRequest { MerchantNo = mid, Tid = tid, PosCode = posCode };
            string jsonReq = SerializeJson(reqBody);
            // Same pattern as TossDisplayQrAsync: true when the POST succeeds, false on any send
            // error.
            try
            {
                await SendHttpRequestAsync($"{BaseUrl}/api/v1/toss/terminal/standby", "POST", jsonReq, token);
                return true;
            }
            catch { return false; }
        }

        public static async Task<TossTerminalStatusResponse> GetTossTerminalStatusAsync(
            string mid, string tid, string posCode)
        {
            string token = await GetAccessTokenAsync(mid, tid);
            string url = $"{BaseUrl}/api/v1/toss/terminal/status?tid={Uri.EscapeDataString(tid)}&merchantNo={Uri.EscapeDataString(mid)}&posCode={Uri.EscapeDataString(posCode)}";
            // Any send or parse failure returns null, so callers must handle a null status.
            try
            {
                string responseJson = await SendHttpRequestAsync(url, "GET", null, token);
                return DeserializeJson<TossTerminalStatusResponse>(responseJson);
            }
            catch { return null; }
        }

        // ==========================================
        // Error reporter (POS → backend)
        // ==========================================
        public static async Task ReportErrorAsync(string merchantNo, string posCode, string screen, string message, string stackTrace = null, string severity = "ERROR")
        {
            try
            {
                // Missing identifiers are filled from AuthSession. A posCode that is blank or
                // "POS_01" is replaced by the session TID when one exists, and is otherwise kept.
                if (string.IsNullOrWhiteSpace(merchantNo))
                    merchantNo = AuthSession.Current?.MID ?? string.Empty;
                if (string.IsNullOrWhiteSpace(posCode) || posCode == "POS_01")
                {
                    string tid = AuthSession.Current?.TID ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(tid)) posCode = tid;
                }
                var reqBody = new MobileErrorReportRequest
                {
                    MerchantNo = merchantNo,
                    PosCode = posCode,
                    Screen = screen,
                    Severity = severity,
                    Message = message,
                    StackTrace = stackTrace
                };
                string jsonReq = SerializeJson(reqBody);
                // Sent without a bearer token. Every exception, including those from AuthSession
                // or serialization, is swallowed, so reporting never throws to its caller.
                await SendHttpRequestAsync($"{BaseUrl}/api/v1/mobile/error-reports", "POST", jsonReq, null);
            }
            catch (Exception)
            {
            }
        }

        public static async Task ReportExceptionAsync(Exception ex, string screen = "App", string severity = "ERROR")
        {
            if (ex == null) return;
            // Passes "POS_01" when the session has no TID, and ReportErrorAsync keeps it because
            // that TID is blank. ex.ToString() supplies the stack trace and any inner exceptions.
            await ReportErrorAsync(AuthSession.Current?.MID ?? string.Empty, string.IsNullOrWhiteSpace(AuthSession.Current?.TID) ? "POS_01" : AuthSession.Current.TID, screen, ex.Message, ex.ToString(), severity);
        }

        // 동기 버전 — 크래시 핸들러 (UI 차단 시간을 짧게 유지하기 위해 타임아웃 3초)
        public static void ReportExceptionSync(Exception ex, string screen = "Crash", string severity = "FATAL")
        {
            if (ex == null) return;
            // If the wait times out, the report task keeps running in the background; its
            // exceptions are already swallowed inside ReportErrorAsync.
            try
            {
                // Blocks for up to 3 seconds, then returns even if the report is still in flight.
                // Run on the pool so its continuations don't wait for this blocked (UI) thread.
                Task.Run(() => ReportExceptionAsync(ex, screen, severity)).Wait(3000);
            }
            catch
            {
            }
        }

        // ==========================================
        // Network and JSON Serialization Helper Methods
        // ==========================================
        internal static async Task<string> SendHttpRequestAsync(string url, string method, string jsonBody, string bearerToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";

            request.Headers["Cache-Control"] = "no-cache";
            request.Headers["Pragma"] = "no-cache";
            // The async Get*Async calls used here do not apply Timeout themselves, so the timer
            // aborts the request once it runs out.
            request.Timeout = 15000; // 15 seconds
            // The timer starts before the body is written, so one 15-second limit covers both
            // upload and response. Disposing it on method exit stops the abort when the request
            // finishes in time. An aborted request surfaces as a WebException without a Response
            // and ends in the network-error message.
            using var timeoutAbort = new System.Threading.Timer(_ => request.Abort(), null, request.Timeout, System.Threading.Timeout.Infinite);

            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers["Authorization"] = $"Bearer {bearerToken}";
            }

            // A body is written only for POST or PUT with non-empty JSON. ContentLength is the
            // UTF-8 byte count rather than the string length, since Korean text takes several
            // bytes per character.
            if (!string.IsNullOrEmpty(jsonBody) && (method == "POST" || method == "PUT"))
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
                request.ContentLength = bodyBytes.Length;
                using (Stream reqStream = await request.GetRequestStreamAsync())
                {
                    await reqStream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                }
            }

            try
            {
                using (WebResponse response = await request.GetResponseAsync())
                using (Stream resStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(resStream, Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync();
                }
            }
            catch (WebException wex)
            {
                // An error status with a body first tries to surface the server's own message from
                // ProblemDetails JSON, taking Message, then Detail, then Title.
                if (wex.Response != null)
                {
                    using (Stream errStream = wex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(errStream, Encoding.UTF8))
                    {
                        string errBody = await reader.ReadToEndAsync();
                        
                        // 백엔드 에러 JSON 파싱 시도
                        try
                        {
                            var errObj = DeserializeJson<ProblemDetails>(errBody);
                            string msg = errObj?.Message ?? errObj?.Detail ?? errObj?.Title;
                            if (!string.IsNullOrWhiteSpace(msg))
                            {
                                throw new Exception(msg);
                            }
                        }
                        catch (Exception parseEx) when (!(parseEx is WebException))
                        {
                            // A body that is not JSON (an HTML gateway page) falls through to the status code.
                            if (!(parseEx is System.Runtime.Serialization.SerializationException) && parseEx.Message != errBody && !parseEx.Message.StartsWith("["))
                            {
                                throw; 
                            }
                        }

                        int statusCode = (int)((HttpWebResponse)wex.Response).StatusCode;
                        // Without a usable server message, 400, 401 and 404 all raise the same
                        // login-failure message whichever endpoint was called. Any other status
                        // includes its number, for example "(HTTP 500)".
                        if (statusCode == 401 || statusCode == 400 || statusCode == 404)
                        {
                            throw new Exception("아이디 또는 비밀번호가 일치하지 않습니다.");
                        }
                        else
                        {
                            throw new Exception($"서버 오류가 발생했습니다. (HTTP {statusCode})");
                        }
                    }
                }
                // Reached when there is no response at all, such as a DNS failure, a refused
                // connection or a timer abort; the WebException text is appended.
                throw new Exception("네트워크 통신 오류: " + wex.Message);
            }
        }

        /// <summary>
        /// Only DataMember properties are written, under their declared names, and the bytes are
        /// decoded as UTF-8.
        /// </summary>
        private static string SerializeJson<T>(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The inverse of SerializeJson. Malformed JSON throws, which GetReceiptsAsync catches so
        /// it can try another shape.
        /// </summary>
        internal static T DeserializeJson<T>(string json)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            using (MemoryStream ms = new MemoryStream(jsonBytes))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
