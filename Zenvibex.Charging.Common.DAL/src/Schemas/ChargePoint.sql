-- Init script of state/zenvibex/ChargePoint.db (022 DatabaseSettingsProvider, version 11).
-- SqlConnectionFactory runs it as one command; its one parameter is the database version.
-- The tables hold the columns that the 022 repositories and the upgrades 0 to 11 use, so a
-- database built here needs no upgrade.
BEGIN TRANSACTION;

CREATE TABLE version (
    `id` INTEGER PRIMARY KEY,
    `version` INTEGER NOT NULL
);
INSERT INTO version VALUES (1, ?);

CREATE TABLE user (
    `userId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `firstName` TEXT,
    `lastName` TEXT,
    `blocked` BOOLEAN NOT NULL DEFAULT 0,
    `insertedTime` DATETIME NOT NULL,
    `insertedByOperatorId` INTEGER,
    `deletedTime` DATETIME,
    `deletedByOperatorId` INTEGER,
    `deleted` BOOLEAN NOT NULL DEFAULT 0
);

-- userIdentificationSourceId: 1 charger local, 2 OCPP local list, 3 OCPP cache.
CREATE TABLE userIdentification (
    `userIdentificationId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `userId` INTEGER NOT NULL DEFAULT 0,
    `userIdentificationTypeId` INTEGER NOT NULL,
    `userIdentificationSourceId` INTEGER NOT NULL,
    `userIdentificationStatusId` INTEGER NOT NULL,
    `identificationCode` TEXT,
    `number` TEXT,
    `expirationDate` DATETIME,
    `whiteListVersion` INTEGER,
    `insertedTime` DATETIME NOT NULL,
    `insertedByOperatorId` INTEGER,
    `deletedTime` DATETIME,
    `deletedByOperatorId` INTEGER,
    `deleted` BOOLEAN NOT NULL DEFAULT 0
);
CREATE INDEX userIdentification_identificationCode ON userIdentification (`identificationCode` COLLATE NOCASE);

