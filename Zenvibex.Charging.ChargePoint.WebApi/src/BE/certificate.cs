/*
 * A plain holder for an X.509 certificate's subject, issuer, validity window, serial number and
 * thumbprint, kept as public fields with no logic of its own.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    public class certificate
    {
        public string subject;
        public string issuer;
        /// <summary>
        /// notBefore and notAfter bound the validity period, but nothing in this class checks them
        /// against the current time.
        /// </summary>
        public DateTime notBefore;
        public DateTime notAfter;
        public string serial;
        public string thumbprint;
    }
}
