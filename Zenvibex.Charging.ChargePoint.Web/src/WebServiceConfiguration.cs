/*
 * Configuration that selects the web service handler. It carries the charge point settings and
 * service core that the factory passes to that handler.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Web
{
  public class WebServiceConfiguration: IRequestHandlerConfiguration
  {
    public RequestHandlerType HandlerType => RequestHandlerType.WebService;

    public ChargePointSettings ChargePointSettings { get; }
    public IChargePointServiceCore ChargePointServiceCore { get; }

    public WebServiceConfiguration(ChargePointSettings chargePointSettings, IChargePointServiceCore chargePointServiceCore)
    {
      ChargePointSettings = chargePointSettings;
      ChargePointServiceCore = chargePointServiceCore;
    }
  }
}
