// Stand-in for the TOTP package IxtetorCore.Vcp.Totp, which no registry serves: codes made with Otp.NET for
// a purpose, valid for a lifespan and once, and sent through a message template to an SMS stand-in.
using Ixtetor.Galralin;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.TextTemplating;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OtpNet;

namespace IxtetorCore.Vcp.Totp
{
    public enum TotpChannel
    {
        Sms
    }

    public interface ITotpManager
    {
        /// <summary>
        /// Makes a code for the purpose, valid for the lifespan, and sends the template
        /// "{messageTemplate}_Totp_{channel}" rendered with "code" and the parameters to the target.
        /// </summary>
        Task<string> SendAsync(string target, TotpChannel channel, string purpose, TimeSpan lifespan,
                               string messageTemplate, Dictionary<string, object> messageParameters);

        /// <summary>Whether the code is the purpose's; a valid code is spent unless removeIfValid is off.</summary>
        Task<bool> ValidateAsync(string purpose, string code, bool removeIfValid = true, bool throwIfInvalid = false);
    }

    public class TotpCacheItem
    {
        public byte[] SecretKey { get; set; }
        public int StepSeconds { get; set; }
    }

    public class TotpManager : ITotpManager
    {
        private readonly IDistributedCache<TotpCacheItem> _cache;
        private readonly ITemplateRenderer _templateRenderer;
        private readonly ISmsSender _smsSender;

        public TotpManager(IDistributedCache<TotpCacheItem> cache, ITemplateRenderer templateRenderer, ISmsSender smsSender)
        {
            _cache = cache;
            _templateRenderer = templateRenderer;
            _smsSender = smsSender;
        }

        public async Task<string> SendAsync(string target, TotpChannel channel, string purpose, TimeSpan lifespan,
                                            string messageTemplate, Dictionary<string, object> messageParameters)
        {
            var item = new TotpCacheItem
            {
                SecretKey = KeyGeneration.GenerateRandomKey(20),
                StepSeconds = Math.Max(1, (int)lifespan.TotalSeconds)
            };
            // The entry expires with the lifespan, so an older code for the purpose is replaced and a late one fails.
            await _cache.SetAsync(purpose, item, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = lifespan })
                        .ConfigureAwait(false);
            var code = new OtpNet.Totp(item.SecretKey, item.StepSeconds).ComputeTotp();

            var model = new Dictionary<string, object>(messageParameters) { ["code"] = code };
            var text = await _templateRenderer.RenderAsync($"{messageTemplate}_Totp_{channel}", model).ConfigureAwait(false);
            await _smsSender.SendAsync(target, text).ConfigureAwait(false);
            return code;
        }

        public async Task<bool> ValidateAsync(string purpose, string code, bool removeIfValid = true, bool throwIfInvalid = false)
        {
            var item = await _cache.GetAsync(purpose).ConfigureAwait(false);
            // The code was made in one time step and may be checked in the next one.
            var isValid = item != null && new OtpNet.Totp(item.SecretKey, item.StepSeconds)
                .VerifyTotp(code, out _, new VerificationWindow(previous: 1));
            if (isValid && removeIfValid)
            {
                await _cache.RemoveAsync(purpose).ConfigureAwait(false);
            }
            if (!isValid && throwIfInvalid)
            {
                throw new BusinessException("Totp:InvalidCode", $"The code for {purpose} is not valid.");
            }
            return isValid;
        }
    }

    public interface ISmsSender
    {
        Task SendAsync(string phoneNumber, string text);
    }

    /// <summary>Stands in for an SMS gateway: the message is written to the log.</summary>
    public class LoggingSmsSender : ISmsSender
    {
        private readonly ILogger<LoggingSmsSender> _logger;

        public LoggingSmsSender(ILogger<LoggingSmsSender> logger)
        {
            _logger = logger;
        }

        public Task SendAsync(string phoneNumber, string text)
        {
            _logger.LogInformation("SMS to {PhoneNumber}: {Text}", phoneNumber, text);
            return Task.CompletedTask;
        }
    }

    public class VcpTotpModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<ITotpManager, TotpManager>();
            context.Services.AddSingleton<ISmsSender, LoggingSmsSender>();
        }
    }
}
