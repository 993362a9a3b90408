/*
 * Solver choices; values are implicit, numbered 0 to 3 in declaration order.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
public enum SolverType
{
    LpSolve,
    Glpk,
    GlpkWrapper,
    CoinOrCbc,
}
}
