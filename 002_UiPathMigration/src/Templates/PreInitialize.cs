/*
 * Produces the C# source text for a pre-initialize migration class: a sealed class derived from
 * PreInitializeEnvironmentMigration and marked with a MigrationTimestamp attribute. Its
 * constructor forwards EnvironmentParameters to the base, and its Run override is empty. The Write
 * calls append to GenerationEnvironment in sequence, and TransformText returns the whole text.
 */
#pragma warning disable 1591

namespace UiPath.Migration.Templates {
    /// <summary>
    /// Class to produce the template output
    /// </summary>
    
    #line 1 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreInitializeT4.tt"
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.TextTemplating", "15.0.0.0")]
    public class PreInitialize : PreInitializeBase {
#line hidden
        /// <summary>
        /// Create the template output
        /// </summary>
        public virtual string TransformText() {
            this.Write("\r\nusing System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System" +
                    ".Text;\r\nusing System.Threading.Tasks;\r\nusing UiPath.Migration.Parameters;\r\n\r\nnam" +
                    "espace UiPath.Migration.Migrations\r\n{\r\n\t[MigrationTimestamp(\"");
            
            #line 12 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreInitializeT4.tt"
            // The token is written literally inside the attribute's string argument, so the
            // produced text keeps $(MigrationTimestamp) until a later step substitutes it.
            this.Write("$(MigrationTimestamp)");
            
            #line default
            #line hidden
            this.Write("\")]\r\n\tpublic sealed class ");
            
            #line 13 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreInitializeT4.tt"
            this.Write("$(MigrationName)");
            
            #line default
            #line hidden
            this.Write("_PreInitialize : PreInitializeEnvironmentMigration\r\n\t{\r\n\t\tpublic ");
            
            #line 15 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreInitializeT4.tt"
            // This repeats the class-name token so that the constructor name matches the class
            // together with the _PreInitialize suffix, as C# requires; a different name here would
            // not be read as a constructor.
            this.Write("$(MigrationName)");
            
            #line default
            #line hidden
            this.Write("_PreInitialize(EnvironmentParameters environmentParameters)\r\n\t\t\t: base(enviro" +
                    "nmentParameters)\r\n\t\t{\r\n        \r\n\t\t}\r\n\r\n\t\tpublic override void Run()\r\n\t\t{\r\n" +
                    "\t\r\n\t\t}\r\n\t}\r\n}\r\n");
            return this.GenerationEnvironment.ToString();
        }
    }
}

#line default
#line hidden
#pragma warning restore 1591
