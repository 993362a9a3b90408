namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
    class TokenInfo
    {

        public byte[] uid
        {
            get;
            set;
        }

        public byte[] token
        {
            get;
            set;
        }

        public byte[] extra
        {
            get;
            set;
        }
        
    }
}
