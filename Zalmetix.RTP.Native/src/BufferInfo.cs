namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD 
    public
#endif // PUBLICBUILD
    class BufferInfo
    {
        public uint AmountBuffered
        {
            get;
            set;
        }

        public uint NumberBuffered
        {
            get;
            set;
        }

        public uint AmountFailed
        {
            get;
            set;
        }

        public uint NumberFailed
        {
            get;
            set;
        }

        public uint AmountSucceeded
        {
            get;
            set;
        }

        public uint NumberSucceeded
        {
            get;
            set;
        }
    }
}
