namespace UiPath.Web.Dto
{
    /// <summary>
    /// The robot a licence is acquired or released for, as the robot service posts it: { "RobotKey": "..." }.
    /// </summary>
    public class RobotIdentifier
    {
        public string RobotKey { get; set; }
    }
}
