namespace Zenvibex.Charging.Common
{
	/// <summary>
	/// Charge point model. Values are numbered by declaration order, so reordering changes stored
	/// numeric values.
	/// </summary>
	public enum ChargePointModel
	{
		G7,
		G6P,
		ACOnly,
		AIMT,
		CTAC,
		CTDC,
		TellebexMob,
		ThreePhase22KwCcs,
		Zenvibex_Dynasty,
		Zenvibex_Dynasty_Minus,

		// Other names of the two detected models: the single-connector Inch (G7) and the
		// two-EVSE Duo (G6+).
		G7p = G7,
		Inch = G7,
		Instinct = G7,
		Single = G7,
		SingleCharger = G7,
		G6p = G6P,
		Duo = G6P,
		MultiCharger = G6P
	}
}
