namespace UiPath.Core.Interfaces
{
    /// <summary>
    /// The links the server mails to users.
    /// </summary>
    public interface IUrlResolver
    {
        string GetResetPasswordUrl(long userId, string token);

        string GetEmailConfirmationUrl(long userId, string code);
    }
}
