namespace Zenvibex.Charging.Common
{
	/// <summary>
	/// Charge point model. Values are numbered by declaration order, so reordering changes stored
	/// numeric values.
	/// </summary>
	public enum ChargePointModel
	{
		G7,
		G6P
	}
}
