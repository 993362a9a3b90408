namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// A named body field and the codec of its value.
    /// </summary>
    public class MsgField
    {
        public MsgField(string name, FieldDecoder decoder)
        {
            Name = name;
            Decoder = decoder;
        }

        public string Name { get; }
        public FieldDecoder Decoder { get; }
    }
}
