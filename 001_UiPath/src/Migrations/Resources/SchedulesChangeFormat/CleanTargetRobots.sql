DELETE FROM ProcessSchedulesXRobots
WHERE ProcessScheduleId IN (SELECT Id FROM ProcessSchedules WHERE StartStrategy <> -1)
