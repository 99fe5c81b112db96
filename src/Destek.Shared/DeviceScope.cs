/*
 * Byte-sized device scope in which Personal is 0, so a default-initialized value reads as
 * Personal.
 */
namespace Destek.Shared;

public enum DeviceScope : byte
{
    Personal = 0,
    Company  = 1,
}
