using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.IdentityDevice;

/// <summary>
/// Declares no services or configuration of its own.
/// </summary>
public class IdentityDeviceDomainSharedModule : VcpModule
{
}