CREATE TABLE userVehicle (
    `userVehicleId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `userId` INTEGER NOT NULL,
    `brandName` TEXT,
    `modelName` TEXT,
    `modelVersionName` TEXT,
    `hasCustomSettings` BOOLEAN NOT NULL DEFAULT 0,
    `minCurrent` INTEGER NOT NULL,
    `maxCurrent` INTEGER NOT NULL,
    `numberOfPhases` INTEGER NOT NULL,
    `maximumRange` INTEGER NOT NULL,
    `batteryCapacity` REAL NOT NULL,
    `supportsIEC15118` BOOLEAN NOT NULL DEFAULT 0,
    `preferredChargingStandard` INTEGER NOT NULL DEFAULT 0,
    `kmPerKWh` REAL NOT NULL,
    `insertedTime` DATETIME NOT NULL,
    `insertedByOperatorId` INTEGER NOT NULL DEFAULT 0,
    `deletedTime` DATETIME,
    `deletedByOperatorId` INTEGER,
    `deleted` BOOLEAN NOT NULL DEFAULT 0
);

-- The default vehicle 1 of user 0 (no user row: userId 0 means a new user to 008 EVUser): a session
-- whose user is unknown or has no vehicle takes it (012 Evse); upgrades 7 to 8 and 10 to 11 set its range and capacity.
INSERT INTO userVehicle (userVehicleId, userId, brandName, modelName, modelVersionName, hasCustomSettings, minCurrent, maxCurrent,
    numberOfPhases, maximumRange, batteryCapacity, supportsIEC15118, preferredChargingStandard, kmPerKWh, insertedTime, insertedByOperatorId)
    VALUES (1, 0, 'Default', 'Default', 'Default', 0, 6, 32, 3, 580, 100, 0, 0, 5.8, datetime(), 0);

-- Operators live in the settings since version 2; the table stays for upgrade 1 to 2.
CREATE TABLE operator (
    `operatorId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `email` TEXT NOT NULL,
    `encodedPassword` TEXT,
    `operatorRoleId` INTEGER NOT NULL,
    `linkedToUserId` INTEGER,
    `defaultOperator` BOOLEAN NOT NULL DEFAULT 0,
    `lastPasswordChange` DATETIME,
    `lastLogin` DATETIME,
    `blocked` BOOLEAN NOT NULL DEFAULT 0,
    `insertedTime` DATETIME NOT NULL,
    `insertedByOperatorId` INTEGER,
    `deletedTime` DATETIME,
    `deletedByOperatorId` INTEGER,
    `deleted` BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE chargingAuthorization (
    `chargingAuthorizationId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `identificationCode` TEXT,
    `userIdentificationTypeId` INTEGER NOT NULL,
    `userIdentificationId` INTEGER,
    `userId` INTEGER,
    `startedTime` DATETIME NOT NULL,
    `resolvedTime` DATETIME,
    `authorizationSourceId` INTEGER NOT NULL,
    `authorizationStatusId` INTEGER NOT NULL,
    `connectorId` INTEGER
);

CREATE TABLE chargingReservation (
    `chargingReservationId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `connectorId` INTEGER NOT NULL,
    `chargingReservationStatusId` INTEGER NOT NULL,
    `receivedDate` DATETIME NOT NULL,
    `expiryDate` DATETIME,
    `userIdentificationId` INTEGER,
    `userIdentificationTypeId` INTEGER,
    `identificationCode` TEXT,
    `parentIdentificationCode` TEXT,
    `backendReservationId` INTEGER
);

-- timeSpentCharging holds 1970-01-01 plus the duration (SqlCommand.AddParameter).
CREATE TABLE chargingSession (
    `chargingSessionId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `connectorId` INTEGER NOT NULL,
    `identificationCode` TEXT,
    `parkingStartedTime` DATETIME,
    `connectedTime` DATETIME NOT NULL,
    `chargingStartedTime` DATETIME NOT NULL,
    `chargingEndedTime` DATETIME,
    `disconnectedTime` DATETIME,
    `parkingEndedTime` DATETIME,
    `timeSpentCharging` DATETIME,
    `meterValueStart` REAL,
    `meterValueEnd` REAL,
    `activeEnergyConsumed` REAL,
    `maxSessionPower` REAL,
    `chargingSessionStatusId` INTEGER,
    `chargingAuthorizationId` INTEGER,
    `chargingReservationId` INTEGER,
    `userId` INTEGER,
    `userIdentificationId` INTEGER,
    `userVehicleId` INTEGER,
    `vehicleMeasuredMinCurrent` INTEGER,
    `vehicleMeasuredMaxCurrent` INTEGER,
    `vehicleMeasuredNumberOfPhases` INTEGER,
    `chargingModeId` INTEGER,
    `departureTime` DATETIME,
    `predictedDepartureTime` DATETIME,
    `requiredEnergy` REAL,
    `chargingSessionStopReasonId` INTEGER,
    `energyCosts` REAL,
    `gridConnectionCosts` REAL,
    `powerManagementSavings` REAL,
    `powerManagementOverloadInterventions` INTEGER,
    `backendTransactionId` INTEGER,
    `sentToPrimaryMaster` BOOLEAN NOT NULL DEFAULT 0,
    `sentToSecondaryMaster` BOOLEAN NOT NULL DEFAULT 0
);
CREATE INDEX chargingSession_connectedTime ON chargingSession (`connectedTime`);

CREATE TABLE energyConsumption (
    `timestamp` DATETIME NOT NULL,
    `totalConsumption` REAL NOT NULL,
    `phaseL1Consumption` REAL NOT NULL,
    `phaseL2Consumption` REAL NOT NULL,
    `phaseL3Consumption` REAL NOT NULL,
    `chargingSessionId` INTEGER,
    `connectorId` INTEGER NOT NULL
);
CREATE INDEX energyConsumption_timestamp ON energyConsumption (`timestamp`);

CREATE TABLE power (
    `timestamp` INTEGER NOT NULL,
    `totalPower` REAL NOT NULL,
    `phaseL1Power` REAL NOT NULL,
    `phaseL2Power` REAL NOT NULL,
    `phaseL3Power` REAL NOT NULL,
    `chargingSessionId` INTEGER,
    `connectorId` INTEGER NOT NULL
);

-- timestamp holds 1970-01-01 plus the call's TimeSpan timestamp.
CREATE TABLE unsentMessage (
    `callId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `centralSystemCallType` INTEGER NOT NULL,
    `connectorId` INTEGER,
    `chargingSessionId` INTEGER,
    `isEventNotification` BOOLEAN NOT NULL DEFAULT 0,
    `hasErrorCode` INTEGER NOT NULL DEFAULT 0,
    `timestamp` DATETIME NOT NULL,
    `numRetries` INTEGER NOT NULL DEFAULT 0,
    `serializedContent` TEXT
);

-- eventTypeId is the EventTypeEnum value; ocppErrorCode a ChargePointErrorCode name.
CREATE TABLE eventType (
    `eventTypeId` INTEGER PRIMARY KEY,
    `title` TEXT NOT NULL,
    `eventCategoryId` INTEGER NOT NULL,
    `eventPriorityId` INTEGER NOT NULL,
    `sendToBackend` BOOLEAN NOT NULL DEFAULT 0,
    `ocppErrorCode` TEXT NOT NULL DEFAULT 'NoError',
    `maxPerDay` INTEGER NOT NULL DEFAULT 100
);

CREATE TABLE event (
    `eventId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `timestamp` DATETIME NOT NULL,
    `connectorId` INTEGER,
    `chargingSessionId` INTEGER,
    `eventTypeId` INTEGER NOT NULL,
    `description` TEXT
);
CREATE INDEX event_timestamp ON event (`timestamp`);

-- fromTime/toTime: 1970-01-01 plus the time of day; weekDays: bit n is DayOfWeek n.
CREATE TABLE commercial (
    `commercialId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `onLcd` BOOLEAN NOT NULL DEFAULT 0,
    `onWeb` BOOLEAN NOT NULL DEFAULT 0,
    `image` TEXT,
    `fromTime` DATETIME NOT NULL,
    `toTime` DATETIME NOT NULL,
    `weekDays` INTEGER NOT NULL DEFAULT -1,
    `insertedTime` DATETIME NOT NULL,
    `deletedTime` DATETIME,
    `deletedByOperatorId` INTEGER,
    `deleted` BOOLEAN NOT NULL DEFAULT 0
);

-- Amounts are hundredths of the currency unit (PaymentAmount); a NULL amount is no amount.
CREATE TABLE paymentDetails (
    `paymentDetailsId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `preauthorizationId` INTEGER,
    `transactionTypeId` INTEGER,
    `transactionExecutedDateTime` DATETIME,
    `preauthorizationAmountWithoutVAT` INTEGER,
    `preauthorizationVAT` INTEGER,
    `preauthorizationAmountVAT` INTEGER,
    `preauthorizationAmountWithVAT` INTEGER,
    `purchaseAmountWithoutVAT` INTEGER,
    `purchaseVAT` INTEGER,
    `purchaseAmountVAT` INTEGER,
    `purchaseAmountWithVAT` INTEGER,
    `preauthorizationStatusId` INTEGER NOT NULL,
    `currencyId` INTEGER NOT NULL,
    `lastRetryTime` DATETIME,
    `lastErrorTypeId` INTEGER,
    `lastErrorDetails` TEXT,
    `retriesLeft` INTEGER,
    `transactionReference` TEXT,
    `tokenId` TEXT,
    `cardIssuer` TEXT,
    `maskedCardNumber` TEXT,
    `centerTransactionId` INTEGER,
    `rawData` TEXT
);
CREATE INDEX paymentDetails_transactionReference ON paymentDetails (`transactionReference`);

-- One row per EventTypeEnum value (title = member name), plus the rows the upgrades insert
-- (ids 42 and 155 to 170 as upgrades 2 to 11 leave them; 158 to 162 have no enum member).
INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES
    (1,'AUTHENTICATION_FAILED',1,2,1,'NoError',100),
    (2,'AuthorisationResultFromBackend',1,1,0,'NoError',100),
    (3,'AuthorizationFailed',1,2,0,'NoError',100),
    (4,'AuthorizationSucceeded',1,1,0,'NoError',100),
    (5,'Available',2,1,1,'NoError',100),
    (6,'BETAFW_DownloadFailed',10,3,1,'OtherError',100),
    (7,'BETAFW_DownloadStart',10,1,0,'NoError',100),
    (8,'BETAFW_InstallFailed',10,3,1,'OtherError',100),
    (9,'BETAFW_InstallSuccess',10,1,0,'NoError',100),
    (10,'CableAccepted',2,1,0,'NoError',100),
    (11,'CentralSystemConnectionEstablished',4,1,0,'NoError',100),
    (12,'CentralSystemConnectionLost',4,2,0,'OtherError',100),
    (13,'Charging',2,1,1,'NoError',100),
    (14,'ChargingAuthorise',1,1,0,'NoError',100),
    (15,'ClearCache',4,1,0,'NoError',100),
    (16,'ClearCacheAccepted',4,1,0,'NoError',100),
    (17,'ClearCacheRejected',4,2,0,'NoError',100),
    (18,'Cm300ComputerReboot',9,2,1,'NoError',100),
    (19,'Cm300ComputerSoftResetRequest',9,1,0,'NoError',100),
    (20,'CommunicationFault',3,3,1,'InternalError',100),
    (21,'ComputerRebootSkipped',9,2,0,'NoError',100),
    (22,'ConfigurationSetAccepted',4,1,0,'NoError',100),
    (23,'ConfigurationSetRejected',4,2,0,'NoError',100),
    (24,'ConfigurationSetRequest',4,1,0,'NoError',100),
    (25,'ContactorCommEx_Sc_fCE',5,3,1,'PowerSwitchFailure',100),
    (26,'DatabaseError',9,3,1,'InternalError',100),
    (27,'DiagnosticLogFileUploadFailure',9,3,1,'OtherError',100),
    (28,'DiagnosticLogFileUploaded',9,1,0,'NoError',100),
    (29,'DiagnosticsFileUploadFailed',9,3,1,'OtherError',100),
    (30,'DiodeFailtureSc_fCP_DF',2,3,1,'EVCommunicationError',100),
    (31,'ETHPAY_CONNECTION_FAILURE',12,3,1,'InternalError',100),
    (32,'ETHPAY_CONNECTION_OTHERERROR',12,3,1,'InternalError',100),
    (33,'ETHPAY_CONNECTION_RESET',12,1,0,'NoError',100),
    (34,'ETHPAY_RESPONSE_NEG',12,2,0,'NoError',100),
    (35,'EVSE_Err_LP',5,3,1,'OtherError',100),
    (36,'EnergyMeterError',5,3,1,'PowerMeterFailure',100),
    (37,'Erroroverres',5,3,1,'OverCurrentFailure',100),
    (38,'Faulted',2,3,1,'OtherError',100),
    (39,'Feed_fal_SK',5,3,1,'PowerSwitchFailure',100),
    (40,'Finishing',2,1,1,'NoError',100),
    (41,'FirmwareDownloadFailed',10,3,1,'OtherError',100),
    (42,'SWOvercurrentProtection',5,3,1,'OverCurrentFailure',100),
    (44,'FirmwareUpdateRequest',10,1,0,'NoError',100),
    (45,'FlashFull',9,3,1,'InternalError',100),
    (46,'GeneralNotice',9,1,0,'NoError',100),
    (47,'GetDiagnosticsRequest',4,1,0,'NoError',100),
    (48,'HeaterUsageStarted',5,1,0,'NoError',100),
    (49,'HeaterUsageStopped',5,1,0,'NoError',100),
    (50,'IdentificationAccepted',1,1,0,'NoError',100),
    (51,'Informational',9,1,0,'NoError',100),
    (52,'InterfaceState',9,1,0,'NoError',100),
    (53,'LiveDiagnosticsOff',9,1,1,'NoError',100),
    (54,'LiveDiagnosticsOn',9,1,1,'NoError',100),
    (55,'LockError1',5,3,1,'ConnectorLockFailure',100),
    (56,'LockError2',5,3,1,'ConnectorLockFailure',100),
    (57,'Maintenance',9,1,1,'NoError',100),
    (58,'MaxAuthorizeLimitReached',1,2,0,'NoError',100),
    (59,'MaxEventLimitReached',9,2,0,'NoError',100),
    (60,'MidMeterError',5,3,1,'PowerMeterFailure',100),
    (61,'NoVoltageCheck',5,2,1,'OtherError',100),
    (62,'OCPP_CONNECTION_FAILURE',4,2,0,'OtherError',100),
    (63,'Occupied',2,1,1,'NoError',100),
    (64,'OtherError',9,3,1,'OtherError',100),
    (65,'PlugIn',2,1,0,'NoError',100),
    (66,'PlugPlaced',2,1,0,'NoError',100),
    (67,'Preparing',2,1,1,'NoError',100),
    (68,'ProposedDepartureTime',2,1,0,'NoError',100),
    (69,'RemoteStartTransactionAccepted',4,1,0,'NoError',100),
    (70,'RemoteStartTransactionRejected',4,2,0,'NoError',100),
    (71,'RemoteStartTransactionRequest',4,1,0,'NoError',100),
    (72,'RemoteStopTransactionAccepted',4,1,0,'NoError',100),
    (73,'RemoteStopTransactionRejected',4,2,0,'NoError',100),
    (74,'RemoteStopTransactionRequest',4,1,0,'NoError',100),
    (75,'ReserveNowStopLocally',11,1,1,'NoError',100),
    (76,'Reserved',2,1,1,'NoError',100),
    (77,'Sc_fPPGEx',2,3,1,'EVCommunicationError',100),
    (78,'StageNotificationOn',9,1,1,'NoError',100),
    (79,'SuspendedEV',2,1,1,'NoError',100),
    (80,'SuspendedEVSE',2,1,1,'NoError',100),
    (81,'SystemNotification',9,1,0,'NoError',100),
    (82,'TransactionStopped',2,1,0,'NoError',100),
    (83,'USER_CARD_SWIPED',1,1,0,'NoError',100),
    (84,'Unavailable',2,1,1,'NoError',100),
    (85,'UnlockConnectorAccepted',4,1,0,'NoError',100),
    (86,'UnlockConnectorFailed',4,3,1,'ConnectorLockFailure',100),
    (87,'UnlockConnectorRequest',4,1,0,'NoError',100),
    (88,'Unplugged',2,1,0,'NoError',100),
    (89,'VehicleCableNotDisconnected',2,2,1,'NoError',100),
    (90,'VehicleConnected',2,1,0,'NoError',100),
    (91,'WaitingForPlugging',2,1,0,'NoError',100),
    (155,'ConnectorReservationStarted',7,1,1,'NoError',100),
    (156,'LeakageDeviceTestFailed',9,3,1,'GroundFailure',100),
    (157,'LeakageDetected',9,3,1,'GroundFailure',100),
    (158,'DecreaseChargingPowerSignal',6,1,1,'NoError',100),
    (159,'PaymentTerminalNotConnected',12,3,1,'InternalError',100),
    (160,'PaymentTerminalConnected',12,1,0,'NoError',100),
    (161,'PaymentError',12,3,1,'InternalError',100),
    (162,'PaymentBug',12,3,1,'InternalError',100),
    (163,'LeakageDetectionError',9,3,1,'InternalError',100),
    (164,'DoorOpen',9,3,1,'NoError',100),
    (165,'DoorClosed',9,1,1,'NoError',100),
    (166,'CpVoltageOutOfRange',2,3,1,'EVCommunicationError',100),
    (167,'CpLineGroundingFault',2,3,1,'EVCommunicationError',100),
    (168,'BenderTestSucceeded',9,1,1,'NoError',100),
    (169,'PowerSupplyPhaseLostDuringCharging',5,3,1,'OtherError',100),
    (170,'PowerSupplyPhaseRegained',5,1,1,'NoError',100);

COMMIT;
