/*
 * Produces the C# source text for a pre-deploy migration class: a sealed class deriving from
 * PreDeployEnvironmentMigration and stamped with a MigrationTimestamp attribute. Its constructor
 * passes EnvironmentParameters to the base, and its Run override is empty. Each Write appends to
 * GenerationEnvironment in order, and TransformText returns the accumulated text.
 */
#pragma warning disable 1591

namespace UiPath.Migration.Templates {
    /// <summary>
    /// Class to produce the template output
    /// </summary>
    
    #line 1 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreDeployT4.tt"
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.TextTemplating", "15.0.0.0")]
    public class PreDeploy : PreDeployBase {
#line hidden
        /// <summary>
        /// Create the template output
        /// </summary>
        public virtual string TransformText() {
            this.Write("\r\nusing System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Tex" +
                    "t;\r\nusing System.Threading.Tasks;\r\nusing UiPath.Migration.Parameters;\r\n\r\nnamespac" +
                    "e UiPath.Migration.Migrations\r\n{\r\n\t[MigrationTimestamp(\"");
            
            #line 12 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreDeployT4.tt"
            // The timestamp and the name are emitted as literal $(...) tokens inside the text;
            // nothing in this method replaces them, so they remain until something else
            // substitutes them.
            this.Write("$(MigrationTimestamp)");
            
            #line default
            #line hidden
            this.Write("\")]\r\n\tpublic sealed class ");
            
            #line 13 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreDeployT4.tt"
            this.Write("$(MigrationName)");
            
            #line default
            #line hidden
            this.Write("_PreDeploy : PreDeployEnvironmentMigration\r\n\t{\r\n\t\tpublic ");
            
            #line 15 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\PreDeployT4.tt"
            // This must be the same token as the class name above, because a C# constructor has to
            // carry its class's name, including the _PreDeploy suffix.
            this.Write("$(MigrationName)");
            
            #line default
            #line hidden
            this.Write("_PreDeploy(EnvironmentParameters environmentParameters)\r\n\t\t\t: base(environmentP" +
                    "arameters)\r\n\t\t{\r\n        \r\n\t\t}\r\n\r\n\t\tpublic override void Run()\r\n\t\t{\r\n\t\r\n\t\t" +
                    "}\r\n\t}\r\n}\r\n");
            return this.GenerationEnvironment.ToString();
        }
    }
}

#line default
#line hidden
#pragma warning restore 1591
