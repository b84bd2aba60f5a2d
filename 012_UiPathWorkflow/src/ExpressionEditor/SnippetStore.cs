/*
 * Builds a fixed catalog of Visual Basic expression snippets for the expression editor and exposes
 * each one through a static field. The static constructor fills every field once, before any of
 * them can be read, so callers only read the fields and never create snippets themselves. Each
 * snippet pairs a CodeText template with one editable literal declaration per $name$ placeholder
 * in it; the Id of each declaration matches a placeholder name, and its default text is that same
 * name. With the defaults, inserting StringContainsSnippet yields item.Contains(substring).
 */
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace UiPath.Workflow.ExpressionEditor
{
	internal static class SnippetStore
	{
		internal static VBCodeSnippet IsNothingSnippet;

		internal static VBCodeSnippet IsNotNothingSnippet;

		internal static VBCodeSnippet EqualsSnippet;

		internal static VBCodeSnippet IsDifferentSnippet;

		internal static VBCodeSnippet ToStringSnippet;

		internal static VBCodeSnippet StringContainsSnippet;

		internal static VBCodeSnippet StringStartsWithSnippet;

		internal static VBCodeSnippet StringEndsWithSnippet;

		internal static VBCodeSnippet IsEmptySnippet;

		internal static VBCodeSnippet ReplaceStringSnippet;

		internal static VBCodeSnippet CreateListSnippet;

		internal static VBCodeSnippet ListCountSnippet;

		internal static VBCodeSnippet CurrentDateSnippet;

		internal static VBCodeSnippet DatatableCellSnippet;

		internal static VBCodeSnippet RowColumnSnippet;

		/// <summary>
		/// The runtime runs this once, before the first access to any field, so every field is
		/// already set when first read.
		/// </summary>
		static SnippetStore()
		{
			// One local is reused for each snippet, but it is pointed at a new VBCodeSnippet
			// before each one is built, so no two fields share an instance.
			VBCodeSnippet vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item$ Is Nothing";
			vBCodeSnippet.Description = "Check if variable has no value";
			vBCodeSnippet.Title = "Is Nothing";
			// The Id must match the text between the dollar signs in CodeText; without a matching
			// declaration, $item$ would not become an editable field.
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			IsNothingSnippet = vBCodeSnippet;
			// Replacing the local here keeps the declarations below from being added to the
			// snippet just stored in IsNothingSnippet.
			vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item$ IsNot Nothing";
			vBCodeSnippet.Description = "Check if variable has value";
			vBCodeSnippet.Title = "Is Not Nothing";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			IsNotNothingSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// In VB a single "=" inside an expression compares values, so this yields a Boolean
			// rather than assigning.
			vBCodeSnippet.CodeText = "$item1$ = $item2$";
			vBCodeSnippet.Description = "Check if two variables are equal";
			vBCodeSnippet.Title = "Are Equal";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item1",
				IsEditable = true,
				Id = "item1"
			});
			// Two placeholders need two declarations, one per distinct Id, each added in the order
			// they appear in CodeText.
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item2",
				IsEditable = true,
				Id = "item2"
			});
			EqualsSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item1$ <> $item2$";
			vBCodeSnippet.Description = "Check if two variables are different";
			vBCodeSnippet.Title = "Are Different";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item1",
				IsEditable = true,
				Id = "item1"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item2",
				IsEditable = true,
				Id = "item2"
			});
			IsDifferentSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// VB allows a call with no arguments to omit the parentheses, so this is a complete
			// call to ToString.
			vBCodeSnippet.CodeText = "$item$.ToString";
			vBCodeSnippet.Description = "Get the string value of a variable";
			vBCodeSnippet.Title = "To String";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			ToStringSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item$.Contains($substring$)";
			vBCodeSnippet.Description = "Check if a string variable contains a substring";
			vBCodeSnippet.Title = "String Contains";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "substring",
				IsEditable = true,
				Id = "substring"
			});
			StringContainsSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item$.StartsWith($substring$)";
			vBCodeSnippet.Description = "Check if a string variable starts with a substring";
			vBCodeSnippet.Title = "String Starts With";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "substring",
				IsEditable = true,
				Id = "substring"
			});
			StringStartsWithSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			vBCodeSnippet.CodeText = "$item$.EndsWith($substring$)";
			vBCodeSnippet.Description = "Check if a string variable ends with a substring";
			vBCodeSnippet.Title = "String Ends With";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "substring",
				IsEditable = true,
				Id = "substring"
			});
			StringEndsWithSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// IsNullOrWhiteSpace returns True for Nothing, "" and text made only of whitespace
			// such as "   ", so all three count as empty here.
			vBCodeSnippet.CodeText = "string.IsNullOrWhiteSpace($item$)";
			vBCodeSnippet.Description = "Check if a string variable is empty";
			vBCodeSnippet.Title = "String Is Empty";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			IsEmptySnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// Three placeholders, three declarations: with the defaults this expands to
			// item.Replace(oldValue, newValue).
			vBCodeSnippet.CodeText = "$item$.Replace($oldValue$, $newValue$)";
			vBCodeSnippet.Description = "Replace a substring in a string variable with a new value";
			vBCodeSnippet.Title = "Replace String";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "item",
				IsEditable = true,
				Id = "item"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "oldValue",
				IsEditable = true,
				Id = "oldValue"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "newValue",
				IsEditable = true,
				Id = "newValue"
			});
			ReplaceStringSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// The placeholder stands for a type name, not a value; with the default the result is
			// New List(Of itemType).
			vBCodeSnippet.CodeText = "New List(Of $itemType$)";
			vBCodeSnippet.Description = "Create New List";
			vBCodeSnippet.Title = "Create New List";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "itemType",
				IsEditable = true,
				Id = "itemType"
			});
			CreateListSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// The trailing parentheses call Count as a method rather than reading a Count
			// property.
			vBCodeSnippet.CodeText = "$myList$.Count()";
			vBCodeSnippet.Description = "Get the number of items in a list";
			vBCodeSnippet.Title = "List Count";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "myList",
				IsEditable = true,
				Id = "myList"
			});
			ListCountSnippet = vBCodeSnippet;
			// This template has no placeholders, so it needs no declarations and is built directly
			// with an object initializer.
			CurrentDateSnippet = new VBCodeSnippet
			{
				CodeText = "DateTime.Now",
				Description = "Get the current date",
				Title = "Current Date"
			};
			vBCodeSnippet = new VBCodeSnippet();
			// The row index is applied first, then the column; for example, rowNumber 0 and column
			// "Name" read the Name cell of the first row.
			vBCodeSnippet.CodeText = "$myDataTable$.Rows($rowNumber$)($column$)";
			vBCodeSnippet.Description = "Get the value from a cell in a data table";
			vBCodeSnippet.Title = "Data Table Cell";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "myDataTable",
				IsEditable = true,
				Id = "myDataTable"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "rowNumber",
				IsEditable = true,
				Id = "rowNumber"
			});
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "column",
				IsEditable = true,
				Id = "column"
			});
			DatatableCellSnippet = vBCodeSnippet;
			vBCodeSnippet = new VBCodeSnippet();
			// Only column is a placeholder; "row" stays literal, so the expression works only
			// where a variable named row is in scope.
			vBCodeSnippet.CodeText = "row($column$)";
			vBCodeSnippet.Description = "Get the value of a column in a row";
			vBCodeSnippet.Title = "Row Column";
			vBCodeSnippet.Declarations.Add(new CodeSnippetLiteralDeclaration
			{
				DefaultText = "column",
				IsEditable = true,
				Id = "column"
			});
			RowColumnSnippet = vBCodeSnippet;
		}
	}
}
