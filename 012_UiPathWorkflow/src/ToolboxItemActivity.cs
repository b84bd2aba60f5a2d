/*
 * One toolbox activity entry, serialized to XML as an Activity element. Only the activity type is
 * stored, in the ClassName attribute as the type's assembly-qualified name. Reading the attribute
 * resolves the type back. The display name and the default-icon flag are not serialized. The
 * display name is derived from the type on first read when none was given, and then kept.
 */
using Humanizer;
using System;
using System.Xml.Serialization;

namespace UiPath.Workflow
{
    [XmlType("Activity")]
    public class ToolboxItemActivity
    {
        [XmlIgnore]
        public Type ActivityType { get; set; }

        [XmlAttribute("ClassName")]
        public string ClassName
        {
            get
            {
                return this.ActivityType.AssemblyQualifiedName;
            }
            set
            {
                try
                {
                    // For a name it cannot find, Type.GetType returns null, which leaves
                    // ActivityType null. Exceptions such as those for malformed names are
                    // swallowed.
                    this.ActivityType = Type.GetType(value);
                }
                catch
                {

                }
            }
        }

        private string _displayName = null;
        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                if (this._displayName != null)
                {
                    return this._displayName;
                }

                // The name from the type's DisplayName extension is tried first. When that is
                // null, the type name is cut at the generic backtick and humanized in title case,
                // so "InvokeWorkflowFile`1" becomes "Invoke Workflow File". The result is kept for
                // later reads.
                this._displayName = this.ActivityType.DisplayName();

                if (this._displayName == null)
                {
                    // Do some ToHuman magic on the name
                    this._displayName =
                        this.ActivityType.Name.Split('`')[0].Humanize(LetterCasing.Title);
                }

                return this._displayName;
            }
            set
            {
                this._displayName = value;
            }
        }

        [XmlIgnore]
        public bool UseDefaultIcon { get; set; }

        public ToolboxItemActivity()
        {
            // Empty constructor for XML serialization.
        }

        public ToolboxItemActivity(Type activityType, string displayName = null, bool useDefaultIcon = false)
        {
            this.ActivityType = activityType;
            this.UseDefaultIcon = useDefaultIcon;
            this.DisplayName = displayName;
        }
    }
}
