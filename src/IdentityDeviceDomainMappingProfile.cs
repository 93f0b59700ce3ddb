/*
 * Registers AutoMapper conversions that turn a Device into event, cache and basic-info forms, and
 * cached items into basic info.
 */
using AutoMapper;
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice;

public class IdentityDeviceDomainMappingProfile : Profile
{
    public IdentityDeviceDomainMappingProfile()
    {
         CreateMap<Device, DeviceEto>();
         CreateMap<Device, IdentityDeviceCacheItem>();
         // BasicDeviceInfo can be built from either a cached item or a Device directly.
         CreateMap<IdentityDeviceCacheItem, BasicDeviceInfo>();
         CreateMap<Device, BasicDeviceInfo>();
    }
}
