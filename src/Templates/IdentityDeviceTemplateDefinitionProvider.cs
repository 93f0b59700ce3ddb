/*
 * Defines two SMS templates, one for device activation codes and one for main device changes, each
 * loaded from its embedded virtual path under /Templates.
 */
using Ixtetor.Galralin.TextTemplating;

namespace Ixtetor.Galralin.IdentityDevice.Templates
{
    public class IdentityDeviceTemplateDefinitionProvider : TemplateDefinitionProvider
    {
        private const string BASE_PATH = "";
        public override void Define(ITemplateDefinitionContext context)
        {
            context.Add(
                new TemplateDefinition("DeviceActivationCode_Totp_Sms").WithVirtualFilePath("/Templates/DeviceActivationCode/Totp/Sms", false),
                new TemplateDefinition("DeviceMainChange_Totp_Sms").WithVirtualFilePath("/Templates/DeviceMainChange/Totp/Sms", false )
            );
        }
    }
}
