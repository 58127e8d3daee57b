using LiteDB;

namespace TunnelClient.Entity.LiteDb
{
    /// <summary>
    /// A row of the TunnelConfiguration collection: one profile's payload as the management server sent it.
    /// </summary>
    public class TunnelConfigurationEntity
    {
        [BsonId]
        public string ProfileUuid { get; set; }
        public string DeviceUdid { get; set; }
        public string TunnelConfigJson { get; set; }

        public override string ToString()
        {
            return string.Format("ProfileUuid: {0}, DeviceUdid: {1}, TunnelConfigJson: {2}", ProfileUuid, DeviceUdid, TunnelConfigJson);
        }
    }
}

namespace TunnelClient.Entity.LiteDB
{
    /// <summary>
    /// A row of the ProfileEndpointDetails collection: the name a profile is shown under.
    /// </summary>
    public class ProfileEndpointDetailsEntity
    {
        [BsonId]
        public string ProfileUuid { get; set; }
        public string FriendlyName { get; set; }

        public override string ToString()
        {
            return string.Format("ProfileUuid: {0}, FriendlyName: {1}", ProfileUuid, FriendlyName);
        }
    }

    /// <summary>
    /// A row of the LookupConfigurationSettings collection, such as the active profile of the user or the device.
    /// </summary>
    public class LookupConfigurationEntity
    {
        [BsonId]
        public string Key { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return string.Format("Key: {0}, Value: {1}", Key, Value);
        }
    }
}

namespace Enrollment.Entity
{
    /// <summary>
    /// The row of the EnrollmentSettings collection: the enrolled device and its user.
    /// </summary>
    public class SimpleEnrollmentEntityResponseExt
    {
        [BsonId]
        public string DeviceUdid { get; set; }
        public string UserName { get; set; }

        public override string ToString()
        {
            return string.Format("DeviceUdid: {0}, UserName: {1}", DeviceUdid, UserName);
        }
    }
}
