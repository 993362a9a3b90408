namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// The message catalogue: finds a message format by name (to send) or by its header ids (on
    /// receipt). Returns null for a message it does not hold.
    /// </summary>
    public interface IMsgFormatLoader
    {
        MsgDefinition GetMsgDefinitionForMsgName(string msgName);
        MsgDefinition GetMsgDefinitionForMsgId(ushort aid, byte commandId, MsgType type);
    }
}
