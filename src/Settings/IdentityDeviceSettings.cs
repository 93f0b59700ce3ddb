/*
 * Defines setting names as dotted strings under the IdentityDevice group. Nested classes cover
 * device count, activation, own-device activation, main device and lockout. Each name is built at
 * compile time from GroupName or from its section's Default, so Activation.Enabled resolves to
 * IdentityDevice.Activation.Enabled.
 */
namespace Ixtetor.Galralin.IdentityDevice.Settings
{
    public static class IdentityDeviceSettings
    {
        public const string GroupName = "IdentityDevice";

        public const string MaxPairedUserCount = GroupName + ".MaxPairedUserCount";

        public const string Required = GroupName + ".Required";

        public static class Devices
        {
            public const string Default = GroupName + ".Devices";

            /// <summary>
            /// Built from GroupName rather than from Devices.Default, so the name is
            /// IdentityDevice.MaxDeviceCount with no Devices segment.
            /// </summary>
            public const string MaxDeviceCount = GroupName + ".MaxDeviceCount";
        }

        public static class Activation
        {
            public const string Default = GroupName + ".Activation";

            public const string Enabled = Default + ".Enabled";

            public const string DefaultActive = Default + ".DefaultActive";

            public const string CanDeactivateOthers = Default + ".CanDeactivateOthers";

            public const string CountingNotActive = Default + ".CountingNotActive";

            /// <summary>
            /// Request lifespan and overall lifespan are separate names:
            /// IdentityDevice.Activation.RequestCacheLifespan and
            /// IdentityDevice.Activation.Lifespan. MainDevice repeats the pattern under its own
            /// prefix.
            /// </summary>
            public const string RequestCacheLifespan = Default + ".RequestCacheLifespan";

            public const string Lifespan = Default + ".Lifespan";

            public const string CodeTemplate = Default + ".CodeTemplate";
        }

        public static class MyDevice
        {
            public const string Default = GroupName + ".MyDevice";

            public const string CanActivate = Default + ".CanActivate";
        }

        public static class MainDevice
        {
            public const string Default = GroupName + ".MainDevice";

            public const string Enabled = Default + ".Enabled";

            public const string RequestCacheLifespan = Default + ".RequestCacheLifespan";

            public const string Lifespan = Default + ".Lifespan";

            public const string CodeTemplate = Default + ".CodeTemplate";
        }

        public static class Lockout
        {
            public const string Default = GroupName + ".Lockout";

            /// <summary>
            /// Resolves to IdentityDevice.Lockout.AllowedForNewDevices.
            /// </summary>
            public const string AllowedForNewDevices = Default + ".AllowedForNewDevices";

            public const string MaxFailedAccessAttempts = Default + ".MaxFailedAccessAttempts";

            public const string DefaultLockoutTimeSpan = Default + ".DefaultLockoutTimeSpan";
        }
    }
}
