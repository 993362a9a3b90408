/*
 * Maps between the Common.BE User model and this web-facing user shape.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class evUser
    {
        public long userId;
        public string firstName;
        public string lastName;
        public bool blocked;
        public bool vehicleSpecified;
        public int numberOfIdentifications;

        /// <summary>
        /// Copies only the id, the names and the blocked flag; vehicleSpecified and
        /// numberOfIdentifications stay at their defaults, false and 0. A null value throws.
        /// </summary>
        public static evUser FromModel(User value)
        {
            return new evUser
            {
                userId = value.UserId,
                firstName = value.FirstName,
                lastName = value.LastName,
                blocked = value.Blocked
            };
        }

        /// <summary>
        /// Carries back only the same four fields, so vehicleSpecified and numberOfIdentifications
        /// are not kept.
        /// </summary>
        public User ToModel()
        {
            return new User
            {
                UserId = userId,
                FirstName = firstName,
                LastName = lastName,
                Blocked = blocked
            };
        }
    }
}
