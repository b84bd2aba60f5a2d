/*
 * Base for command classes whose public properties carry ArgOption attributes. Parsing sets those
 * properties by CLR name through SetStringValue or SetBoolValue. Validate then applies each
 * option's Required, RequiredIfSet, RequiredIfNotSet and DenyIfSet rules, and DoAction hands the
 * command to the callback installed by SetActionCallback. A value counts as given only when it is
 * true for a bool or non-empty otherwise, so false and empty strings look the same as omitted
 * options.
 */
using System;
using System.Reflection;

namespace UiPath.Robot.ArgCommands.Core
{
    public abstract class ArgCommandBase : IArgCommand
    {
        /// <summary>
        /// Installed by BootstrapManager; DoAction throws until it is set.
        /// </summary>
        protected Func<IArgCommand, bool> mActionCallback;

        public void SetStringValue(string propertyName, string propertyValue)
        {
            // Lookup is by exact CLR property name among ArgOption-marked properties, so an
            // unmarked property or a misspelled name ends in the invalid-name exception.
            var propertyInfo = this.GetType().GetArgOptionProperty(propertyName);
            if (propertyInfo == null)
            { 
                throw new ArgumentException("Invalid property name: '" + propertyName + "'");
            }
            // A non-string option, such as a bool switch, is rejected rather than converted from
            // text.
            if (propertyInfo.PropertyType != typeof(string))
            {
                throw new ArgumentException("Property name '" + propertyName + "' is not a string");
            }
            
            propertyInfo.SetValue(this, propertyValue);
        }

        /// <summary>
        /// Counterpart of SetStringValue for switches. The value defaults to true, and a non-bool
        /// property is rejected.
        /// </summary>
        public void SetBoolValue(string propertyName, bool propertyValue = true)
        {
            var propertyInfo = this.GetType().GetArgOptionProperty(propertyName);
            if (propertyInfo == null)
            {
                throw new ArgumentException("Invalid property name: '" + propertyName + "'");
            }
            if (propertyInfo.PropertyType != typeof(bool))
            {
                throw new ArgumentException("Property name '" + propertyName + "' is not bool");
            }

            propertyInfo.SetValue(this, propertyValue);
        }

        /// <summary>
        /// Checks each ArgOption property in reflection order and throws ArgumentException at the
        /// first broken rule. An omitted option is checked against Required first. Next comes
        /// RequiredIfSet: if the named property is given, this option is mandatory. Then
        /// RequiredIfNotSet: either this option or the named one must be given. A given option is
        /// checked only against DenyIfSet. Example: ArgCommandConnect with only --disconnect
        /// passes, since Connect's partner is set and -url and -key are both absent.
        /// </summary>
        public virtual void Validate()
        {
            var allProperties = this.GetType().GetArgOptionProperties();
            foreach (var propertyInfo in allProperties)
            {
                var argOptionAttribute = propertyInfo.GetArgOptionFromProperty();
                if (IsPropertySet(propertyInfo) == false)
                {
                    if (argOptionAttribute.Required)
                    {
                        throw new ArgumentException("'" + GetPropertyCommandLine(propertyInfo) + "' is required!");
                    }
                    // Check Required For other properties
                    if(string.IsNullOrEmpty(argOptionAttribute.RequiredIfSet) == false)
                    {
                        // Dependency names are CLR property names, written with nameof in the
                        // command classes. A name that matches no ArgOption property throws.
                        var requiredPropInfo = this.GetType().GetArgOptionProperty(argOptionAttribute.RequiredIfSet);
                        if (requiredPropInfo == null)
                        {
                            throw new ArgumentException("Invalid dependency property name: '" + argOptionAttribute.RequiredIfSet + "'");
                        }

                        if (IsPropertySet(requiredPropInfo))
                        {
                            throw new ArgumentException("'" + GetPropertyCommandLine(propertyInfo) + "' is required when '" + GetPropertyCommandLine(requiredPropInfo) + "' is set!");
                        }
                    }
                    if (string.IsNullOrEmpty(argOptionAttribute.RequiredIfNotSet) == false)
                    {
                        var otherPropInfo = this.GetType().GetArgOptionProperty(argOptionAttribute.RequiredIfNotSet);
                        if (otherPropInfo == null)
                        {
                            throw new ArgumentException("Invalid dependency property name: '" + argOptionAttribute.RequiredIfNotSet + "'");
                        }

                        if (IsPropertySet(otherPropInfo) == false)
                        {
                            throw new ArgumentException("'" + GetPropertyCommandLine(propertyInfo) + "' or '" + GetPropertyCommandLine(otherPropInfo) + "' are required!");
                        }
                    }
                }
                else if (string.IsNullOrEmpty(argOptionAttribute.DenyIfSet) == false)
                {
                    var deniedPropInfo = this.GetType().GetArgOptionProperty(argOptionAttribute.DenyIfSet);
                    if (deniedPropInfo == null)
                    {
                        throw new ArgumentException("Invalid dependency property name: '" + argOptionAttribute.DenyIfSet + "'");
                    }

                    if (IsPropertySet(deniedPropInfo))
                    {
                        throw new ArgumentException("Cannot use '" + GetPropertyCommandLine(propertyInfo) + "' when '" + GetPropertyCommandLine(deniedPropInfo) + "' is set!");
                    }
                }
            }
        }

        public void SetActionCallback(Func<IArgCommand, bool> actionCallback)
        {
            mActionCallback = actionCallback;
        }

        public bool DoAction()
        {
            if (mActionCallback == null)
            {
                throw new InvalidOperationException("Action callback is not set!");
            }
            return mActionCallback(this);
        }

        /// <summary>
        /// Example: a bool false, null and an empty string all return false. The string "0" returns
        /// true, since only the emptiness of ToString is tested.
        /// </summary>
        protected bool IsPropertySet(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException("propertyInfo");
            }
            var value = propertyInfo.GetValue(this);
            if (value == null)
            {
                return false;
            }
            if (value.GetType() == typeof(bool))
            {
                return (bool)value;
            }
            return string.IsNullOrEmpty(value.ToString()) == false;
        }

        /// <summary>
        /// Rebuilds the option as typed, for error messages: Connect gives "--connect" and
        /// UiPathServerUrl gives "-url". The short name is not used here.
        /// </summary>
        protected string GetPropertyCommandLine(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException("propertyInfo");
            }
            var argOptionAttribute = propertyInfo.GetArgOptionFromProperty();
            if (propertyInfo.PropertyType == typeof(bool))
            {
                return "--" + argOptionAttribute.LongName;
            }
            else
            {
                return "-" + argOptionAttribute.LongName;
            }
        }
    }
}
