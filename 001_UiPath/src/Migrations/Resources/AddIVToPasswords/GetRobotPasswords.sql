SELECT CAST(RobotId AS BIGINT), [Password] FROM RobotCredentials WHERE [Password] IS NOT NULL
