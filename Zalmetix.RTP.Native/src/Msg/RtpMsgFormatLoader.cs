using System.Collections.Generic;

namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// The RTP message catalogue. The terminal maker's catalogue (the ids and field layout of each
    /// message) is not part of this source, so the default catalogue is empty: every message is
    /// unknown until definitions are given.
    /// </summary>
    public class RtpMsgFormatLoader : IMsgFormatLoader
    {
        private readonly Dictionary<string, MsgDefinition> _byName = new Dictionary<string, MsgDefinition>();
        private readonly Dictionary<(ushort, byte, MsgType), MsgDefinition> _byId = new Dictionary<(ushort, byte, MsgType), MsgDefinition>();

        public RtpMsgFormatLoader(params MsgDefinition[] definitions)
        {
            foreach (var d in definitions)
            {
                _byName[d.Name] = d;
                _byId[(d.AID, d.CommandID, d.Type)] = d;
            }
        }

        public MsgDefinition GetMsgDefinitionForMsgName(string msgName)
        {
            return _byName.TryGetValue(msgName, out var d) ? d : null;
        }

        public MsgDefinition GetMsgDefinitionForMsgId(ushort aid, byte commandId, MsgType type)
        {
            return _byId.TryGetValue((aid, commandId, type), out var d) ? d : null;
        }
    }
}
