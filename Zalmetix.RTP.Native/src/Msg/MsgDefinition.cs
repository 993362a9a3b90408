namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// The format of one message: its name, application id, command id, frame type, the key it is
    /// encrypted with (0xF: none) and its body fields in wire order.
    /// </summary>
    public class MsgDefinition
    {
        public MsgDefinition(string name, ushort aid, byte commandId, MsgType type, byte keyId, params MsgField[] fields)
        {
            Name = name;
            AID = aid;
            CommandID = commandId;
            Type = type;
            KeyID = keyId;
            Fields = fields;
        }

        public string Name { get; }
        public ushort AID { get; }
        public byte CommandID { get; }
        public MsgType Type { get; }
        public byte KeyID { get; }
        public MsgField[] Fields { get; }
    }
}
