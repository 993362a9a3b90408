using System;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD 
    public
#endif
    class BuzzerPattern
    {
        private UInt32 frequency;
        private UInt32 duration;

        public BuzzerPattern(uint frequency, uint duration)
        {
            this.frequency = frequency;
            this.duration = duration;
        }

        public UInt32 Frequency { get { return frequency; } }

        public UInt32 Duration { get { return duration; } }
    }

#if PUBLICBUILD
    public
#endif
    class LedPattern
    {
        private UInt32 pattern;
        private UInt32 duration;

        public LedPattern(uint pattern, uint duration)
        {
            this.pattern = pattern;
            this.duration = duration;
        }

        public UInt32 Pattern { get { return pattern; } }

        public UInt32 Duration { get { return duration; } }
    }
}
