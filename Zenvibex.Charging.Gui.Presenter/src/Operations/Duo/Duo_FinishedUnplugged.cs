/*
 * Reuses the finished-session summary unchanged, including the card-payment QR and continue
 * behaviour, as a separate controller class.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Duo_FinishedUnplugged : Duo_FinishedPlugged
    {
        public Duo_FinishedUnplugged(ScreenControllerParams args)
            : base(args)
        {
        }
    }
}
