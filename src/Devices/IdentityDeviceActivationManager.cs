/*
 * Runs device activation for a user. Registration checks that activation is allowed and that the
 * per-user device limit and per-device user limit are not reached, then marks the request in a
 * distributed cache so repeats fail while the entry lives. It then stores a DeviceActivation under
 * a fresh refId and sends an SMS code whose TOTP purpose is built from that refId. Acceptance,
 * looked up by user and device or by refId, validates the code inside a unit of work, marks the
 * activation accepted and creates the Device. Phone numbers listed in the static OTP option skip
 * the enabled switch and TOTP: their configured code is compared instead, and the device is
 * created active.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IxtetorCore.Vcp.Totp;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.IdentityDevice.Settings;
using Ixtetor.Galralin.ObjectMapping;
using Ixtetor.Galralin.Settings;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class IdentityDeviceActivationManager : IdentityDeviceDomainService, IIdentityDeviceActivationManager, ITransientDependency
{
    /// <summary>
    /// Each service is resolved through LazyServiceProvider when a member first uses it, not in the
    /// constructor.
    /// </summary>
    protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
    protected ITotpManager TotpManager => LazyServiceProvider.LazyGetRequiredService<ITotpManager>();
    protected DeviceManager DeviceManager => LazyServiceProvider.LazyGetRequiredService<DeviceManager>();
    protected IdentityUserManager UserManager => LazyServiceProvider.LazyGetRequiredService<IdentityUserManager>();
    protected IDeviceActivationRepository DeviceActivationRepository => LazyServiceProvider.LazyGetRequiredService<IDeviceActivationRepository>();
    protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
    protected IDistributedCache<DeviceActivationCacheItem> DeviceActivationCache => LazyServiceProvider.LazyGetRequiredService<IDistributedCache<DeviceActivationCacheItem>>();
    protected IdentityDeviceOptions Options { get; }

    public IdentityDeviceActivationManager(IOptionsMonitor<IdentityDeviceOptions> options)
    {
        // The options are read once here, so later changes to IdentityDeviceOptions are not seen
        // by an instance that already exists.
        Options = options.CurrentValue;
    }

    /// <summary>
    /// The limit checks run before the cache entry is written, so a rejected request leaves no
    /// entry. If the insert or the send fails, the entry stays until it expires and blocks a retry
    /// for the same user and device.
    /// </summary>
    public virtual async Task<DeviceActivationInfo> RegisterAsync(Guid userId, DeviceInfo device)
    {
        await CheckEnabledAsync(userId).ConfigureAwait(false);
        await CheckMaxDeviceCountAsync(userId).ConfigureAwait(false);
        await CheckMaxPairedUserCountAsync(device.Id).ConfigureAwait(false);
        await CacheActivationRequestAsync(userId, device).ConfigureAwait(false);

        // The "N" format gives 32 hex digits with no hyphens. The refId also becomes part of the
        // TOTP purpose name.
        string refId = $"{GuidGenerator.Create():N}";
        var activation = await DeviceActivationRepository.InsertAsync(new DeviceActivation(userId, refId, device))
                                                         .ConfigureAwait(false);
        // The code, fixed or sent, is neither logged nor returned to the caller.
        await SendAsync(userId, refId, device).ConfigureAwait(false);

        Logger.LogDebug("Register device: userId: {userId}, refId: {refId}, device: {@device} ", userId, refId, device);

        // The refId returned here is the key AcceptByRefIdAsync looks the activation up by.
        return new DeviceActivationInfo { ActivationId = activation.Id, RefId = refId };
    }

    protected virtual async Task CheckMaxDeviceCountAsync(Guid userId)
    {
        int maxDeviceCount = await SettingProvider.GetAsync<int>(IdentityDeviceSettings.Devices.MaxDeviceCount).ConfigureAwait(false);
        // A setting of zero or less means there is no limit. With a limit of 3, a user who has 2
        // devices passes and a user who has 3 is refused.
        if (maxDeviceCount <= 0)
        {
            return;
        }

        int count = await DeviceManager.GetCountByUserAsync(userId).ConfigureAwait(false);
        if (count >= maxDeviceCount)
        {
            throw new DeviceActivationMaxCountReachedException(userId, count, maxDeviceCount);
        }
    }

    protected virtual async Task CheckMaxPairedUserCountAsync(string deviceId)
    {
        int maxUserCount = await SettingProvider.GetAsync<int>(IdentityDeviceSettings.MaxPairedUserCount).ConfigureAwait(false);
        // Same rule per device: zero or less turns the check off, and the check fails once count
        // reaches the limit.
        if (maxUserCount <= 0)
        {
            return;
        }

        int count = await DeviceManager.GetUserCountByDeviceAsync(deviceId).ConfigureAwait(false);
        if (count >= maxUserCount)
        {
            throw new DeviceActivationMaxPairedUserCountReachedException(deviceId, count, maxUserCount);
        }
    }

    protected virtual async Task CacheActivationRequestAsync(Guid userId, DeviceInfo device)
    {
        // The key is derived from the user and the device. Only whether an entry exists matters,
        // not what it holds.
        string cacheKey = DeviceActivationCacheItem.GetCacheKey(userId, device);
        var cached = await DeviceActivationCache.GetAsync(cacheKey).ConfigureAwait(false);
        if (cached is not null)
        {
            throw new DeviceActivationAlreadyInProcessingException(userId, device.Id);
        }

        // Until RequestCacheLifespan elapses, another registration for this user and device throws
        // AlreadyInProcessing. Nothing in this class removes the entry on accept or reject.
        await DeviceActivationCache.SetAsync(cacheKey,
                                             new DeviceActivationCacheItem { UserId = userId, DeviceId = device.Id },
                                             new DistributedCacheEntryOptions
                                             {
                                                 AbsoluteExpirationRelativeToNow = Options.Activation.RequestCacheLifespan,
                                             })
                                   .ConfigureAwait(false);
    }

    public virtual async Task<BasicDeviceInfo> AcceptAsync(Guid userId, string deviceId, string code, bool deactivateOthers = false)
    {
        await CheckEnabledAsync(userId).ConfigureAwait(false);
        Check.NotNullOrWhiteSpace(deviceId, nameof(deviceId));
        Check.NotNullOrWhiteSpace(code, nameof(code));

        BasicDeviceInfo device;

        // The activation update, the device creation and any deactivation commit together at
        // CompleteAsync. An exception thrown before that disposes the unit of work without
        // completing it.
        using (var uow = UnitOfWorkManager.Begin(true))
        {
            var activation = await DeviceActivationRepository.GetAsync(userId, deviceId).ConfigureAwait(false);
            device = await AcceptAsync(activation, code, deactivateOthers).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);
        }

        return device;
    }

    /// <summary>
    /// The user is unknown until the activation is loaded, so the enabled check runs after the
    /// lookup. A null deviceId skips the device match check.
    /// </summary>
    public virtual async Task<BasicDeviceInfo> AcceptByRefIdAsync(string refId, string code, string? deviceId = null,
                                                                   bool deactivateOthers = false)
    {
        Check.NotNullOrWhiteSpace(refId, nameof(refId));
        Check.NotNullOrWhiteSpace(code, nameof(code));

        BasicDeviceInfo device;

        using (var uow = UnitOfWorkManager.Begin(true))
        {
            var activation = await DeviceActivationRepository.FindByRefIdAsync(refId).ConfigureAwait(false)
                             ?? throw new EntityNotFoundException(typeof(DeviceActivation), refId);
            await CheckEnabledAsync(activation.UserId).ConfigureAwait(false);
            if (deviceId is not null && activation.DeviceId != deviceId)
            {
                throw new DeviceActivationInvalidDeviceIdException();
            }

            device = await AcceptAsync(activation, code, deactivateOthers).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);
        }

        return device;
    }

    public virtual async Task RejectAsync(Guid userId, string deviceId)
    {
        Check.NotNullOrWhiteSpace(deviceId, nameof(deviceId));
        // The reject path marks the activation rejected and saves it. It does not consult the
        // enabled switch or the cache.
        using (var uow = UnitOfWorkManager.Begin(true))
        {
            var activation = await DeviceActivationRepository.GetAsync(userId, deviceId).ConfigureAwait(false);
            activation.SetRejected();
            await DeviceActivationRepository.UpdateAsync(activation).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A user with a static OTP passes even when Options.Activation.Enabled is false. Every other
    /// user needs the switch on.
    /// </summary>
    protected virtual async Task CheckEnabledAsync(Guid userId)
    {
        (_, string? savedCode) = await GetUserStaticOtpAsync(userId).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(savedCode))
        {
            return;
        }

        if (!Options.Activation.Enabled)
        {
            throw new DeviceActivationDisabledException();
        }
    }

    /// <summary>
    /// Order: check the stored device info, validate the code, mark the activation accepted, create
    /// the device, save the activation, then optionally deactivate the other devices. Any throw
    /// before the device is created leaves the activation unaccepted.
    /// </summary>
    protected virtual async Task<BasicDeviceInfo> AcceptAsync(DeviceActivation activation, string code, bool deactivateOthers)
    {
        var device = activation.GetDevice();
        if (device is null)
        {
            throw new DeviceActivationInvalidInfoException();
        }

        (bool isValid, bool isStaticOtp) = await ValidateAsync(device, activation, code).ConfigureAwait(false);
        if (!isValid)
        {
            throw new DeviceActivationInvalidCodeException();
        }

        activation.SetAccepted();
        // The new device is active when a static OTP was used, otherwise when DefaultActive is
        // set. A null Activation options object counts as false.
        Device entity = await DeviceManager.CreateAsync(activation.UserId, device, isStaticOtp || (Options.Activation?.DefaultActive ?? false)).ConfigureAwait(false);
        await DeviceActivationRepository.UpdateAsync(activation).ConfigureAwait(false);

        if ((Options.Activation?.CanDeactivateOthers ?? false) && deactivateOthers)
        {
            // This runs only when the options allow it and the caller asks for it. The new device
            // and any device marked IsMain stay active.
            await DeviceManager.DeactivateAllExceptAsync(activation.UserId, x => x.Id == entity.Id || x.IsMain).ConfigureAwait(false);
        }

        return ObjectMapper.Map<Device, BasicDeviceInfo>(entity);
    }

    /// <summary>
    /// Returns (isValid, isStaticOtp). For a static OTP the match ignores case under the invariant
    /// culture, so "ab12" matches a saved "AB12".
    /// </summary>
    protected virtual async Task<(bool, bool)> ValidateAsync(DeviceInfo device, DeviceActivation activation, string code)
    {
        (_, string? savedCode) = await GetUserStaticOtpAsync(activation.UserId).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(savedCode))
        {
            return (code.Equals(savedCode, StringComparison.InvariantCultureIgnoreCase), true);
        }

        // The purpose is tied to this activation's refId, so a code sent for one activation does
        // not validate another.
        bool isValid = await TotpManager.ValidateAsync(GetPurposeName(activation.RefId), code, true, false).ConfigureAwait(false);
        return (isValid, false);
    }

    /// <summary>
    /// A user with a static OTP gets no SMS, and the saved code is returned instead. Otherwise the
    /// return value is whatever TotpManager.SendAsync returns.
    /// </summary>
    protected virtual async Task<string> SendAsync(Guid userId, string refId, DeviceInfo device)
    {
        (var user, string? savedCode) = await GetUserStaticOtpAsync(userId).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(savedCode))
        {
            return savedCode;
        }

        // The code goes by SMS to the user's phone number, using the activation lifespan and code
        // template. The device info is passed to the template under the key "device".
        return await TotpManager.SendAsync(user.PhoneNumber,
                                            TotpChannel.Sms,
                                            GetPurposeName(refId),
                                            Options.Activation.Lifespan,
                                            Options.Activation.CodeTemplate,
                                            new Dictionary<string, object?>() { ["device"] = device })
                               .ConfigureAwait(false);
    }

    protected virtual async Task<(IdentityUser user, string? otp)> GetUserStaticOtpAsync(Guid userId)
    {
        string? savedCode = null;
        var user = await UserManager.GetByIdAsync(userId).ConfigureAwait(false);
        // The static OTP map is keyed by phone number. A user with no phone number, or an absent
        // map, or a number not in it, yields a null code.
        if (user.PhoneNumber is not null && Options.Activation.StaticOtp?.TryGetValue(user.PhoneNumber, out savedCode) == true)
        {
            return (user, savedCode);
        }

        return (user, null);
    }

    protected virtual string GetPurposeName(string refId)
    {
        // For example, refId "9f3c" gives the purpose "DeviceActivation_9f3c". Sending and
        // validation must both build the name here so that they agree.
        return "DeviceActivation_" + refId;
    }
}
