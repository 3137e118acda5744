namespace MelviLin.DTOs.Common.Email;

/// <summary>
/// Addressing of a templated mail: the template is looked up by name and the recipient's language.
/// </summary>
public class EmailEnvelope
{
    public string EmailTemplateName { get; set; }

    public string ToMail { get; set; }

    public int ToMailLanguageId { get; set; }

    /// <summary>Sender address; when empty the default sender is used.</summary>
    public string FromMail { get; set; }
}

public class EmailAttachment
{
    public string FileName { get; set; }

    public string ContentType { get; set; }

    public byte[] Content { get; set; }
}
