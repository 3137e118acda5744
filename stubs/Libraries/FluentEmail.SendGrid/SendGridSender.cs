// Stand-in for the NuGet package FluentEmail.SendGrid (not served by the registry here).
// Turns a FluentEmail message into a SendGridMessage and sends it with the SendGrid package's SendGridClient.
using FluentEmail.Core;
using FluentEmail.Core.Interfaces;
using FluentEmail.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace FluentEmail.SendGrid;

public static class FluentEmailSendGridBuilderExtensions
{
    public static FluentEmailServicesBuilder AddSendGridSender(this FluentEmailServicesBuilder builder, string apiKey, bool sandBoxMode = false)
    {
        builder.Services.TryAdd(ServiceDescriptor.Singleton<ISender>(_ => new SendGridSender(apiKey, sandBoxMode)));
        return builder;
    }
}

public class SendGridSender : ISender
{
    private readonly Lazy<ISendGridClient> _client;
    private readonly bool _sandBoxMode;

    // The client is made on first send, so a missing API key fails the send, not the DI resolution.
    public SendGridSender(string apiKey, bool sandBoxMode = false)
    {
        _client = new Lazy<ISendGridClient>(() => new SendGridClient(apiKey));
        _sandBoxMode = sandBoxMode;
    }

    public SendResponse Send(IFluentEmail email, CancellationToken? token = null)
    {
        return SendAsync(email, token).GetAwaiter().GetResult();
    }

    public async Task<SendResponse> SendAsync(IFluentEmail email, CancellationToken? token = null)
    {
        var cancellationToken = token ?? CancellationToken.None;
        var message = await BuildMessageAsync(email.Data, cancellationToken).ConfigureAwait(false);
        var response = await _client.Value.SendEmailAsync(message, cancellationToken).ConfigureAwait(false);

        var result = new SendResponse();
        if (response.Headers != null && response.Headers.TryGetValues("X-Message-Id", out var ids))
        {
            result.MessageId = ids.FirstOrDefault();
        }
        if (!response.IsSuccessStatusCode)
        {
            result.ErrorMessages.Add($"SendGrid returned {(int)response.StatusCode} {response.StatusCode}");
            var body = response.Body == null ? null : await response.Body.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(body))
            {
                result.ErrorMessages.Add(body);
            }
        }
        return result;
    }

    private async Task<SendGridMessage> BuildMessageAsync(EmailData data, CancellationToken cancellationToken)
    {
        var message = new SendGridMessage
        {
            From = ToSendGrid(data.FromAddress),
            Subject = data.Subject
        };

        message.AddTos(data.ToAddresses.Select(ToSendGrid).ToList());
        if (data.CcAddresses.Count > 0)
        {
            message.AddCcs(data.CcAddresses.Select(ToSendGrid).ToList());
        }
        if (data.BccAddresses.Count > 0)
        {
            message.AddBccs(data.BccAddresses.Select(ToSendGrid).ToList());
        }
        if (data.ReplyToAddresses.Count == 1)
        {
            message.ReplyTo = ToSendGrid(data.ReplyToAddresses[0]);
        }
        else if (data.ReplyToAddresses.Count > 1)
        {
            message.AddReplyTos(data.ReplyToAddresses.Select(ToSendGrid).ToList());
        }

        if (data.IsHtml)
        {
            // SendGrid wants text/plain before text/html; it orders the two content fields itself.
            if (!string.IsNullOrEmpty(data.PlaintextAlternativeBody))
            {
                message.PlainTextContent = data.PlaintextAlternativeBody;
            }
            message.HtmlContent = data.Body;
        }
        else
        {
            message.PlainTextContent = data.Body;
        }

        // Tags and priority in the email data are not sent by this stub, unlike
        // FluentEmail.SendGrid, which turns tags into SendGrid categories and priority into
        // priority headers.
        if (data.Headers.Count > 0)
        {
            message.AddHeaders(new Dictionary<string, string>(data.Headers));
        }

        foreach (var attachment in data.Attachments)
        {
            message.AddAttachment(new global::SendGrid.Helpers.Mail.Attachment
            {
                Filename = attachment.Filename,
                Type = attachment.ContentType,
                Content = await ToBase64Async(attachment.Data, cancellationToken).ConfigureAwait(false),
                Disposition = attachment.IsInline ? "inline" : "attachment",
                ContentId = attachment.ContentId
            });
        }

        if (_sandBoxMode)
        {
            message.MailSettings = new MailSettings { SandboxMode = new SandboxMode { Enable = true } };
        }

        return message;
    }

    private static EmailAddress ToSendGrid(Address address)
    {
        return new EmailAddress(address.EmailAddress, string.IsNullOrWhiteSpace(address.Name) ? null : address.Name);
    }

    private static async Task<string> ToBase64Async(Stream data, CancellationToken cancellationToken)
    {
        if (data.CanSeek)
        {
            data.Position = 0;
        }
        using var buffer = new MemoryStream();
        await data.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Convert.ToBase64String(buffer.ToArray());
    }
}
