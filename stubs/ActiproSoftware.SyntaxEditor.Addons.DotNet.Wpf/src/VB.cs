// Stands in for Actipro's VB language add-on (ActiproSoftware.SyntaxEditor.Addons.DotNet.Wpf, not
// served): the VB language and project assembly; completion opens a session with no items, as
// nothing is parsed here.
using ActiproSoftware.Text;
using ActiproSoftware.Text.Languages.DotNet.Reflection;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

namespace ActiproSoftware.Text.Languages.VB.Implementation
{
    public class VBSyntaxLanguage : SyntaxLanguage
    {
        public VBSyntaxLanguage() : base("VB")
        {
        }
    }

    public class VBProjectAssembly : IProjectAssembly
    {
        public VBProjectAssembly(string name) => Name = name;

        public string Name { get; }
        public IAssemblyReferenceCollection AssemblyReferences { get; } = new AssemblyReferenceCollection();
    }

    public class VBCompletionProvider
    {
        /// <summary>Prepares a session through OnSessionOpening; with no items, none stays open.</summary>
        public bool RequestSession(EditorView view, bool canCommitWithoutPopup)
        {
            var session = new CompletionSession();
            return OnSessionOpening(session) && session.Items.Count > 0;
        }

        protected virtual bool OnSessionOpening(ICompletionSession session) => true;
    }
}
