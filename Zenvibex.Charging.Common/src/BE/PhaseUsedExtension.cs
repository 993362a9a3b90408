
/*
 * Derives facts from a PhaseUsed value: how many phases it covers, a per-phase 0/1 mask as a
 * Phase3, the same count as a float factor, and the matching BackwardCompatiblePhaseUsed member.
 * The first three treat L123 and any other value not listed as all three phases.
 */
namespace Zenvibex.Charging.Common.BE
{
	public static class PhaseUsedExtension
	{
		public static NumberOfPhases NumberOfPhases(this PhaseUsed phase)
		{
			switch (phase)
			{
				case PhaseUsed.L1: return Zenvibex.Charging.Common.BE.NumberOfPhases.One;
				case PhaseUsed.L2: return Zenvibex.Charging.Common.BE.NumberOfPhases.One;
				case PhaseUsed.L3: return Zenvibex.Charging.Common.BE.NumberOfPhases.One;
				case PhaseUsed.L12: return Zenvibex.Charging.Common.BE.NumberOfPhases.Two;
				case PhaseUsed.L13: return Zenvibex.Charging.Common.BE.NumberOfPhases.Two;
				case PhaseUsed.L23: return Zenvibex.Charging.Common.BE.NumberOfPhases.Two;
				default: return Zenvibex.Charging.Common.BE.NumberOfPhases.Three;
			}
		}

		/// <summary>
		/// Multiplying a per-phase Phase3 by this mask zeroes the unused phases: for L13,
		/// (16,16,16) * (1,0,1) = (16,0,16).
		/// </summary>
		public static Phase3 Unit(this PhaseUsed phase)
		{
			switch (phase)
			{
				case PhaseUsed.L1: return new Phase3(1, 0, 0);
				case PhaseUsed.L2: return new Phase3(0, 1, 0);
				case PhaseUsed.L3: return new Phase3(0, 0, 1);
				case PhaseUsed.L12: return new Phase3(1, 1, 0);
				case PhaseUsed.L13: return new Phase3(1, 0, 1);
				case PhaseUsed.L23: return new Phase3(0, 1, 1);
				default: return new Phase3(1, 1, 1);
			}
		}

		/// <summary>
		/// Equals the sum of Unit for the same value, for example 2 for L23, so it can scale a
		/// per-phase figure to a total over the phases in use.
		/// </summary>
		public static float Factor(this PhaseUsed phase)
		{
			switch (phase)
			{
				case PhaseUsed.L1: return 1;
				case PhaseUsed.L2: return 1;
				case PhaseUsed.L3: return 1;
				case PhaseUsed.L12: return 2;
				case PhaseUsed.L13: return 2;
				case PhaseUsed.L23: return 2;
				default: return 3;
			}
		}

		/// <summary>
		/// Unlike the other mappings, a value not listed maps to Unknown rather than to all three
		/// phases; L123 has its own case.
		/// </summary>
		public static BackwardCompatiblePhaseUsed ToBackwardCompatiblePhaseUsed(this PhaseUsed phase)
		{
			switch (phase)
			{
				case PhaseUsed.L1: return BackwardCompatiblePhaseUsed.L1;
				case PhaseUsed.L2: return BackwardCompatiblePhaseUsed.L2;
				case PhaseUsed.L3: return BackwardCompatiblePhaseUsed.L3;
				case PhaseUsed.L12: return BackwardCompatiblePhaseUsed.L12;
				case PhaseUsed.L13: return BackwardCompatiblePhaseUsed.L13;
				case PhaseUsed.L23: return BackwardCompatiblePhaseUsed.L23;
				case PhaseUsed.L123: return BackwardCompatiblePhaseUsed.L123;
				default: return BackwardCompatiblePhaseUsed.Unknown;
			}
		}
	}
}
