using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// Result of registering an activation; RefId is what AcceptByRefIdAsync looks it up by.
/// </summary>
public class DeviceActivationInfo
{
    public Guid ActivationId { get; set; }
    public string RefId { get; set; }
}
