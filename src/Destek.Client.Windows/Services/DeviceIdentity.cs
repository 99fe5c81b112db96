/*
 * Stores a device's id, code and secret as JSON encrypted with Windows DPAPI, in two places. The
 * per-user copy is in ClientConfig.DataDir under the CurrentUser scope. The machine-wide copy is
 * in MachineDir under the LocalMachine scope with fixed entropy. Load prefers the machine copy and
 * falls back to the user copy. Load failures are logged and turned into null, but save failures
 * reach the caller. SaveMachine applies a restricted ACL to the folder before it writes the file.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Destek.Client.Windows.Services;

public sealed record DeviceIdentity(Guid DeviceId, string DeviceCode, string DeviceSecret)
{
    /// <summary>
    /// DPAPI needs the same entropy to decrypt as it used to encrypt. Changing these bytes makes
    /// machine files that already exist unreadable, and LoadMachine then returns null.
    /// </summary>
    private static readonly byte[] MachineEntropy = "quaroRo.Destek.Cihaz.v1"u8.ToArray();

    private static string UserFile => Path.Combine(ClientConfig.DataDir, "device.dat");

    /// <summary>Makine geneli kimlik klasörü. Test için DESTEK_MACHINE_DIR ile elle gösterilebilir.</summary>
    public static string MachineDir =>
        Environment.GetEnvironmentVariable("DESTEK_MACHINE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "quaroRo Destek");

    private static string MachineFile => Path.Combine(MachineDir, "device.dat");

    /// <summary>Makine geneli kimlik varsa o, yoksa kullanıcı profili kimliği.</summary>
    public static DeviceIdentity? Load() => LoadMachine() ?? LoadUser();

    public static DeviceIdentity? LoadUser()
    {
        try
        {
            if (!File.Exists(UserFile)) return null;
            // No entropy is used here, and only the same Windows user can decrypt the data. Any
            // failure, including a corrupt file or an unreadable file, goes to the catch and
            // returns null.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(UserFile), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DeviceIdentity>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            // Logged as an error with the exception object, while LoadMachine only logs a warning
            // with the type name and message.
            AppLog.Error("Kullanıcı cihaz kimliği okunamadı", ex);
            return null;
        }
    }

    /// <summary>Makine geneli kimlik — SYSTEM servisi ve oturumdaki süreç okur.</summary>
    public static DeviceIdentity? LoadMachine()
    {
        try
        {
            if (!File.Exists(MachineFile)) return null;
            // The LocalMachine scope lets both the SYSTEM service and a process in the user
            // session decrypt the file, provided they supply MachineEntropy.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(MachineFile), MachineEntropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<DeviceIdentity>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Makine cihaz kimliği okunamadı: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    public void Save()
    {
        // Any IO or DPAPI exception thrown here is not caught and reaches the caller.
        Directory.CreateDirectory(ClientConfig.DataDir);
        byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this));
        File.WriteAllBytes(UserFile, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Makine geneli kimliği yazar. Klasör önce SecureMachineDir ile korunur; yazma hatası
    /// burada yutulmaz.
    /// </summary>
    public void SaveMachine()
    {
        // The ACL is set before the file is written, so the file inherits the folder rules. If
        // setting the ACL fails, the write still goes ahead.
        SecureMachineDir(Directory.CreateDirectory(MachineDir));
        byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this));
        File.WriteAllBytes(MachineFile, ProtectedData.Protect(plain, MachineEntropy, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Makine geneli kimlik klasörüne ACL: Yönetici + SYSTEM tam, düz kullanıcı yalnız okur.
    /// MachineFile ayrıca DPAPI (LocalMachine) ile sarmalanır; ACL bunun üstüne derinlemesine savunma katmanı.
    /// </summary>
    public static void SecureMachineDir(DirectoryInfo dir)
    {
        try
        {
            DirectorySecurity sec = new();
            // The first true removes inherited rules, and false drops them rather than copying
            // them. Only the three rules added below stay in effect.
            sec.SetAccessRuleProtection(true, false); // miras kesilir
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            sec.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Members of the built-in Users group can read but not write, so only SYSTEM and
            // Administrators can replace the identity file.
            sec.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            // Replaces the folder's access control list. This usually needs administrator or
            // SYSTEM rights, and without them it throws into the catch.
            dir.SetAccessControl(sec);
        }
        catch (Exception ex)
        {
            // The failure is only logged, and the folder keeps whatever permissions it had.
            AppLog.Warn("Klasör izinleri ayarlanamadı (" + dir.FullName + "): " + ex.Message);
        }
    }

    /// <summary>Okunabilir format: 045 201 988</summary>
    public string FormattedCode => $"{DeviceCode.Substring(0, 3)} {DeviceCode.Substring(3, 3)} {DeviceCode.Substring(6)}";
}
