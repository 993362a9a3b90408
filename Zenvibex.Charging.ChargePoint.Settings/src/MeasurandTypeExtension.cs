/*
 * Adds two helpers on MeasurandType: a check that separates the cluster and building measurands by
 * their enum value, and a mapping from each value to a dot-separated name. The name mapping is an
 * explicit switch, not a transform of the enum identifier, so each new member needs its own case.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public static class MeasurandTypeExtension
	{

		/// <summary>
		/// Compares underlying enum values, so a member counts only if its value is at or above
		/// Cluster_Power_Active_Total. Where a new member is placed or numbered in the enum decides
		/// whether it is included.
		/// </summary>
		public static bool IsFromPM(this MeasurandType mt)
		{
			return mt >= MeasurandType.Cluster_Power_Active_Total;
		}

		/// <summary>
		/// Each case returns the member name with underscores turned into dots. For example,
		/// Power_Active_L1 gives "Power.Active.L1" and Cluster_Current_L2 gives
		/// "Cluster.Current.L2". The strings must be kept in step with the enum by hand.
		/// </summary>
		public static string ToString(this MeasurandType mt)
		{
			string output;
			switch (mt)
			{
				case MeasurandType.Current_L1:
					output = "Current.L1";
					break;
				case MeasurandType.Current_L2:
					output = "Current.L2";
					break;
				case MeasurandType.Current_L3:
					output = "Current.L3";
					break;
				case MeasurandType.Current_Offered:
					output = "Current.Offered";
					break;
				case MeasurandType.Energy_Active_Import_Register:
					output = "Energy.Active.Import.Register";
					break;
				case MeasurandType.Frequency:
					output = "Frequency";
					break;
				case MeasurandType.Power_Active_Total:
					output = "Power.Active.Total";
					break;
				case MeasurandType.Power_Active_L1:
					output = "Power.Active.L1";
					break;
				case MeasurandType.Power_Active_L2:
					output = "Power.Active.L2";
					break;
				case MeasurandType.Power_Active_L3:
					output = "Power.Active.L3";
					break;
				case MeasurandType.Power_Factor:
					output = "Power.Factor";
					break;
				case MeasurandType.Temperature:
					output = "Temperature";
					break;
				case MeasurandType.Voltage_L1:
					output = "Voltage.L1";
					break;
				case MeasurandType.Voltage_L2:
					output = "Voltage.L2";
					break;
				case MeasurandType.Voltage_L3:
					output = "Voltage.L3";
					break;
				case MeasurandType.Cluster_Power_Active_Total:
					output = "Cluster.Power.Active.Total";
					break;
				case MeasurandType.Cluster_Power_Active_L1:
					output = "Cluster.Power.Active.L1";
					break;
				case MeasurandType.Cluster_Power_Active_L2:
					output = "Cluster.Power.Active.L2";
					break;
				case MeasurandType.Cluster_Power_Active_L3:
					output = "Cluster.Power.Active.L3";
					break;
				case MeasurandType.Cluster_Current_L1:
					output = "Cluster.Current.L1";
					break;
				case MeasurandType.Cluster_Current_L2:
					output = "Cluster.Current.L2";
					break;
				case MeasurandType.Cluster_Current_L3:
					output = "Cluster.Current.L3";
					break;
				case MeasurandType.Building_Power_Active_Total:
					output = "Building.Power.Active.Total";
					break;
				case MeasurandType.Building_Power_Active_L1:
					output = "Building.Power.Active.L1";
					break;
				case MeasurandType.Building_Power_Active_L2:
					output = "Building.Power.Active.L2";
					break;
				case MeasurandType.Building_Power_Active_L3:
					output = "Building.Power.Active.L3";
					break;
				case MeasurandType.Building_Current_L1:
					output = "Building.Current.L1";
					break;
				case MeasurandType.Building_Current_L2:
					output = "Building.Current.L2";
					break;
				case MeasurandType.Building_Current_L3:
					output = "Building.Current.L3";
					break;
				// Any value with no case, such as a new member or an integer cast to
				// MeasurandType, throws ArgumentOutOfRangeException naming the parameter instead
				// of returning a fallback string.
				default:
					throw new ArgumentOutOfRangeException(nameof(mt));
			}

			return output;

		}

	}
}
