/*
 * Request data holding a company's new name and its active flag.
 */
namespace Destek.Shared;

public record UpdateCompanyRequest(string Name, bool IsActive);
