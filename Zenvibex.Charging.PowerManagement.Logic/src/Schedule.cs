/*
 * Holds an objective value and a two-dimensional array of currents.
 */
namespace Zenvibex.Charging.PowerManagement.Logic
{
    public class Schedule
    {
        public double Objective;
        public double[,] Currents;
    }
}
