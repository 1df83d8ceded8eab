using System.IdentityModel.Tokens.Jwt;

namespace DorneBex.Licensing.Subscription
{
    /// <summary>
    /// Extension helpers that read a single claim from a JWT. They only read the token and never
    /// validate its signature or lifetime.
    /// </summary>
    public static class TokenClaimsParser 
    {
        /// <summary>
        /// Extract a specific claim from the provided JWT
        /// </summary>
        /// <param name="token">The JWT to extract the claim from</param>
        /// <param name="claimType">The type of claim to extract</param>
        /// <returns>The claim value if found, otherwise null</returns>
        public static string? GetClaim(this JwtSecurityToken token, string claimType)
        {
            // Extract the specific claim
            var claim = token?.Claims.FirstOrDefault(c => c.Type == claimType);
            return claim?.Value;
        }

        /// <summary>
        /// Parses a JWT token string and extracts a specific claim
        /// </summary>
        /// <param name="token">The JWT token string to extract the claim from</param>
        /// <param name="claimType">The type of claim to extract</param>
        /// <returns>The claim value if found, otherwise null</returns>
        public static string? GetClaim(string token, string claimType)
        {
            // Null, empty or whitespace input yields null without touching the handler, so callers
            // can pass a missing token.
            if (string.IsNullOrWhiteSpace(token))
                return null;

            // Create JWT handler to parse the token
            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken throws on a malformed token rather than returning null, so only a
            // missing token maps to null.
            var jwtToken = handler.ReadJwtToken(token);

            return GetClaim(jwtToken, claimType);
        }
    }
}
