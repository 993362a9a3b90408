/*
 * Builds a help label whose text is formatted for a culture each time it is requested. The
 * placeholders {0} to {3} take, in order, the support contact, the app download address, the first
 * EVSE's code and the SMS number. With no getFormat, or a null format, the text is null.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter
{
  internal static class ScreenMessagesHelper
  {
    public static Label CreateHelpLabel(Func<Culture, string> getFormat)
    {
      var settings = GuiSettingsProvider.Settings;
      return new Label
      {
        GetText = x =>
        {
          var format = getFormat?.Invoke(x);
          if (format != null) {
            return string.Format(format, 
              settings.Authorization.SupportContact,
              settings.Authorization.Login.AppDownloadUrl,
              ((List<EvseSettings>)settings.Evses)[0].EvseCode,
              settings.Authorization.Login.SmsNumber);
          }
          return null;
        }
      };
    }
  }
}
