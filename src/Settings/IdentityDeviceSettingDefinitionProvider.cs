/*
 * Declares the device module's settings with their defaults, grouped into device limits, whether
 * devices are required, self-activation, activation requests, main device changes and lockout for
 * new devices. Every default is stored as a string. Every setting is visible to clients and
 * inherited, and none is encrypted. Time spans are written with TimeSpan.ToString, so two minutes
 * is stored as 00:02:00 and five minutes as 00:05:00.
 */
using System;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Settings;

namespace Ixtetor.Galralin.IdentityDevice.Settings
{
    public class IdentityDeviceSettingDefinitionProvider: SettingDefinitionProvider
    {
        public override void Define(ISettingDefinitionContext context)
        {
            // The device cap defaults to 20 and the paired-user cap to 5, both stored as integer
            // text.
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.Devices.MaxDeviceCount, "20",  L("DisplayName:IdentityDevice.Devices.MaxDeviceCount"), L("Description:IdentityDevice.Devices.MaxDeviceCount"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.MaxPairedUserCount, "5", L("DisplayName:IdentityDevice.MaxPairedUserCount"), L("Description:IdentityDevice.MaxPairedUserCount"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
            );
            
            // Boolean settings hold lowercase text: Required defaults to true here, and
            // MyDevice.CanActivate below defaults to false.
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.Required, "true",  L("DisplayName:IdentityDevice.Required"), L("Description:IdentityDevice.Required"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
            );
            
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.MyDevice.CanActivate, "false",  L("DisplayName:IdentityDevice.MyDevice.CanActivate"), L("Description:IdentityDevice.MyDevice.CanActivate"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
            );
            
            // By default activation is enabled, new devices are not active, other devices cannot
            // be deactivated, and inactive devices are not counted. The cached request lives 2
            // minutes and the activation 5 minutes, so the request entry has the shorter default.
            // The CodeTemplate default, DeviceActivationCode, matches the start of the
            // DeviceActivationCode_Totp_Sms template name.
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.Activation.Enabled, "true", L("DisplayName:IdentityDevice.Activation.Enabled"), L("Description:IdentityDevice.Activation.Enabled"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Activation.DefaultActive,"false", L("DisplayName:IdentityDevice.Activation.DefaultActive"), L("Description:IdentityDevice.Activation.DefaultActive"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Activation.CanDeactivateOthers, "false", L("DisplayName:IdentityDevice.Activation.CanDeactivateOthers"), L("Description:IdentityDevice.Activation.CanDeactivateOthers"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Activation.CountingNotActive, "false", L("DisplayName:IdentityDevice.Activation.CountingNotActive"), L("Description:IdentityDevice.Activation.CountingNotActive"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Activation.RequestCacheLifespan, TimeSpan.FromMinutes(2).ToString(), L("DisplayName:IdentityDevice.Activation.RequestCacheLifespan"), L("Description:IdentityDevice.Activation.RequestCacheLifespan"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Activation.Lifespan, TimeSpan.FromMinutes(5).ToString(), L("DisplayName:IdentityDevice.Activation.Lifespan"), L("Description:IdentityDevice.Activation.Lifespan"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                    
                new SettingDefinition(IdentityDeviceSettings.Activation.CodeTemplate, "DeviceActivationCode", L("DisplayName:IdentityDevice.Activation.CodeTemplate"), L("Description:IdentityDevice.Activation.CodeTemplate"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
            );
            
            // Main device changes mirror the activation group: enabled, a 2-minute request cache,
            // a 5-minute lifespan, and a code template default of DeviceMainChange, which matches
            // the start of the DeviceMainChange_Totp_Sms template name.
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.MainDevice.Enabled, "true", L("DisplayName:IdentityDevice.MainDevice.Enabled"), L("Description:IdentityDevice.MainDevice.Enabled"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.MainDevice.RequestCacheLifespan, TimeSpan.FromMinutes(2).ToString(), L("DisplayName:IdentityDevice.MainDevice.RequestCacheLifespan"), L("Description:IdentityDevice.MainDevice.RequestCacheLifespan"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.MainDevice.Lifespan, TimeSpan.FromMinutes(5).ToString(), L("DisplayName:IdentityDevice.MainDevice.Lifespan"), L("Description:IdentityDevice.MainDevice.Lifespan"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.MainDevice.CodeTemplate, "DeviceMainChange", L("DisplayName:IdentityDevice.MainDevice.CodeTemplate"), L("Description:IdentityDevice.MainDevice.CodeTemplate"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
            );
            
            // By default, lockout applies to new devices after 5 failed attempts and lasts 5
            // minutes, stored as 00:05:00.
            context.Add(
                new SettingDefinition(IdentityDeviceSettings.Lockout.AllowedForNewDevices, "true", L("DisplayName:IdentityDevice.Lockout.AllowedForNewDevices"), L("Description:IdentityDevice.Lockout.AllowedForNewDevices"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Lockout.MaxFailedAccessAttempts, "5", L("DisplayName:IdentityDevice.Lockout.MaxFailedAccessAttempts"), L("Description:IdentityDevice.Lockout.MaxFailedAccessAttempts"), isVisibleToClients: true, isInherited: true, isEncrypted: false),
                new SettingDefinition(IdentityDeviceSettings.Lockout.DefaultLockoutTimeSpan, TimeSpan.FromMinutes(5).ToString(), L("DisplayName:IdentityDevice.Lockout.DefaultLockoutTimeSpan"), L("Description:IdentityDevice.Lockout.DefaultLockoutTimeSpan"), isVisibleToClients: true, isInherited: true, isEncrypted: false)
                );
        }
        
        /// <summary>
        /// Wraps a key in IdentityDeviceResource. Display names and descriptions use the
        /// DisplayName: or Description: prefix, followed by a dotted path that mirrors the setting
        /// constant's path.
        /// </summary>
        private static LocalizableString L(string name)
        {
            return LocalizableString.Create<Localization.IdentityDeviceResource>(name);
        }
    }
}
