/*
 * Issues a JWT through JwtTokenService for valid credentials. This controller has no Authorize
 * attribute, so it can be reached before login.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Auth;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController(AppDbContext db, JwtTokenService jwt) : ControllerBase
{
    [HttpPost("login")]
    public async Task<ActionResult<LoginResponse>> Login(LoginRequest request)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == request.Username);
        // Unknown, inactive and wrong-password cases all give the same 401 message. The BCrypt
        // check runs only for an existing, active user.
        if (user is null || !user.IsActive || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            return Unauthorized(new { message = "Kullanici adi veya sifre hatali." });
        }

        var (token, expiresAt) = jwt.CreateToken(user);
        return Ok(new LoginResponse(token, user.FullName, user.Role, expiresAt));
    }
}
