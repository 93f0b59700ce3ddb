/*
 * Registers the device module's services. It binds IdentityDeviceOptions to the Identity:Device
 * configuration section and sets up an AutoMapper object mapper scoped to this module. It also
 * embeds the module's files, including the templates, into the virtual file system, and publishes
 * Device changes as distributed DeviceEto events.
 */
using IxtetorCore.Vcp.Totp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.AutoMapper;
using Ixtetor.Galralin.Domain;
using Ixtetor.Galralin.Domain.Entities.Events.Distributed;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.VirtualFileSystem;

namespace Ixtetor.Galralin.IdentityDevice;

[DependsOn(
    typeof(VcpDddDomainModule),
    typeof(VcpCachingModule),
    typeof(VcpAutoMapperModule),
    typeof(VcpTotpModule),
    typeof(Identity.VcpIdentityDomainModule),
    typeof(IdentityDeviceDomainSharedModule))]
public class IdentityDeviceDomainModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration(); 
            
        Configure<IdentityDeviceOptions>(configuration.GetSection("Identity:Device"));

        context.Services.AddAutoMapperObjectMapper<IdentityDeviceDomainModule>();
        Configure<VcpAutoMapperOptions>(options =>
        {
            // validate: true asks for the mapping configuration from this assembly's profiles to
            // be validated.
            options.AddMaps<IdentityDeviceDomainModule>(validate: true);
        });
        
        Configure<VcpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<IdentityDeviceDomainModule>();
        });

        Configure<VcpDistributedEntityEventOptions>(options =>
        {
            options.EtoMappings.Add<Device, DeviceEto>(typeof(IdentityDeviceDomainModule));
            // The Eto mapping only says how to convert a Device. This selector is what makes
            // Device changes publish events automatically.
            options.AutoEventSelectors.Add<Device>();
        });
    }
}
