namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD // internal SDK currently does not support protected sectors so hide this class
    public 
#endif
    class MifareSectorKeys
    {
        /// <summary>
        /// Gets or sets the sector Id.
        /// </summary>
        public byte SectorId
        {
            get;
            set;
        }

        /// <summary>
        /// get or set the sector key.
        /// </summary>
        public byte[] SectorKey
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Zalmetix.RTP.Native.MifareSectorKeys"/> class.
        /// </summary>
        /// <param name="sectorId">Sector id.</param>
        /// <param name="sectorKey">Sector key.</param>
        public MifareSectorKeys(byte sectorId, byte[] sectorKey)
        {
            this.SectorId = sectorId;
            this.SectorKey = sectorKey;
        }
    }
}
