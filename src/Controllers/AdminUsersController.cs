/*
 * Admin-only endpoints for listing, creating, updating and deleting users in AppDbContext.
 * Passwords are stored only as BCrypt hashes, and responses go out as UserDto, so the hash is not
 * returned by this controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RaporViewer.Api.Data;
using RaporViewer.Api.Dtos;
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Controllers;

[ApiController]
[Authorize(Roles = nameof(UserRole.Admin))]
[Route("api/admin/users")]
public class AdminUsersController(AppDbContext db) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<List<UserDto>>> GetAll(CancellationToken ct)
    {
        // Users are sorted by full name in the database before they are mapped to DTOs.
        var users = await db.Users.OrderBy(u => u.FullName).ToListAsync(ct);
        return Ok(users.Select(u => new UserDto(u.Id, u.Username, u.FullName, u.Role, u.IsActive)));
    }

    [HttpPost]
    public async Task<ActionResult<UserDto>> Create(CreateUserRequest request, CancellationToken ct)
    {
        // Usernames must be unique, so an existing match returns 409 with a message and nothing is
        // inserted.
        if (await db.Users.AnyAsync(u => u.Username == request.Username, ct))
        {
            return Conflict(new { message = "Bu kullanici adi zaten kullaniliyor." });
        }

        var user = new User
        {
            Username = request.Username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password),
            FullName = request.FullName,
            Role = request.Role,
            IsActive = true
        };

        db.Users.Add(user);
        // Saving fills in the generated Id, which the response then includes.
        await db.SaveChangesAsync(ct);

        return Ok(new UserDto(user.Id, user.Username, user.FullName, user.Role, user.IsActive));
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, UpdateUserRequest request, CancellationToken ct)
    {
        // FindAsync looks up by primary key and checks tracked entities before it queries.
        var user = await db.Users.FindAsync([id], ct);
        if (user is null) return NotFound();

        user.FullName = request.FullName;
        user.Role = request.Role;
        user.IsActive = request.IsActive;

        // A null, empty or whitespace NewPassword keeps the existing hash. The username cannot be
        // changed through this endpoint.
        if (!string.IsNullOrWhiteSpace(request.NewPassword))
        {
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.NewPassword);
        }

        await db.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var user = await db.Users.FindAsync([id], ct);
        if (user is null) return NotFound();

        db.Users.Remove(user);
        await db.SaveChangesAsync(ct);
        return NoContent();
    }
}
