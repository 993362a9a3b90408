/*
 * Parameters for sending a local authorization list: a version number, the entries and the update
 * type. The entries are kept as the IEnumerable reference the caller passed in, so a lazy sequence
 * is enumerated again each time it is read.
 */
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SendLocalListParams
	{
		private int _listVersion;
		private IEnumerable<AuthorizationData> _localAuthorizationList;
		private UpdateType _updateType;

		public SendLocalListParams(int listVersion, IEnumerable<AuthorizationData> localAuthorizationList, UpdateType updateType)
		{
			_listVersion = listVersion;
			_localAuthorizationList = localAuthorizationList;
			_updateType = updateType;
		}

		public int ListVersion { get { return _listVersion; } }
		public IEnumerable<AuthorizationData> LocalAuthorizationList { get { return _localAuthorizationList; } }
		public UpdateType UpdateType { get { return _updateType; } }

	}
}
