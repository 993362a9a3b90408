namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public 
#endif
	class NfcTypeBCardInfo : NfcCardInfo
    {
        public byte Mbli
        {
            get;
            set;
        }

        public byte[] AtqB
        {
            get;
            set;
        }

        public byte[] Attrib
        {
            get;
            set;
        }

        public NfcTypeBCardInfo( NfcCardType cardType, byte mbli, byte[] atqB, byte[] attrib ) : base( cardType ) 
        {
            this.Mbli = mbli;
            this.AtqB = atqB;
            this.Attrib = attrib;
        }
	}
}
