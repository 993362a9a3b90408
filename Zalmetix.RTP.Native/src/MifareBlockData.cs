namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD // internal SDK currently does not support protected sectors so hide this class
    public 
#endif
    class MifareBlockData
    {
        /// <summary>
        /// Gets or sets the block number.
        /// </summary>
        public byte BlockNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or set the block data.
        /// </summary>
        public byte[] BlockData
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Zalmetix.RTP.Native.MifareBlockData"/> class.
        /// </summary>
        /// <param name="blockNumber">Block number.</param>
        /// <param name="blockData">Block data.</param>
        public MifareBlockData(byte blockNumber, byte[] blockData)
        {
            this.BlockNumber = blockNumber;
            this.BlockData = blockData;
        }
    }
}
