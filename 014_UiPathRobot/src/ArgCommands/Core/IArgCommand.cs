using System;
using System.Linq;

namespace UiPath.Robot.ArgCommands.Core
{
    /// <summary>
    /// The minimal data present in all of the arg commands
    /// </summary>
    public interface IArgCommand
    {
        /// <summary>
        /// Sets the value of a string property
        /// </summary>
        /// <param name="propertyName">The name of the property. Case insensitive</param>
        /// <param name="propertyValue">The value of the property</param>
        void SetStringValue(string propertyName, string propertyValue);

        /// <summary>
        /// Sets the value of a bool property
        /// </summary>
        /// <param name="propertyName">The name of the property. Case insensitive</param>
        /// <param name="propertyValue">The value of the property</param>
        void SetBoolValue(string propertyName, bool propertyValue);

        /// <summary>
        /// Performs any arg specific content validation on the arguments.
        /// If this call does not trigger an exception, content validity is 
        /// assumed to be correct.
        /// </summary>
        void Validate();

        /// <summary>
        /// Set a callback that handles the execution of the sender.
        /// It's the only way to separate the behavior of the args from the
        /// behavior with dependencies from the client UI app.
        /// </summary>
        /// <param name="actionCallback">A callback function that executes the arg. 
        /// Must return a bool indicating success</param>
        void SetActionCallback(Func<IArgCommand, bool> actionCallback);

        /// <summary>
        /// Executes the currently set callback with current instance as param
        /// </summary>
        /// <returns></returns>
        bool DoAction();
    }
}
