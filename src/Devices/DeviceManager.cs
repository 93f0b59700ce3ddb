/*
 * Manages a user's devices: counting, lookup, activation, create-or-update, and a two-step change
 * of the user's main device. SetMainRequestAsync checks that the device belongs to the user, is
 * the caller's current device, is active and is not yet main, then sends a one-time code and
 * returns a request id and the device's concurrency stamp. SetMainAsync takes that request id and
 * code, rechecks the device, and validates the code against a configured static code or a TOTP
 * purpose built from the device and request ids. It then moves the main flag and publishes a
 * distributed event. The user manager, current device and TOTP manager are resolved lazily, while
 * options are read once at construction.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.IdentityDevice;
using Ixtetor.Galralin.Uow;
using IxtetorCore.Vcp.Totp;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Entities.Events.Distributed;
using Ixtetor.Galralin.Identity;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class DeviceManager : IdentityDeviceDomainService
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IEntityToEtoMapper _entityToEtoMapper;

        /// <summary>
        /// Resolved through the lazy service provider rather than the constructor; only the
        /// main-device flow uses these three services.
        /// </summary>
        protected ICurrentDevice CurrentDevice => LazyServiceProvider.LazyGetRequiredService<ICurrentDevice>();
        protected IdentityUserManager UserManager => LazyServiceProvider.LazyGetRequiredService<IdentityUserManager>();
        protected ITotpManager TotpManager => LazyServiceProvider.LazyGetRequiredService<ITotpManager>();
        protected IdentityDeviceOptions Options { get; }

        public DeviceManager(
            IDeviceRepository deviceRepository,
            IDistributedEventBus distributedEventBus,
            IEntityToEtoMapper entityToEtoMapper,
            IOptionsMonitor<IdentityDeviceOptions> options
            )
        {
            _deviceRepository = deviceRepository;
            _distributedEventBus = distributedEventBus;
            _entityToEtoMapper = entityToEtoMapper;
            // CurrentValue is read once here, so option changes the monitor picks up after this
            // instance is built do not reach it.
            Options = options.CurrentValue;
        }

        public virtual async Task<int> GetCountByUserAsync(Guid userId)
        {
            // Parsed as (CountingNotActive ?? false) ? null : true. When CountingNotActive is set,
            // null is passed instead of true as the active filter; otherwise, including when
            // Activation is absent, true is passed and only active devices are counted.
            bool? isActive = Options.Activation?.CountingNotActive ?? false ? null : true;
            var count = await _deviceRepository.GetCountAsync(
                userId: userId,
                isActive: isActive
                ).ConfigureAwait(false);
            return (int)count;
        }

        public virtual async Task<int> GetUserCountByDeviceAsync(string deviceId)
        {
            // Same active-filter rule as GetCountByUserAsync, but it counts the users holding the
            // given device id.
            bool? isActive = Options.Activation?.CountingNotActive ?? false ? null : true;
            var count = await _deviceRepository.GetCountAsync(
                  deviceId: deviceId,
                  isActive: isActive
                  ).ConfigureAwait(false);
            return (int)count;
        }

        public virtual Task<Device> FindAsync(Guid userId, string deviceId, bool? isActive = null)
        {
            return _deviceRepository.FindAsync(userId, deviceId, isActive);
        }

        public virtual Task<Device> GetAsync(Guid userId, string deviceId)
        {
            return _deviceRepository.GetAsync(userId, deviceId);
        }

        public virtual Task<Device> GetAsync(Guid id)
        {
            return _deviceRepository.GetAsync(id);
        }

        public virtual Task<List<Device>> GetByDeviceIdAsync(string deviceId)
        {
            return _deviceRepository.GetByDeviceIdAsync(deviceId);
        }

        /// <summary>
        /// Activation by user and device id, and by record id, all route to the repository's
        /// ActivateAsync with a flag; unlike SetMainAsync, no event is published.
        /// </summary>
        public virtual async Task ActivateAsync(Guid userId, string deviceId)
        {
            await _deviceRepository.ActivateAsync(userId, deviceId, true).ConfigureAwait(false);
        }

        public virtual async Task DeactivateAsync(Guid userId, string deviceId)
        {
            await _deviceRepository.ActivateAsync(userId, deviceId, false).ConfigureAwait(false);
        }

        public virtual async Task ActivateAsync(Guid id)
        {
            await _deviceRepository.ActivateAsync(id, true).ConfigureAwait(false);
        }

        public virtual async Task DeactivateAsync(Guid id)
        {
            await _deviceRepository.ActivateAsync(id, false).ConfigureAwait(false);
        }

        public virtual async Task<(Guid RequestId, string ConcurrencyStamp)> SetMainRequestAsync(Guid userId, Guid id)
        {
            // Passing true also requires the device to be the caller's current device, so the
            // request can only come from the device being promoted.
            var device = await GetDeviceAsync(userId, id, true).ConfigureAwait(false);
            if (!device.IsActive)
            {
                throw new DeviceIsNotActiveException(id);
            }
            if (device.IsMain)
            {
                throw new DeviceAlreadyMainException(id);
            }

            // A fresh request id per call is folded into the TOTP purpose, so a code sent for one
            // request does not validate another.
            var requestId = Guid.NewGuid();
            var deviceEto = ObjectMapper.Map<Device, DeviceEto>(device);
            // The caller must send the code back to SetMainAsync with the same requestId.
            await SendAsync(userId, requestId, deviceEto).ConfigureAwait(false);
            Logger.LogDebug("Device main chage request: userId: {userId}, requestId: {requestId}, device: {@device} ", userId, requestId, deviceEto);

            // The stamp is returned so the caller can hand it back to SetMainAsync, which applies
            // it to the reloaded device before saving.
            return (requestId, device.ConcurrencyStamp);
        }

        public virtual async Task SetMainAsync(Guid userId, Guid id, Guid requestId, string code, string concurrencyStamp = null)
        {
            // Reloads the device and rechecks ownership and the current-device match;
            // SetMainAsync(Device) repeats the active and main checks.
            var device = await GetDeviceAsync(userId, id, true).ConfigureAwait(false);
            // The stamp is applied before validation and the save, so the update in
            // SetMainAsync(Device) carries the stamp the caller saw.
            device.SetConcurrencyStampIfNotNull(concurrencyStamp);
            // For example, when a static code is configured for the user's phone, any case variant
            // of that code passes and TOTP is not consulted.
            var result = await ValidateAsync(device, requestId, code).ConfigureAwait(false);
            if (!result)
            {
                throw new DeviceMainChangeInvalidCodeException(requestId, code);
            }
            await SetMainAsync(device).ConfigureAwait(false);
        }

        public virtual async Task SetMainAsync(Device device)
        {
            if (!device.IsActive)
            {
                throw new DeviceIsNotActiveException(device.Id);
            }
            if (device.IsMain)
            {
                throw new DeviceAlreadyMainException(device.Id);
            }

            // Example: the user has devices A (main), B and the target C. The list holds A and B,
            // A is remembered as oldMain and both get IsMain false; C is then added and all three
            // are saved in one UpdateManyAsync. If several were marked main, the last one seen
            // becomes oldMain.
            Device oldMain = null;
            device.IsMain = true;
            var devices = await _deviceRepository.GetListByUserAsync(device.UserId, null, new[] { device.Id }).ConfigureAwait(false);
            foreach (var d in devices)
            {
                if (d.IsMain)
                {
                    oldMain = d;
                }
                d.IsMain = false;
            }

            // C is added after the loop so the loop cannot clear its new flag, and it is saved in
            // the same batch.
            devices.Add(device);

            await _deviceRepository.UpdateManyAsync(devices).ConfigureAwait(false);

            var etoNew = _entityToEtoMapper.Map(device) as DeviceEto;
            // OldDevice is null when the user had no main device before.
            var etoOld = oldMain == null ? null : _entityToEtoMapper.Map(oldMain) as DeviceEto;
            await _distributedEventBus.PublishAsync(
                new UserMainDeviceChangedEto
                {
                    UserId = device.UserId,
                    TenantId = device.TenantId,
                    Device = etoNew,
                    OldDevice = etoOld
                },
                true
                ).ConfigureAwait(false);
        }

        public virtual Task<Device> CreateAsync(Guid userId, DeviceInfo info, bool isActive)
        {
            // Unpacks DeviceInfo into the full overload; a null OtherInfo or ApnToken keeps the
            // stored value when the device already exists.
            return CreateAsync(userId,
                info.Id,
                info.Name,
                info.Os,
                info.Model,
                info.Type,
                isActive,
                info.OtherInfo,
                info.ApnToken);
        }

        public virtual async Task<Device> CreateAsync(Guid userId, string deviceId, string name, string os, string model, DeviceType type, bool isActive, string otherInfo, string apnToken)
        {
            // Length bounds are given as max then min: device id 10 to 512, name and os 1 to 64,
            // model 1 to 128. Whitespace-only values are rejected before lengths are checked.
            Check.NotNullOrWhiteSpace(deviceId, nameof(deviceId));
            Check.Length(deviceId, nameof(deviceId), 512, 10);
            Check.NotNullOrWhiteSpace(name, nameof(name));
            Check.Length(name, nameof(name), 64, 1);
            Check.NotNullOrWhiteSpace(os, nameof(os));
            Check.Length(os, nameof(os), 64, 1);
            Check.NotNullOrWhiteSpace(model, nameof(model));
            Check.Length(model, nameof(model), 128, 1);
            Check.NotNull(type, nameof(type));

            // Upsert keyed by user and device id. An existing pair is updated in place, including
            // its active flag, so one device id maps to at most one record per user through this
            // path.
            var device = await _deviceRepository.FindAsync(x => x.UserId == userId && x.DeviceId == deviceId).ConfigureAwait(false);
            if (device != null)
            {
                UpdateDevice(device, name, os, model, type, isActive, otherInfo ?? device.OtherInfo, apnToken ?? device.ApnToken);
                return await _deviceRepository.UpdateAsync(device).ConfigureAwait(false);
            }

            // On insert, a null otherInfo or apnToken is stored as null because there is no prior
            // value to keep.
            device = new Device(GuidGenerator.Create(), userId, deviceId, name, os, model, type, isActive, otherInfo, apnToken);
            return await _deviceRepository.InsertAsync(device).ConfigureAwait(false);
        }

        public virtual async Task<Device> UpdateAsync(Guid id, string name, string os, string model, DeviceType type, bool isActive, string otherInfo, string apnToken, string concurrencyStamp = null)
        {
            Check.NotNullOrWhiteSpace(name, nameof(name));
            Check.Length(name, nameof(name), 64, 1);
            Check.NotNullOrWhiteSpace(os, nameof(os));
            Check.Length(os, nameof(os), 64, 1);
            Check.NotNullOrWhiteSpace(model, nameof(model));
            Check.Length(model, nameof(model), 128, 1);
            Check.NotNull(type, nameof(type));

            // Unlike CreateAsync, the device id cannot change here and no record is created when
            // the id is unknown.
            var device = await _deviceRepository.GetAsync(id, true).ConfigureAwait(false);
            UpdateDevice(device, name, os, model, type, isActive, otherInfo ?? device.OtherInfo, apnToken ?? device.ApnToken);
            // The caller's stamp is set after the field changes and before UpdateAsync, so the
            // save carries it.
            device.SetConcurrencyStampIfNotNull(concurrencyStamp);
            return await _deviceRepository.UpdateAsync(device).ConfigureAwait(false);
        }

        /// <summary>
        /// Overwrites every field. Callers resolve the rule that null keeps the old otherInfo and
        /// apnToken before calling.
        /// </summary>
        private void UpdateDevice(Device device, string name, string os, string model, DeviceType type, bool isActive, string otherInfo, string apnToken)
        {
            device.Name = name;
            device.Os = os;
            device.Model = model;
            device.Type = type;
            device.IsActive = isActive;
            device.OtherInfo = otherInfo;
            device.ApnToken = apnToken;
        }

        /// <summary>
        /// The predicate picks the devices to keep active; a null predicate deactivates all of the
        /// user's active devices.
        /// </summary>
        public virtual async Task DeactivateAllExceptAsync(Guid userId, Func<Device, bool> predicate = null)
        {
            var devices = await _deviceRepository.GetListByUserAsync(
                userId,
                isActive: true
                ).ConfigureAwait(false);
            // WhereIf applies the negated predicate only when one is given. Example: with
            // predicate d => d.Id == currentId, every other active device is switched off.
            foreach (var device in devices.WhereIf(predicate != null, x => !predicate(x)))
            {
                device.IsActive = false;
            }
            // The whole loaded list is saved, including kept devices whose state did not change,
            // and autoSave asks the repository to save changes at once.
            await _deviceRepository.UpdateManyAsync(devices, autoSave: true).ConfigureAwait(false);
        }

        protected virtual async Task<Device> GetDeviceAsync(Guid userId, Guid id, bool checkCurrentDevice)
        {
            var device = await _deviceRepository.GetAsync(id).ConfigureAwait(false);
            // A device belonging to another user is reported as not found rather than as
            // forbidden.
            if (device.UserId != userId)
            {
                throw new EntityNotFoundException(typeof(Device), id);
            }
            // Compared against the id of the caller's current device only when the flag asks for
            // it.
            if (checkCurrentDevice && CurrentDevice.Id != id)
            {
                throw new DeviceInvalidCurrentDeviceException(id);
            }
            return device;
        }

        protected virtual async Task<bool> ValidateAsync(Device device, Guid requestId, string code)
        {
            // A static code configured for the user's phone number overrides TOTP and is matched
            // case-insensitively under the invariant culture.
            var (_, savedCode) = await GetUserStaticOtpAsync(device.UserId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(savedCode))
            {
                return code.Equals(savedCode, StringComparison.InvariantCultureIgnoreCase);
            }
            // The purpose must equal the one SendAsync built from the mapped eto's Id and the same
            // request id.
            return await TotpManager.ValidateAsync(GetPurposeName(device.Id, requestId), code).ConfigureAwait(false);
        }

        protected virtual async Task<string> SendAsync(Guid userId, Guid requestId, DeviceEto device)
        {
            // With a static code, no SMS is sent and that code is returned; SetMainRequestAsync
            // discards the result either way.
            var (user, savedCode) = await GetUserStaticOtpAsync(userId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(savedCode))
            {
                return savedCode;
            }
            var parameters = new Dictionary<string, object> {
                { "device", device },
            };
            // Otherwise the code goes by SMS to the user's phone, with lifespan and message
            // template from the MainDevice options. The device eto is exposed to the template
            // under the key device.
            return await TotpManager.SendAsync(
                        target: user.PhoneNumber,
                        channel: TotpChannel.Sms,
                        purpose: GetPurposeName(device.Id, requestId),
                        lifespan: Options.MainDevice.Lifespan,
                        messageTemplate: Options.MainDevice.CodeTemplate,
                        messageParameters: parameters
                    ).ConfigureAwait(false);
        }

        protected virtual async Task<(IdentityUser, string)> GetUserStaticOtpAsync(Guid userId)
        {
            var user = await UserManager.GetByIdAsync(userId).ConfigureAwait(false);
            // The null phone check avoids looking up a null key. The ?. with == true treats an
            // absent StaticOtp map as no match.
            if (user.PhoneNumber != null && Options.MainDevice.StaticOtp?.TryGetValue(user.PhoneNumber, out string savedCode) == true)
            {
                return (user, savedCode);
            }
            return (user, null);
        }

        protected virtual string GetPurposeName(Guid deviceId, Guid requestId)
        {
            // Example: deviceId d and requestId r give DeviceDeviceMainChange;d;r, so each purpose
            // is distinct per device and request pair.
            return "DeviceDeviceMainChange" + ";" + deviceId + ";" + requestId;
        }
    }
}
