/*
 * Builds the SOAP request handler that matches the central system's protocol setting. Only
 * OCPP1_6S is supported. For it, an OCPP 1.6 adapter is given the shared service core and then
 * wrapped in the OCPP 1.6 SOAP handler.
 */
using System;
using Zenvibex.Charging.ChargePoint.Comm.ChargePoint.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Settings;



namespace Zenvibex.Charging.ChargePoint.Comm.ChargePoint
{
    public static class ChargePointServiceSoapHanderFactory
    {
        public static IChargePointServiceSoapHandler Create(CentralSystemCommProtocolType centralSystemCommProtocol,
            IChargePointServiceCore chargePointServiceCore)
        {
            // The core is injected before the handler is created, so the adapter already has it
            // when the first request is forwarded. Any other protocol value throws
            // ArgumentOutOfRangeException.
            if (centralSystemCommProtocol == CentralSystemCommProtocolType.OCPP1_6S)
            {
                var ocpp16ChargePointServiceAdapter = new Ocpp16ChargePointServiceAdapter();
                ocpp16ChargePointServiceAdapter.InjectChargePointServiceCore(chargePointServiceCore);

                return new Ocpp16ChargePointServiceSoapHandler(ocpp16ChargePointServiceAdapter);
            }

            throw new ArgumentOutOfRangeException(nameof(centralSystemCommProtocol));
        }
    }
}
