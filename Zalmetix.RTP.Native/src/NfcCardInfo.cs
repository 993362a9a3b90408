namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
	abstract class NfcCardInfo
    {
        public NfcCardType CardType
        {
            get;
            set;
        }

        public NfcCardInfo( NfcCardType cardType )
        {
            this.CardType = cardType;
        }
	}
}
