namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// Codes of the errors clients tell apart.
    /// </summary>
    public enum ErrorCode
    {
        NotSpecified = 0,
        ParameterInvalid = 1000,
        AuthorizationFailure = 1001,
        InvalidOrganizationUnitId = 1002,
        MissingOrganizationUnitId = 1003,
        NoAvailableLicense = 1004,
        InvalidReviewableStatus = 1005
    }
}
