/*
 * Base for this module's domain services; it lazily resolves the device cache and an object
 * mapper. The mapper is the generic IObjectMapper for ObjectMapperContext when that type is set,
 * and the default mapper when it is null. The constructor sets the context to the domain module,
 * so the mapper registered there is used.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Domain.Services;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.ObjectMapping;

namespace Ixtetor.Galralin.IdentityDevice;

public abstract class IdentityDeviceDomainService : DomainService
{
    protected IdentityDeviceCache Cache => LazyServiceProvider.LazyGetRequiredService<IdentityDeviceCache>();

    protected Type ObjectMapperContext { get; set; }

    protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetService<IObjectMapper>(provider =>
        ObjectMapperContext == null
            ? provider.GetRequiredService<IObjectMapper>()
            : (IObjectMapper)provider.GetRequiredService(
                typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext)));

    protected IdentityDeviceDomainService()
    {
        ObjectMapperContext = typeof(IdentityDeviceDomainModule);
    }
}
