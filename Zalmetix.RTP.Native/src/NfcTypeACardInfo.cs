namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public 
#endif
	class NfcTypeACardInfo : NfcCardInfo
    {
        public byte Sak
        {
            get;
            set;
        }

        public byte[] Atq
        {
            get;
            set;
        }

        public byte[] Uid
        {
            get;
            set;
        }

        public byte[] Ats
        {
            get;
            set;
        }

        public bool IsoCompliant
        {
            get;
            set;
        }

        public NfcTypeACardInfo( NfcCardType cardType, byte sak, byte[] atq, byte[] uid, byte[] ats, bool isoCompliant ) : base( cardType ) 
        {
            this.Sak = sak;
            this.Atq = atq;
            this.Uid = uid;
            this.Ats = ats;
            this.IsoCompliant = isoCompliant;
        }
	}
}
