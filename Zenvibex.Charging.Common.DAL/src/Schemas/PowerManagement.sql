-- Init script of state/zenvibex/PowerManagement.db (013 DatabaseSettingsProvider).
-- SqlConnectionFactory runs it as one command; its one parameter is the database version.
BEGIN TRANSACTION;

CREATE TABLE version (
    `id` INTEGER PRIMARY KEY,
    `version` INTEGER NOT NULL
);
INSERT INTO version VALUES (1, ?);

CREATE TABLE clusterChargingSession (
    `clusterChargingSessionId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `idTag` TEXT,
    `chargingStartedTime` DATETIME NOT NULL,
    `chargingEndedTime` DATETIME NOT NULL,
    `plannedDepartureTime` DATETIME NULL,
    `consumedEnergy` REAL NOT NULL
);

CREATE TABLE clusterEnergyConsumption (
    `timestamp` DATETIME NOT NULL,
    `measurementLocationTypeId` INTEGER NOT NULL,
    `totalConsumption` REAL NOT NULL,
    `phaseL1Consumption` REAL NOT NULL,
    `phaseL2Consumption` REAL NOT NULL,
    `phaseL3Consumption` REAL NOT NULL
);
CREATE INDEX clusterEnergyConsumption_timestamp ON clusterEnergyConsumption (`timestamp`);

CREATE TABLE clusterPower (
    `timestamp` DATETIME NOT NULL,
    `measurementLocationTypeId` INTEGER NOT NULL,
    `totalConsumption` REAL NOT NULL,
    `phaseL1Consumption` REAL NOT NULL,
    `phaseL2Consumption` REAL NOT NULL,
    `phaseL3Consumption` REAL NOT NULL
);
CREATE INDEX clusterPower_timestamp ON clusterPower (`timestamp`);

-- dateFrom/dateTo: month << 8 | day; dayTimeFrom/dayTimeTo: 1970-01-01 plus the time of day.
CREATE TABLE fixedEnergyTariff (
    `fixedEnergyTariffId` INTEGER PRIMARY KEY AUTOINCREMENT,
    `title` TEXT,
    `priority` INTEGER NOT NULL,
    `consumedEnergyPrice` REAL NOT NULL,
    `producedEnergyPrice` REAL NOT NULL,
    `dateFrom` INTEGER NOT NULL,
    `dateTo` INTEGER NOT NULL,
    `weekDayFrom` INTEGER NOT NULL,
    `weekDayTo` INTEGER NOT NULL,
    `dayTimeFrom` DATETIME NOT NULL,
    `dayTimeTo` DATETIME NOT NULL
);

-- One row (id 1): JSON arrays of the 168 hourly means.
CREATE TABLE history (
    `id` INTEGER PRIMARY KEY,
    `consumption` TEXT NOT NULL,
    `production` TEXT NOT NULL,
    `load` TEXT NOT NULL
);

-- One row (id 1): flattened 47x64, 47x6 and 47x7 probability tables as JSON.
CREATE TABLE sessionDuration (
    `id` INTEGER PRIMARY KEY,
    `pDuration` TEXT NOT NULL,
    `pIdAtDuration` TEXT NOT NULL,
    `pArrivalAtDuration` TEXT NOT NULL,
    `pDayAtDuration` TEXT NOT NULL,
    `idMap` TEXT NOT NULL
);

COMMIT;
