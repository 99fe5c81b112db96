/*
 * Positional record holding a code and a message, compared by value rather than by reference.
 */
namespace Destek.Shared;

public record HostStatus(string Code, string Message);
