namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// The kind of frame: a command to the terminal, its response message, or an event the
    /// terminal sends on its own.
    /// </summary>
    public enum MsgType
    {
        COMMAND,
        MESSAGE,
        EVENT,
    }
}
