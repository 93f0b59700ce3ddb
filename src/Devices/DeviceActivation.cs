/*
 * Records a request to activate a device for a user, copying the device's details into its own
 * fields and extra properties. The constructor copies the device through SetDevice, stores the
 * reference id and user, then moves the status to Pending. From Pending, SetAccepted or
 * SetRejected can move it out once, and any later transition throws. GetDevice rebuilds a device
 * description from the stored copy.
 */
using System;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class DeviceActivation : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public const string DevicePropertyName = "Device";

        public virtual Guid? TenantId { get; set; }
        public virtual Guid UserId { get; private set; }
        public virtual string DeviceId { get; private set; }
        public virtual string DeviceName { get; private set; }
        public virtual string DeviceOs { get; private set; }
        public virtual string DeviceModel { get; private set; }
        public virtual string DeviceOtherInfo { get; private set; }
        public virtual DeviceType DeviceType { get; private set; }
        public virtual string RefId { get; private set; }
        public virtual DeviceActivationStatus Status { get; private set; }

        public DeviceActivation()
        {
            
        }

        public DeviceActivation(Guid userId, string refId, DeviceInfo device)
        {
            Check.NotNull(device, nameof(device));
            
            SetDevice(device);
            RefId = Check.NotNullOrWhiteSpace(refId, nameof(refId)); 
            UserId = userId;
            SetPending();
        }
        
        /// <summary>
        /// Leaves the status untouched when it is already Pending, so a repeated call changes
        /// nothing.
        /// </summary>
        private void SetPending()
        {
            if (!IsPending())
            {
                Status = DeviceActivationStatus.Pending;
            }
        }

        /// <summary>
        /// Accepting works only from Pending. From Accepted or Rejected it throws with both the
        /// current and the requested status, so an activation cannot be accepted twice or after a
        /// rejection.
        /// </summary>
        public void SetAccepted()
        {
            if (IsPending())
            {
                Status = DeviceActivationStatus.Accepted;
            }
            else
            {
                throw new DeviceActivationInvalidStatusException(Status, DeviceActivationStatus.Accepted); 
            } 
        }

        /// <summary>
        /// Mirrors SetAccepted: a second rejection, or a rejection after acceptance, throws.
        /// </summary>
        public void SetRejected()
        {
            if (IsPending())
            {
                Status = DeviceActivationStatus.Rejected;
            }
            else
            {
                throw new DeviceActivationInvalidStatusException(Status, DeviceActivationStatus.Rejected); 
            }
        }

        public bool IsPending()
        {
            return Status == DeviceActivationStatus.Pending;
        }

        public bool IsAccepted()
        {
            return Status == DeviceActivationStatus.Accepted;
        }

        public DeviceInfo GetDevice()
        {
            return GenerateDevice();
        }
        
        /// <summary>
        /// Builds a new DeviceInfo on each call from the stored fields. The ApnToken and the extra
        /// properties written by SetDevice are not put on the returned object.
        /// </summary>
        private DeviceInfo GenerateDevice()
        {
            var info = new DeviceInfo
            {
                Id = DeviceId,
                Name = DeviceName,
                Os = DeviceOs,
                Model = DeviceModel,
                OtherInfo = DeviceOtherInfo,
                Type = DeviceType,
            };

            return info;
        }
        
        protected void SetDevice(DeviceInfo device)
        {
            Check.NotNull(device, nameof(device));
            
            // Id, Name, Os and Model must be non-blank. A failure throws partway through, after
            // the earlier fields have already been assigned.
            DeviceId = Check.NotNullOrWhiteSpace(device.Id, nameof(device.Id));
            DeviceName = Check.NotNullOrWhiteSpace(device.Name, nameof(device.Name));
            DeviceOs = Check.NotNullOrWhiteSpace(device.Os, nameof(device.Os));
            DeviceModel = Check.NotNullOrWhiteSpace(device.Model, nameof(device.Model));
            DeviceOtherInfo = device.OtherInfo;
            DeviceType = device.Type;

            // A blank token is skipped, so no ApnToken extra property is written for it.
            if (!string.IsNullOrWhiteSpace(device.ApnToken))
            {
                this.SetProperty(nameof(device.ApnToken), device.ApnToken);
            }
            
            // This loop runs after the token is stored, so an ApnToken entry in the device's extra
            // properties replaces the value just set.
            foreach (var keyValue in device.ExtraProperties)
            {
                ExtraProperties[keyValue.Key] = keyValue.Value;
            }
        }
    }
}
