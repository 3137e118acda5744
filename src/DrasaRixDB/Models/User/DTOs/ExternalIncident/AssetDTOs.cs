using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaRixDB.Models.User.DTOs.ExternalIncident;

// The asset data and the incident are passed through between the public form and the
// asset-management service unchanged, so they keep every JSON property they arrive with.
public class AuthAssetDataDTO
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Data { get; set; } = new Dictionary<string, JsonElement>();
}

public class ExternalIncidentForAssetDTO
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Data { get; set; } = new Dictionary<string, JsonElement>();
}

// The client (company or person) and the person who reports for it. The lower-case names are
// the asset-management service's JSON names.
public class AssetClientDataDTO
{
    public bool IsInternalClient { get; set; }

    public AssetClientDTO Client { get; set; }

    public AssetClientResponsibleDTO ClientResponsible { get; set; }
}

public class AssetClientDTO
{
    public int id { get; set; }

    public string name { get; set; }
}

public class AssetClientResponsibleDTO
{
    public int id { get; set; }

    public string name { get; set; }
}
