using System;

namespace Destek.Shared;

// Kullanıcı listeleme veri aktarım nesnesi. Auth.API'nin yaydığı
// GET /api/users JSON'unda adlar camelCase (id, email, role, isActive,
// createdAt, lastLoginAt); WebUI'de bu isimlerle deserialize edilmesi için
// konum Shared'de.
public record UserDto(
    int Id,
    int? CompanyId,
    string CompanyName,
    string Email,
    string DisplayName,
    byte Role,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? LastLoginAt);
