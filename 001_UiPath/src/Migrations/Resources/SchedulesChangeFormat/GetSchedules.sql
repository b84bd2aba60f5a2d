SELECT Id, ExternalJobKey FROM ProcessSchedules WHERE ExternalJobKey IS NOT NULL AND IsDeleted = 0
