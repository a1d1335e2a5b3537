/*
 * User roles. The Admin name guards user administration through nameof.
 */
namespace RaporViewer.Api.Models;

public enum UserRole
{
    Admin,
    Manager
}
