using System;
using System.Collections.Generic;
using System.Linq;
using Enrollment.Entity;
using LiteDB;
using TunnelClient.Entity.LiteDb;
using TunnelClient.Entity.LiteDB;
using VPNCommon;

namespace TunnelClient.Storage.DBHelper
{
    /// <summary>
    /// The tunnel client's profile store, a LiteDB file whose path the device profile key gives. The file is
    /// opened for each call, which keeps it free for other writers in between.
    /// </summary>
    public class LiteDbHelper
    {
        public static LiteDbHelper Instance { get; } = new LiteDbHelper();

        private static T Query<T>(Func<LiteDatabase, T> query)
        {
            using (var db = new LiteDatabase(Configuration.GetInstance().GetLiteDbPath()))
            {
                return query(db);
            }
        }

        private static ILiteCollection<TunnelConfigurationEntity> TunnelConfigs(LiteDatabase db)
        {
            return db.GetCollection<TunnelConfigurationEntity>("TunnelConfiguration");
        }

        private static ILiteCollection<ProfileEndpointDetailsEntity> ProfileEndpointDetails(LiteDatabase db)
        {
            return db.GetCollection<ProfileEndpointDetailsEntity>("ProfileEndpointDetails");
        }

        private static ILiteCollection<LookupConfigurationEntity> LookupConfigurations(LiteDatabase db)
        {
            return db.GetCollection<LookupConfigurationEntity>("LookupConfigurationSettings");
        }

        private static string ActiveProfileKey(bool isUserProfile)
        {
            return isUserProfile ? "ActiveUserProfile" : "ActiveDeviceProfile";
        }

        /// <summary>
        /// The uuid of the active profile of the user or of the device, or null when none is set.
        /// </summary>
        public string GetActiveProfile(bool isUserProfile)
        {
            return Query(db => ActiveProfile(db, isUserProfile));
        }

        private static string ActiveProfile(LiteDatabase db, bool isUserProfile)
        {
            return LookupConfigurations(db).FindById(ActiveProfileKey(isUserProfile))?.Value;
        }

        public TunnelConfigurationEntity GetActiveTunnelConfigEntityByUserProfile(bool isUserProfile)
        {
            return Query(db =>
            {
                string profileUuid = ActiveProfile(db, isUserProfile);
                return profileUuid == null ? null : TunnelConfigs(db).FindById(profileUuid);
            });
        }

        /// <summary>
        /// Makes the profile active for the user or the device and binds it to this device. False when no
        /// profile has that uuid.
        /// </summary>
        public bool SaveActiveProfile(string profileUuid, bool isUserProfile, string deviceUdid)
        {
            return Query(db =>
            {
                TunnelConfigurationEntity profile = profileUuid == null ? null : TunnelConfigs(db).FindById(profileUuid);
                if (profile == null)
                {
                    return false;
                }
                profile.DeviceUdid = deviceUdid;
                TunnelConfigs(db).Update(profile);
                LookupConfigurations(db).Upsert(new LookupConfigurationEntity { Key = ActiveProfileKey(isUserProfile), Value = profileUuid });
                return true;
            });
        }

        public string GetProfileUuidByFriendlyName(string friendlyName)
        {
            return Query(db => ProfileEndpointDetails(db).FindOne(p => p.FriendlyName == friendlyName)?.ProfileUuid);
        }

        /// <summary>
        /// All friendly names, and the name of the profile active for whoever is logged in (null when none is).
        /// </summary>
        public Tuple<List<string>, string> GetAllProfileEndpointFriendlyNames()
        {
            bool isUserProfile = Util.IsUserLoggedIn();
            return Query(db =>
            {
                string activeProfile = ActiveProfile(db, isUserProfile);
                List<ProfileEndpointDetailsEntity> profiles = ProfileEndpointDetails(db).FindAll().ToList();
                return Tuple.Create(profiles.Select(p => p.FriendlyName).ToList(), profiles.FirstOrDefault(p => p.ProfileUuid == activeProfile)?.FriendlyName);
            });
        }

        public SimpleEnrollmentEntityResponseExt GetSimpleEnrollmentEntity()
        {
            return Query(db => db.GetCollection<SimpleEnrollmentEntityResponseExt>("EnrollmentSettings").FindAll().FirstOrDefault());
        }

        public List<TunnelConfigurationEntity> GetAllTunnelConfigs()
        {
            return Query(db => TunnelConfigs(db).FindAll().ToList());
        }

        public List<ProfileEndpointDetailsEntity> GetAllProfileEndpointDetails()
        {
            return Query(db => ProfileEndpointDetails(db).FindAll().ToList());
        }

        public List<LookupConfigurationEntity> GetAllLookupConfigurationEntities()
        {
            return Query(db => LookupConfigurations(db).FindAll().ToList());
        }
    }
}
