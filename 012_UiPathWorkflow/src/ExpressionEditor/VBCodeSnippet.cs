/*
 * Builds code snippets tagged as VB that can be inserted on their own or wrapped around selected
 * text.
 */
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace UiPath.Workflow.ExpressionEditor
{
	public class VBCodeSnippet : CodeSnippet
	{
		public VBCodeSnippet()
		{
			base.CodeLanguage = "VB";
			base.SnippetTypes = CodeSnippetTypes.Expansion | CodeSnippetTypes.SurroundsWith;
		}
	}
}
