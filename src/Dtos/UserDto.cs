/*
 * Records for user listing, creation, update and login requests, with roles typed by UserRole.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record UserDto(int Id, string Username, string FullName, UserRole Role, bool IsActive);
public record CreateUserRequest(string Username, string Password, string FullName, UserRole Role);
/// <summary>
/// NewPassword is nullable, so an update request can leave it out.
/// </summary>
public record UpdateUserRequest(string FullName, UserRole Role, bool IsActive, string? NewPassword);
public record LoginRequest(string Username, string Password);
