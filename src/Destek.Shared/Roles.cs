namespace Destek.Shared;

/// <summary>
/// Kullanıcı seviyeleri. Sistem 3 düzeyli: Üye / Şirket
/// yöneticisi / Sistem yöneticisi. Bu sayıların Auth.API ve WebUI'da tek JWT
/// claim'inden okunup anlam karşılığı tek yerde (paylaşılan assembly) olsun
/// diye magic sayı yerine kullanılır (DRY).
/// </summary>
public static class UserRoles
{
    public const byte Member = 0;
    public const byte CompanyAdmin = 1;
    public const byte SystemAdmin = 2;

    public static string Name(byte role) => role switch
    {
        SystemAdmin => "Sistem yöneticisi",
        CompanyAdmin => "Şirket yöneticisi",
        _ => "Üye"
    };
}
