/*
 * Builds a signed JWT for a user, reading key, issuer, audience and lifetime from the Jwt
 * configuration section. The token carries the user's id, username, full name and role as claims,
 * and the expiry is returned with it so the caller can report it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Auth;

public class JwtTokenService(IConfiguration config)
{
    public (string token, DateTime expiresAt) CreateToken(User user)
    {
        var jwtSection = config.GetSection("Jwt");
        var key = jwtSection["Key"]!;
        // Lifetime defaults to 480 minutes when unset, so such a token expires eight hours after
        // issue.
        var expireMinutes = int.Parse(jwtSection["ExpireMinutes"] ?? "480");
        var expiresAt = DateTime.UtcNow.AddMinutes(expireMinutes);

        // Role is written as the enum name, which is what Authorize(Roles =
        // nameof(UserRole.Admin)) and IsInRole compare against.
        Claim[] claims =
        [
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.GivenName, user.FullName),
            new(ClaimTypes.Role, user.Role.ToString())
        ];

        var creds = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: jwtSection["Issuer"],
            audience: jwtSection["Audience"],
            claims: claims,
            expires: expiresAt,
            signingCredentials: creds);

        var handler = new JwtSecurityTokenHandler();
        return (handler.WriteToken(token), expiresAt);
    }
}
