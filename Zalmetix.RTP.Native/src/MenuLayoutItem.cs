namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
    class MenuLayoutItem
    {
        public byte Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
        
        public MenuLayoutItem(byte id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
