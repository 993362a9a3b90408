/*
 * Declares storage for charging profiles, read as one whole list and saved as one list.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public interface IChargingProfilesRepository
    {
        List<ChargingProfile> GetProfiles();

        void SaveProfiles(List<ChargingProfile> profiles);
    }
}
