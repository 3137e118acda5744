/*
 * Creates payments with an external payment gateway, records them, and then applies the gateway's
 * confirmation callbacks. AddPayment assigns an order id, logs the request, posts it through
 * PostOrderAsync and stores the reply on the same log row. When the reply carries a transaction
 * id, it also creates a payment row and a linked payer row. ConfirmPayment later finds that
 * payment by transaction id, writes the callback onto the log found by order id, and sets the paid
 * flag. PostOrderAsync retries failed attempts but hands 4xx answers straight back, returning a
 * response object in place of network exceptions.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using MelviLin.Models.Netopia;

namespace MelviLin.Services
{
    public class NetopiaService : INetopiaService
    {
        private readonly IAuthApplicationDbContext _appContext;
        private readonly AppSettings _appSettings;

        public NetopiaService(IOptions<AppSettings> appSettings, IAuthApplicationDbContext appContext)
        {
            _appContext = appContext;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Returns -1 when no unit has this identifier, so callers must treat -1 as not found. This
        /// is a synchronous query.
        /// </summary>
        public int GetUnitId(string unitIdentifier)
        {
            var unit = _appContext.AuthUnits.FirstOrDefault(x => x.Uniqueidentifier == unitIdentifier);
            return unit?.Id ?? -1;
        }

        public async Task<NetopiaResponse> AddPayment(NetopiaPaymentRequest netopiaPaymentRequest, int unitId, string orderId, int? idPerson)
        {
            // A caller-supplied order id is kept, while null or empty gets a new GUID. The id is
            // written into the request itself, so the gateway and the log carry the same value.
            var id = string.IsNullOrEmpty(orderId) ? Guid.NewGuid().ToString() : orderId;
            var req = netopiaPaymentRequest.NetopiaRequest;
            req.Order.OrderId = id;

            var log = new AuthNetopiaPaymentLog
            {
                UnitId = unitId,
                Date = DateTime.Now.ToUniversalTime(),
                OrderId = id,
                JsonRequest = JsonConvert.SerializeObject(req),
            };

            _appContext.AuthNetopiaPaymentLogs.Add(log);

            // The log row is saved before the gateway call, so the request stays recorded even if
            // the call or later steps throw.
            await _appContext.Instance.SaveChangesAsync();

            var response = await PostOrderAsync(req, netopiaPaymentRequest.NetopiaAccountData);

            log.JsonRequestResponse = JsonConvert.SerializeObject(response);
            // Error code and message come either from the gateway's reply or from the fallback
            // built by PostOrderAsync.
            log.ErrorCode = response.Error?.Code;
            log.ErrorMessage = response.Error?.Message;
            await _appContext.Instance.SaveChangesAsync();

            int? idR = null;

            // NtpId is a string, and int.Parse throws on a non-numeric value. With no id, no
            // payment row is created and only the log records the outcome.
            if (response.Payment?.NtpId != null)
                idR = int.Parse(response.Payment.NtpId);

            if (idR.HasValue)
            {
                AuthNetopiaPayment pay = new AuthNetopiaPayment
                {
                    UnitId = unitId,
                    TranzactionId = idR,
                    OrderId = id,
                    Description = req.Order.Description,
                    Value = (decimal)req.Order.Amount,
                    Currency = req.Order.Currency,
                    PayDetails = JsonConvert.SerializeObject(req.Order.Data),
                    IsPayed = false,
                    Date = DateTime.Now.ToUniversalTime()
                };

                _appContext.AuthNetopiaPayments.Add(pay);
                await _appContext.Instance.SaveChangesAsync();

                // pay.Id is read only after the save above, then linked from the log and from the
                // payer row.
                log.IdNetopiaPayment = pay.Id;

                await _appContext.Instance.SaveChangesAsync();

                var db = new AuthNetopiaPaymentPayer
                {
                    UnitId = unitId,
                    IdNetopiaPayment = pay.Id,
                    IdPerson = idPerson,
                    Email = req.Order.Billing.Email,
                    Phone = req.Order.Billing.Phone,
                    FirstName = req.Order.Billing.FirstName,
                    LastName = req.Order.Billing.LastName,
                    Country = req.Order.Billing.Country?.ToString(),
                    CountryName = req.Order.Billing.CountryName,
                    State = req.Order.Billing.State,
                    City = req.Order.Billing.City,
                    Details = JsonConvert.SerializeObject(req.Order.Billing.Details)
                };

                _appContext.AuthNetopiaPaymentPayers.Add(db);

                await _appContext.Instance.SaveChangesAsync();
            }

            return response;
        }

        public async Task<NetopiaConfirmResponse> ConfirmPayment(NetopiaResponse confirm)
        {
            try
            {
                // ErrorCode 1 covers a missing transaction id, an unknown payment and any
                // exception. ErrorCode 0 is returned only after the update is saved.
                if (confirm.Payment?.NtpId == null) return new NetopiaConfirmResponse { ErrorCode = 1 };

                var ntpId = int.Parse(confirm.Payment.NtpId);

                var payment = await _appContext.AuthNetopiaPayments.FirstOrDefaultAsync(x => x.TranzactionId == ntpId);

                if (payment == null) return new NetopiaConfirmResponse { ErrorCode = 1 };

                // The log is looked up by the payment's order id. If none is found, the paid flag
                // is still updated.
                var log = await _appContext.AuthNetopiaPaymentLogs.FirstOrDefaultAsync(x => x.OrderId == payment.OrderId);

                if (log != null)
                {
                    log.JsonConfirm = JsonConvert.SerializeObject(confirm);
                    log.ErrorCode = confirm.Error?.Code;
                    log.ErrorMessage = confirm.Error?.Message;
                }

                // Only status 3 or 5 sets IsPayed. Any other status sets it back to false, so a
                // later callback can undo an earlier paid state.
                if (confirm.Payment.Status == 3 || confirm.Payment.Status == 5)
                {
                    payment.IsPayed = true;
                }
                else
                {
                    payment.IsPayed = false;
                }
                await _appContext.Instance.SaveChangesAsync();
                return new NetopiaConfirmResponse { ErrorCode = 0 };
            }
            catch (Exception)
            {
                return new NetopiaConfirmResponse { ErrorCode = 1 };
            }
        }

        private async Task<NetopiaResponse> PostOrderAsync(NetopiaRequest req, NetopiaAccountData netopiaAccount)
        {
            int retries = 0;
            // A new HttpClient per call carries the Authorization header across all retries. The
            // header check stops it being added twice on a retry.
            using (var httpClient = new HttpClient())
            {
                // Allows up to 5 attempts with a one-second pause after each failure. Five
                // failures therefore take about five seconds before the fallback response below.
                while (retries < 5)
                {
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Post, netopiaAccount.Url))
                        {
                            // This writes into the caller's request object, so req keeps the
                            // account's signature after this method returns.
                            req.Order.PosSignature = netopiaAccount.PosSignature;
                            var json = JsonConvert.SerializeObject(req);

                            using (var stringContent = new StringContent(json, Encoding.UTF8, "application/json"))
                            {
                                request.Content = stringContent;

                                if (!httpClient.DefaultRequestHeaders.Contains("Authorization"))
                                    httpClient.DefaultRequestHeaders.Add("Authorization", netopiaAccount.AuthenticationKey);

                                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                                    .ConfigureAwait(false))
                                {
                                    // A 4xx is Netopia's own answer to this request: report it, don't retry it.
                                    if ((int)response.StatusCode is >= 400 and < 500)
                                    {
                                        // An empty body deserialises to null, giving an Error
                                        // whose code and message are both null. Malformed JSON
                                        // throws and is retried by the catch below.
                                        var err = JsonConvert.DeserializeObject<NetopiaRequestErrResponse>(await response.Content.ReadAsStringAsync());
                                        return new NetopiaResponse { Error = new ErrorResponse { Code = err?.Code, Message = err?.Message } };
                                    }
                                    // 5xx and other non-success codes throw here. The catch below
                                    // turns that, like connection and JSON errors, into another
                                    // attempt.
                                    response.EnsureSuccessStatusCode();
                                    
                                    var result = JsonConvert.DeserializeObject<NetopiaResponse>(await response.Content.ReadAsStringAsync());

                                    return result;
                                }
                            }
                        }
                    }
                    catch
                    {
                        retries++;
                        await Task.Delay(1000);
                        continue;
                    }
                }
            }

            // Reached only after five failed attempts. The code "500" is set here and is not an
            // HTTP status that was received.
            return new NetopiaResponse
            {
                Error = new ErrorResponse
                {
                    Code = "500",
                    Message = "Netopia unreachable after retries"
                }
            };
        }
    }
}
