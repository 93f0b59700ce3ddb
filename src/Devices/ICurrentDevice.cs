using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// The device the current call comes from, as the host sets it.
/// </summary>
public interface ICurrentDevice
{
    Guid? Id { get; }

    /// <summary>
    /// Makes id the current device until the returned object is disposed.
    /// </summary>
    IDisposable Change(Guid? id);
}
