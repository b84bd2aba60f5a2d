#pragma warning disable 1591

namespace UiPath.Migration.Templates {
    /// <summary>
    /// Class to produce the template output
    /// </summary>
    
    #line 1 "C:\dev\script_based_migration\UiPath.Migration.Development\UiPath.Migration\UiPath.Migration.Official\Templates\ConfigTransformT4.tt"
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.TextTemplating", "15.0.0.0")]
    public class ConfigTransform : ConfigTransformBase {
#line hidden
        /// <summary>
        /// Create the template output
        /// </summary>
        public virtual string TransformText() {
            // The XML declaration is written first, as an XML parser requires it to be the first
            // thing in the document; the emitted configuration element is
            // empty and declares only the xdt namespace for transforms.
            this.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n\r\n<configuration xmlns:xdt=\"http://sche" +
                    "mas.microsoft.com/XML-Document-Transform\">\r\n\r\n</configuration>\r\n");
            return this.GenerationEnvironment.ToString();
        }
    }
}

#line default
#line hidden
#pragma warning restore 1591
