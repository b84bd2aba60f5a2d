UPDATE ProcessSchedules SET Enabled = 0
