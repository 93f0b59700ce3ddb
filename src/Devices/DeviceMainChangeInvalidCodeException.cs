using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceMainChangeInvalidCodeException : BusinessException
{
    /// <summary>
    /// The message includes the rejected code along with the request id.
    /// </summary>
    public DeviceMainChangeInvalidCodeException(Guid requestId, string code)
        : base("IdentityDevice:DeviceMainChangeInvalidCode", $"Code {code} is not valid for main device change request {requestId}.")
    {
    }
}
