/*
 * Sends e-mail through SendGrid and SMS through an HTTP GET to an SMS gateway. Each channel has
 * two variants: one uses the application-wide key from AppSettings, the other a per-unit
 * credential fetched from IUnitCredentialsService by unit id and provider name. The e-mail methods
 * throw when no key is available or when SendGrid answers with a non-success status. The SMS
 * methods return the raw HttpResponseMessage and leave status checking to the caller. The
 * unit-based variants reject a missing, disabled or empty credential before any network call.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using DrasaRix.Interfaces;
using DrasaRixDB.Models.User;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace MelviLin.Services
{
    public class MessagingService : IMessagingService
    {
        private readonly AppSettings _appSettings;
        private readonly HttpClient _httpClient;
        private readonly IUnitService _unitService;
        /// <summary>
        /// Source of per-unit provider credentials, queried by unit id plus a provider name string.
        /// </summary>
        private readonly IUnitCredentialsService _credentials;

        public MessagingService(IOptions<AppSettings> appSettings, HttpClient httpClient, IUnitService unitService, IUnitCredentialsService credentials)
        {
            _appSettings = appSettings.Value;
            _httpClient = httpClient;
            _unitService = unitService;
            _credentials = credentials;
        }

        /// <summary>
        /// Uses the global SendGrid key, and a new SendGridClient is built on every call.
        /// </summary>
        public async Task SendEmail(SendGridMessage message)
        {
            if (string.IsNullOrEmpty(_appSettings.ApiKeySendGrid))
            {
                throw new Exception("Please configure a SMTP address for this unit.");
            }

            var client = new SendGridClient(_appSettings.ApiKeySendGrid);
            var response = await client.SendEmailAsync(message);
            // Any non-success reply becomes an exception whose text carries the numeric status and
            // the response body, for example "SendGrid refused the e-mail: 401 " followed by the
            // body.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("SendGrid refused the e-mail: " + (int)response.StatusCode + " " + await response.Body.ReadAsStringAsync());
            }
        }

        public async Task<HttpResponseMessage> SendSMSOptivoice(string phoneNumber, string text)
        {
            // These are static, process-wide ServicePointManager settings, assigned again on every
            // call before the request is built.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Phone and text are escaped with Uri.EscapeDataString, and a null for either is sent
            // as an empty value instead of throwing.
            var pelvavioNoUrl = new Uri($"https://optivoice.ro/sms/send.php?api_key={_appSettings.SMSAPIKey}&phone={Uri.EscapeDataString(phoneNumber ?? string.Empty)}&message={Uri.EscapeDataString(text ?? string.Empty)}");

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pelvavioNoUrl);

            // The response goes back undisposed and unchecked, so the caller owns it and must
            // inspect its status code itself.
            var response = await _httpClient.SendAsync(httpRequestMessage);
            return response;
        }

        public async Task SendEmailUsingUnitConfiguration(SendGridMessage message, int unitId, UserDTO currentUser)
        {
            // The provider name "SendGrid" selects this unit's e-mail credential. A null result, a
            // disabled entry and an empty key all raise the same exception.
            var credential = await _credentials.GetAsync(unitId, "SendGrid");
            if (credential == null || !credential.IsEnabled || string.IsNullOrEmpty(credential.ApiKey))
            {
                throw new Exception("Please configure a SMTP address for this unit.");
            }
            var client = new SendGridClient(credential.ApiKey);
            var response = await client.SendEmailAsync(message);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("SendGrid refused the e-mail: " + (int)response.StatusCode + " " + await response.Body.ReadAsStringAsync());
            }
        }

        public async Task<HttpResponseMessage> SendSmsUsingUnitConfiguration(string phoneNumber, string text, int unitId, UserDTO currentUser)
        {
            // The provider name "OptiVoice" selects this unit's SMS credential, and it is
            // validated the same way as the e-mail one.
            var credential = await _credentials.GetAsync(unitId, "OptiVoice");
            if (credential == null || !credential.IsEnabled || string.IsNullOrEmpty(credential.ApiKey))
            {
                throw new Exception("Please configure an SMS (OptiVoice) key for this unit.");
            }
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Same request shape as SendSMSOptivoice, but the unit's key replaces the global
            // SMSAPIKey.
            var pelvavioNoUrl = new Uri($"https://optivoice.ro/sms/send.php?api_key={credential.ApiKey}&phone={Uri.EscapeDataString(phoneNumber ?? string.Empty)}&message={Uri.EscapeDataString(text ?? string.Empty)}");

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pelvavioNoUrl);

            var response = await _httpClient.SendAsync(httpRequestMessage);
            return response;
        }
    }
}
