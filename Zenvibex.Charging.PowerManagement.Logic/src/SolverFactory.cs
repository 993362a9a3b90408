/*
 * Builds a solver for the solver type fixed at construction, so each successful Create call on one
 * factory yields a new solver of the same kind.
 */
using System;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    internal class SolverFactory
    {
        /// <summary>
        /// Readonly, so a factory cannot switch solver kinds after construction.
        /// </summary>
        private readonly SolverType _type;

        /// <summary>
        /// The type is not checked here; an unlisted value fails only when Create runs.
        /// </summary>
        public SolverFactory(SolverType type)
        {
            _type = type;
        }

        /// <summary>
        /// Returns a new solver on each call; an unknown solver type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Solver Create()
        {
            switch (_type)
            {
                case SolverType.LpSolve:
                    return new LpSolveSolver();
                case SolverType.Glpk:
                    return new GlpkSolver();
                case SolverType.GlpkWrapper:
                    return new GlpkWrapperSolver();
                case SolverType.CoinOrCbc:
                    return new CoinOrCbcSolver();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
