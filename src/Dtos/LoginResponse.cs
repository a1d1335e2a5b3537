/*
 * Immutable record bundling a token, full name, UserRole and an ExpiresAt timestamp.
 */
using RaporViewer.Api.Models;

namespace RaporViewer.Api.Dtos;

public record LoginResponse(
    string Token,
    string FullName,
    UserRole Role,
    DateTime ExpiresAt);
