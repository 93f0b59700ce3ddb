/*
 * Table prefix and schema start as the identity module's values, read once at type initialization,
 * and can be overridden here independently.
 */
namespace Ixtetor.Galralin.IdentityDevice
{
    public static class IdentityDeviceDbProperties
    {
        public const string ConnectionStringName = "VcpIdentity";
        public static string DbTablePrefix { get; set; } = Identity.VcpIdentityDbProperties.DbTablePrefix;
        public static string DbSchema { get; set; } = Identity.VcpIdentityDbProperties.DbSchema;
    }
}
