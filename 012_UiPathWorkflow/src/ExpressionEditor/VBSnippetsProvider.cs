/*
 * Builds one shared Actipro SyntaxEditor snippet provider and exposes it through a static
 * property. The static constructor runs once, before SnippetProvider is first read. It fills one
 * folder with fifteen snippets from SnippetStore and makes that folder the provider's root.
 */
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace UiPath.Workflow.ExpressionEditor
{
    public static class VBSnippetsProvider
    {
        static VBSnippetsProvider()
        {
            // All fifteen snippets go straight into this one folder; no subfolders are created.
            ICodeSnippetFolder snippetsFolder = new CodeSnippetFolder("Snippets Folder");
            // The folder keeps the snippets in the order these calls add them.
            snippetsFolder.Items.Add(SnippetStore.IsNothingSnippet);
            snippetsFolder.Items.Add(SnippetStore.IsNotNothingSnippet);
            snippetsFolder.Items.Add(SnippetStore.EqualsSnippet);
            snippetsFolder.Items.Add(SnippetStore.IsDifferentSnippet);
            snippetsFolder.Items.Add(SnippetStore.ToStringSnippet);
            snippetsFolder.Items.Add(SnippetStore.StringContainsSnippet);
            snippetsFolder.Items.Add(SnippetStore.StringStartsWithSnippet);
            snippetsFolder.Items.Add(SnippetStore.StringEndsWithSnippet);
            snippetsFolder.Items.Add(SnippetStore.IsEmptySnippet);
            snippetsFolder.Items.Add(SnippetStore.ReplaceStringSnippet);
            snippetsFolder.Items.Add(SnippetStore.CreateListSnippet);
            snippetsFolder.Items.Add(SnippetStore.ListCountSnippet);
            snippetsFolder.Items.Add(SnippetStore.CurrentDateSnippet);
            snippetsFolder.Items.Add(SnippetStore.DatatableCellSnippet);
            snippetsFolder.Items.Add(SnippetStore.RowColumnSnippet);


            // The private setter means the provider is assigned only here, so every reader gets
            // this same instance.
            SnippetProvider = new CodeSnippetProvider()
            {
                RootFolder = snippetsFolder
            };
        }

        public static CodeSnippetProvider SnippetProvider { get; private set; }
    }
}
