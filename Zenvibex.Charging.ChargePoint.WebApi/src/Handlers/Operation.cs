/*
 * Turns operator requests on a connector into work for the charge point's event thread. Most
 * handlers read connectorId and other values from the query, answer a distinct error code when one
 * is missing or unparsable, then enqueue a task and wait up to WaitForEventThreadMs for its
 * result. Departure time changes are enqueued without waiting, and the leakage test calls the
 * connectors driver directly on the request thread.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Operator commands to the EVSEs, passed to the event thread through the internal event
    /// queue; a task not done within 5 s counts as failed.
    /// </summary>
    internal class Operation : RequestHandler
    {
        /// <summary>
        /// Shared wait for every awaited task; once it runs out the request answers 1905 without
        /// knowing whether the task later runs.
        /// </summary>
        private const int WaitForEventThreadMs = 5000;

        public HttpResponse PostStopCharging(HttpRequest request, Query query)
        {
            var connectorId = query.AsInt("connectorId");
            if (!connectorId.HasValue)
            {
                return BuildErrorResponse(1901, "Missing connectorId");
            }
            // The using block disposes the task once RunTask returns, whether the task finished or
            // the wait timed out.
            using (var task = new StopChargingTask(connectorId.Value, null, ChargingSessionStopReason.OperatorIntervention))
            {
                return RunTask(task);
            }
        }

        public HttpResponse PostChangeChargingMode(HttpRequest request, Query query)
        {
            // An unknown connectorId also gives null here, so it is reported the same way as a
            // missing one, with 1902.
            var evse = GetEvse(query);
            var mode = query.As<ChargingMode>("chargingMode");
            if (evse == null || !mode.HasValue)
            {
                return BuildErrorResponse(1902, "Missing connectorId or chargingMode");
            }
            var departureTime = query.AsDateTime("departureTime");
            var parameters = new ChangeChargingModeParameters
            {
                EvseId = evse.EvseId,
                ChargingMode = mode.Value,
                DepartureTime = departureTime.HasValue ? departureTime.Value : (DateTime?)null
            };
            using (var task = new ChangeChargingModeTask(parameters))
            {
                return RunTask(task);
            }
        }

        public HttpResponse PostChangeDepartureTime(HttpRequest request, Query query)
        {
            var connectorId = query.AsInt("connectorId");
            var departureTime = query.AsDateTime("departureTime");
            if (!connectorId.HasValue || !departureTime.HasValue)
            {
                return BuildErrorResponse(1903, "Missing connectorId or departureTime");
            }
            // Fire and forget: success only means the event was queued. The time is converted to
            // UTC first, so a value read as local time, for example 10:00 at UTC+2, is sent as
            // 08:00 UTC.
            InternalEventQueueAccessProvider.Get().Enqueue(new DepartureTimeChangedInternalEvent(connectorId.Value, null, departureTime.Value.ToUniversalTime()));
            return BuildSuccessResponse(0);
        }

        /// <summary>
        /// "type" is Operative, Inoperative or InoperativeUntilRestart for "connectorId".
        /// </summary>
        public HttpResponse PostChangeAvailability(HttpRequest request, Query query)
        {
            var connectorId = query.AsInt("connectorId");
            var type = query.As<AvailabilityType>("type");
            if (!connectorId.HasValue || !type.HasValue)
            {
                return BuildErrorResponse(1904, "Missing connectorId or type");
            }
            // Waits the same way as RunTask but inline, because this task's result is a status
            // object rather than a bool; its AvailabilityStatus is returned as the "status" value.
            using (var task = new ChangeAvailabilityTask(new ChangeAvailabilityParams(connectorId.Value, type.Value)))
            {
                InternalEventQueueAccessProvider.Get().Enqueue(task);
                if (!task.WaitForTaskToComplete(WaitForEventThreadMs))
                {
                    return BuildErrorResponse(1905, "Event thread did not answer");
                }
                return BuildSuccessResponse(0, "status", task.Result.AvailabilityStatus.ToString());
            }
        }

        /// <summary>
        /// Tests the leakage device of "connectorId".
        /// </summary>
        public HttpResponse TestBender(HttpRequest request, Query query)
        {
            var connectorId = query.AsInt("connectorId");
            if (!connectorId.HasValue)
            {
                return BuildErrorResponse(1901, "Missing connectorId");
            }
            // Runs synchronously on the request thread, so the request lasts as long as the
            // driver's test.
            return DriverProvider.Instance.ConnectorsController.TestBender(connectorId.Value)
                ? BuildSuccessResponse(0)
                : BuildErrorResponse(1906, "Leakage test failed");
        }

        private static EvseSettings GetEvse(Query query)
        {
            var connectorId = query.AsInt("connectorId");
            return connectorId.HasValue ? ChargePointSettingsProvider.Settings.Evses.GetEvseByConnectorId(connectorId.Value) : null;
        }

        /// <summary>
        /// Shared by tasks whose result is a bool: 1905 when the event thread does not finish
        /// within 5000 ms, 1907 when it finishes with false, success otherwise.
        /// </summary>
        private HttpResponse RunTask(TaskInternalEvent<bool> task)
        {
            InternalEventQueueAccessProvider.Get().Enqueue(task);
            if (!task.WaitForTaskToComplete(WaitForEventThreadMs))
            {
                return BuildErrorResponse(1905, "Event thread did not answer");
            }
            return task.Result ? BuildSuccessResponse(0) : BuildErrorResponse(1907, "Refused by the charge point");
        }
    }
}
