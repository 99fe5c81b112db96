namespace Destek.Shared;

/// <summary>
/// Progress of a connect attempt: the device, the stage reached and a message.
/// </summary>
public record ConnectProgress(string DeviceCode, string Stage, string Message);
