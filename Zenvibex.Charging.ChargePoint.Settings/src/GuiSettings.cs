/*
 * Settings classes and enums for the charger screen. GuiSettings holds scalar options with their
 * defaults and nests ChargingStatusSettings and SupportData, which a new instance creates up
 * front. Several enums give extra names to existing values, so those names parse to the same
 * number.
 */
using System;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    /// <summary>
    /// The charger's screen: languages (culture file names, the first is the default), flavour,
    /// timeouts and the texts shown for support.
    /// </summary>
    public class GuiSettings
    {
        /// <summary>
        /// A new instance lists a single culture, so the default language is en-GB until the array
        /// is replaced.
        /// </summary>
        public string[] Cultures { get; set; } = { "en-GB" };

        /// <summary>
        /// There is no initializer, so a new instance holds 0, which is SingleSocketPrivate.
        /// </summary>
        [RestartRequired]
        [EnumRange]
        public GuiFlavour GuiFlavour { get; set; }

        public string ChargePointFriendlyCode { get; set; } = "1";

        /// <summary>
        /// The default is 30 seconds here and 10 seconds for CommercialsTimeout.
        /// </summary>
        [TimeSpanRange(5, 600)]
        public TimeSpan ChargingModeTimeout { get; set; } = TimeSpan.FromSeconds(30);

        [TimeSpanRange(5, 600)]
        public TimeSpan CommercialsTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public bool EnableCommercials { get; set; }

        public bool EnableDisplayingPrices { get; set; }

        public bool EnableSettingDepartureTime { get; set; }

        /// <summary>
        /// Defaults to SteadyOn rather than the enum's zero value, Blinking.
        /// </summary>
        [EnumRange]
        public BacklightMode ScreenSaverBacklightMode { get; set; } = BacklightMode.SteadyOn;

        /// <summary>
        /// The default is one minute, that is 60 seconds.
        /// </summary>
        [TimeSpanRange(10, 3600)]
        public TimeSpan ScreenSaverTimeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// This is created with each GuiSettings, so code reading a fresh instance finds it
        /// non-null.
        /// </summary>
        public ChargingStatusSettings ChargingStatus { get; set; } = new ChargingStatusSettings();

        public SupportData SupportData { get; set; } = new SupportData();
    }

    /// <summary>
    /// Slide names shown while charging, for public and for private stations.
    /// </summary>
    public class ChargingStatusSettings
    {
        public string[] PublicSlides { get; set; } = { "ConsumedEnergy" };

        public string[] PrivateSlides { get; set; } = { "ConsumedEnergy" };
    }

    public class SupportData
    {
        public string PhoneNumber { get; set; } = "";

        public string Url { get; set; } = "";
    }

    public enum GuiFlavour
    {
        /// <summary>
        /// The default value (0) is SingleSocketPrivate.
        /// </summary>
        SingleSocketPrivate,
        SingleSocketPublic,
        DualSocket,
        Demo,
        Quarito,
        /// <summary>
        /// These three names all equal SingleSocketPublic, which is 1. Parsing any of them gives
        /// the same value, and formatting that value yields only one name.
        /// </summary>
        Public = SingleSocketPublic,
        PublicAuthorization = SingleSocketPublic,
        PUBLIC = SingleSocketPublic,
        ZenvibexQuarito = Quarito,
        Education = Demo
    }


    public enum ParkingSensorType
    {
        None, 
        BuiltInCamera, 
        CurrentLoopUnderParkingLot
    }

    public struct LocalisedTextItem
    {
        public string Culture;
        public string Text;
    }

    public struct PricingItem
    {
        public LocalisedTextItem[] Name;
        public string Unit;
        public decimal RateWithVAT;
    }
}
