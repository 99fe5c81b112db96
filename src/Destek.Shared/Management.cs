/*
 * Defines immutable positional records with value equality, which carry user updates, password
 * resets, session and file report rows, and company data between the parts of the program that
 * share this namespace.
 */
namespace Destek.Shared;

public record UpdateUserRequest(string DisplayName, byte Role, bool IsActive);

public record ResetPasswordRequest(string NewPassword);

public record SessionReportRow(Guid Id, DateTime StartedAt, DateTime? EndedAt,
                               string UserName, string? CompanyName,
                               string? ViewerCode, string? HostCode, string? HostMachine,
                               string? EndReason, long BytesRelayed, int FileCount);

public record FileReportRow(DateTime StartedAt, Guid SessionId,
                            string UserName, string? HostCode, string? HostMachine,
                            byte Direction, string FileName, long SizeBytes);

public record CompanyDto(int Id, string Name, bool IsActive);
/// <summary>
/// The three admin fields default to null, so a caller can pass only a name and leave them all out.
/// </summary>
public record CreateCompanyRequest(string Name,
                                   string? AdminEmail = null,
                                   string? AdminName = null,
                                   string? AdminPassword = null);
