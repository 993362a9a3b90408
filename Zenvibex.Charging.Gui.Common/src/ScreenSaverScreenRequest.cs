namespace Zenvibex.Charging.Gui.Common
{
    /// <summary>
    /// Request sent by the idle screen; EvseId selects which charging point's state comes back.
    /// </summary>
    public class ScreenSaverScreenRequest
    {
        /// <summary>
        /// 1 or 2 depending on which EVSE the Screen Saver is requesting information about
        /// </summary>
        public int EvseId;
    }
}
