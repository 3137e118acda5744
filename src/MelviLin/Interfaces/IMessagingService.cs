/*
 * Declares sending SendGrid email messages and SMS. Each comes in a default form and in a form
 * that uses a unit's configuration and the current user. SMS calls return the raw
 * HttpResponseMessage.
 */
using System.Threading.Tasks;
using SendGrid.Helpers.Mail;

namespace MelviLin.Interfaces
{
    using System.Net.Http;

    using DrasaRixDB.Models.User;

    public interface IMessagingService
    {
        Task SendEmail(SendGridMessage message);
        Task<HttpResponseMessage> SendSMSOptivoice(string phoneNumber, string text);

        Task SendEmailUsingUnitConfiguration(SendGridMessage message, int unitId, UserDTO currentUser);
        Task<HttpResponseMessage> SendSmsUsingUnitConfiguration(string phoneNumber, string text, int unitId, UserDTO currentUser);
    }
}
