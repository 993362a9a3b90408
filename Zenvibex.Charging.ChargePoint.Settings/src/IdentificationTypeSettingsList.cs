/*
 * A list of identification methods that can also be indexed by identification type.
 * EnsureGoodSettings brings a stored list up to date by appending defaults built from the model
 * for any missing types. It also enables Pin when no method is both installed and enabled, and
 * reports whether the list changed so the caller knows to save it.
 */
using Zenvibex.Charging.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class IdentificationTypeSettingsList : List<IdentificationTypeSettings>
	{
		/// <summary>
		/// The getter returns the first entry of that type or null; the setter replaces the first
		/// entry of that type or appends the value.
		/// </summary>
		public IdentificationTypeSettings this[IdentificationType type]
		{
			get
			{
				return this.FirstOrDefault(s => s.Type == type);
			}
			set
			{
				AddOrReplace(value);
			}
		}

		private void AddOrReplace(IdentificationTypeSettings item)
		{
			int replaceIndex = -1;

			for (int i = 0; i < Count; ++i)
				if (this[i].Type == item.Type)
				{
					replaceIndex = i;
					break;
				}

			if (replaceIndex < 0)
			{
				Add(item);
				return;
			}

			this[replaceIndex] = item;
		}
		/// <summary>
		/// Nfc and Vehicle15118 are never added, and BankCard only on a G6P. Pin is always among
		/// the added defaults, so the Pin lookup below finds an entry once missing types are in
		/// place.
		/// </summary>
		public bool EnsureGoodSettings(string model = null)
		{
			AuthorizationSettings defults = new AuthorizationSettings(model);
			bool isG6P = ChargePointModelProvider.Model == ChargePointModel.G6P;
			var sortedDefaultIdTypes = defults.Identifications.
				Where(x => !(x.Type == IdentificationType.Nfc || x.Type == IdentificationType.Vehicle15118)
					&& (x.Type != IdentificationType.BankCard || isG6P)).ToList();
			bool idsAdded = false;
			foreach (var defaultId in sortedDefaultIdTypes)
			{
				if (AddMissingIdentifications(defaultId))
					idsAdded = true;
			}

			if(!GetInstalledAndEnabled().Any())
			{
				this[IdentificationType.Pin].IsEnabled = true;
				idsAdded = true;
			}

			return idsAdded;
		}

		private bool AddMissingIdentifications(IdentificationTypeSettings id)
		{
			var currentId = this[id.Type];
			if (currentId != null)
				return false;

			// New entries go after the current highest order: with orders 0, 1 and 3 present, the
			// next gets 4, and an empty list starts at 1.
			var displayOrder = this.Count == 0 ? 1 :
			   this.Max(i => i.DisplayOrder) + 1;

			var identification = new IdentificationTypeSettings()
			{
				DisplayOrder = displayOrder,
				IsEnabled = id.IsEnabled,
				IsInstalled = id.IsInstalled,
				Type = id.Type
			};
			this.Add(identification);
			return true;
		}

		private IEnumerable<IdentificationTypeSettings> GetInstalledAndEnabled() => this.Where(i => i != null && i.IsEnabled && i.IsInstalled);
	}
}
