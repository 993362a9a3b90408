/*
 * Pairs a configuration key with a getter returning its value as a string and an optional setter
 * that takes a new value and returns a ConfigurationStatus.
 */
using System;

using Newtonsoft.Json;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class ConfigSettingAccessor
    {
        public string Key { get; set; }
        /// <summary>
        /// A setting is read-only exactly when no setter was assigned.
        /// </summary>
        public bool IsReadOnly => Setter == null;
        public Func<string> Getter { get; set; }
        public Func<string, ConfigurationStatus> Setter { get; set; }
    }
}
