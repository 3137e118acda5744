namespace DrasaRixDB.Models.ContextGeneral;

// FCM service account of a unit; keyed by the unit id as text.
public partial class AuthFcmServiceAccountCredential
{
    public string UnitId { get; set; }

    public string ProjectId { get; set; }

    public string CredentialsCiphertext { get; set; }

    public bool CredentialsIsProtected { get; set; }

    public string Environment { get; set; }

    public string DefaultLanguage { get; set; }

    public bool Active { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public string UpdatedBy { get; set; }
}
