using System.Windows;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Firma listesindeki bir satır.
/// </summary>
public sealed class CompanyRowVm
{
    public CompanyRowVm(CompanySummaryDto c) => Dto = c;
    public CompanySummaryDto Dto { get; }
    public string Name => Dto.Name;
    public string Status => Dto.IsActive ? "Aktif" : "Pasif";
    public string Admins => string.IsNullOrWhiteSpace(Dto.AdminNames) ? "-" : Dto.AdminNames;
    /// <summary>
    /// Active users first, then all users, for example "3 / 5".
    /// </summary>
    public string Users => Dto.ActiveUserCount + " / " + Dto.UserCount;

    /// <summary>Oluşturulma tarihi, yerel saatle.</summary>
    public string Created
    {
        get
        {
            // SpecifyKind only relabels the value without shifting it, so CreatedAt must already
            // hold UTC. A value with an unspecified kind then converts to local time correctly.
            var utc = DateTime.SpecifyKind(Dto.CreatedAt, DateTimeKind.Utc);
            return utc.ToLocalTime().ToString("dd.MM.yyyy");
        }
    }
}
