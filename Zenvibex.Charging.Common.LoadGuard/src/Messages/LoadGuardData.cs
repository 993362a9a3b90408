/*
 * Plain mutable structs hold one generic value per L1, L2 and L3 field and differ only in their
 * extras: N, two totals, one total or none, while Energy pairs forward and reverse floats.
 */
namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public struct L123N<T>
    {
        public T L1;
        public T L2;
        public T L3;
        public T N;
    }
    public struct L123AV<T>
    {
        public T L1;
        public T L2;
        public T L3;
        public T TotalAritmetic;
        public T TotalVector;
    }
    public struct L123T<T>
    {
        public T L1;
        public T L2;
        public T L3;
        public T Total;
    }
    public struct L123<T>
    {
        public T L1;
        public T L2;
        public T L3;
    }
    public struct Energy
    {
        public float Forward;
        public float Reverse;
    }
}
