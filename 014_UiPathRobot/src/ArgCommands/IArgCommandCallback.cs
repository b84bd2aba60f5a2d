/*
 * Lists the handlers a client supplies for each argument command kind. Each action handler takes
 * its typed command and returns a bool, while message writing returns nothing.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    public interface IArgCommandCallback
    {
        void DoAction_WriteMessage(string message);

        bool DoAction_Execute(ArgCommandExecute argCommand);

        bool DoAction_Connect(ArgCommandConnect argCommand);

        bool DoAction_Service(ArgCommandService argCommand);

        bool DoAction_Restart(ArgCommandRestart argCommand);

        bool DoAction_LowLevelTracing(ArgCommandLowLevelTracing argCommand);

        bool DoAction_License(ArgCommandLicense argCommand);
    }
}
