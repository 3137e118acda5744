// Stand-in for the authorization server (the other program that issues the OpenIddict tokens), for its discovery only:
// the configuration document and the signing key set that OpenIddict validation fetches before it looks at a token.
// It issues no tokens; the issuer is the address the document is asked on (e.g. https://localhost/).
using System.Buffers.Text;
using System.Security.Cryptography;

namespace StandIns.Server;

public static class AuthorizationServerStandIn
{
    // Made at start; OpenIddict validation only needs a well-formed signing key to accept the key set.
    private static readonly RSA SigningKey = RSA.Create(2048);
    private static readonly string KeyId = Guid.NewGuid().ToString("N");

    public static void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = $"{request.Scheme}://{request.Host}/";
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + ".well-known/jwks"
            });
        });

        app.MapGet("/.well-known/jwks", () =>
        {
            var key = SigningKey.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) }
                }
            });
        });
    }
}
