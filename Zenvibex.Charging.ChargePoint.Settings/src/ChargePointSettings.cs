/*
 * Root settings object that aggregates fifteen sections, each initialised to a fresh default
 * instance so none is null after construction. ChargePointSettingsManager replaces every section
 * with what it reads from the settings directory and saves sections one by one. Authorization here
 * uses the parameterless constructor, so its identification list starts empty unless it is built
 * from a model.
 */
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class ChargePointSettings
    {
        public OperatorsSettings Operators { get; set; } = new OperatorsSettings();

        public DalSettings Dal { get; set; } = new DalSettings();

        public WebSettings Web { get; set; } = new WebSettings();

        public CentralSystemCommunicationSettings CentralSystem { get; set; } = new CentralSystemCommunicationSettings();

        public PowerManagementSettings PowerManagement { get; set; } = new PowerManagementSettings();

        public SmartHomeSettings SmartHome { get; set; } = new SmartHomeSettings();

        public NetworkSettings Network { get; set; } = new NetworkSettings();

        public EvsesSettings Evses { get; set; } = new EvsesSettings();

		public AuthorizationSettings Authorization { get; set; } = new AuthorizationSettings();

        public ReservationSettings Reservation { get; set; } = new ReservationSettings();

        public SessionSettings Session { get; set; } = new SessionSettings();

        public GuiSettings Gui { get; set; } = new GuiSettings();

        public TimeSettings Time { get; set; } = new TimeSettings();

        public AuxiliarySettings Aux { get; set; } = new AuxiliarySettings();

        public PaymentSettings Payment { get; set; } = new PaymentSettings();
    }
}
