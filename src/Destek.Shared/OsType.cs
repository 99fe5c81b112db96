/*
 * Byte-sized OS kinds numbered from 1, so a default value of 0 matches no named member.
 */
namespace Destek.Shared;

public enum OsType : byte
{
    Windows = 1,
    Android = 2,
    iOS     = 3,
    MacOS   = 4,
    Linux   = 5,
}
