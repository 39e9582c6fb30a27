namespace LosslessExtract.Core.Services.Network;

/// <summary>
/// Registered by App for the network SACD workflow. No code here calls a member of it, so it holds
/// none; it exists so the container can build every service App registers.
/// </summary>
public sealed class USBManager
{
}
