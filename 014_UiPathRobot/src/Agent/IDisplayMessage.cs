/*
 * Lets UI code report errors and ask yes/no questions, with or without a title.
 */
namespace UiPath.Robot.Agent
{
    public interface IDisplayMessage
    {
        void ShowError(string message);
        void ShowError(string message, string title);

        bool ShowQuestion(string message);
        bool ShowQuestion(string message, string title);
    }
}
