namespace UiPath.Core.Enums
{
    /// <summary>
    /// A person's account or the account a robot signs in with.
    /// </summary>
    public enum UserType
    {
        Human = 0,
        Robot = 1
    }
}
