/*
 * Reshapes each VB completion session as it opens. It sorts the items, removes event and delegate
 * entries (and any item without text), and moves variable entries to the top. When no target
 * expression precedes the caret, it adds image-only category filter buttons. It also turns on
 * case-insensitive matching that hides unmatched items. The IsControlSpace flag is read while each
 * session opens, and it decides whether the category filters start active.
 */
using ActiproSoftware.Text.Languages.DotNet.Resolution;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using System.Collections.Generic;
using ActiproSoftware.Text.Languages.VB.Implementation;
using System;
using System.Windows.Controls;
using ActiproSoftware.Text.Languages.DotNet;

namespace UiPath.Workflow.ExpressionEditor.Completion
{
    internal class CustomVBCompletionProvider : VBCompletionProvider
    {
        /// <summary>
        /// Set by the editor just before each RequestSession call. When true, every filter built
        /// for that session starts inactive, so the full unfiltered list is shown.
        /// </summary>
        internal bool IsControlSpace;

        internal CustomVBCompletionProvider(bool isCtrlSpace = false)
        {
            this.IsControlSpace = isCtrlSpace;
        }

        protected override bool OnSessionOpening(ICompletionSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Sorting happens before the reordering below, so variables end up at the top still in
            // sorted order, and the remaining items stay sorted beneath them.
            session.SortItems();
            
            //Remove events and delegates, move variables to the top of the list
            Queue<ICompletionItem> namedReferenceQueue = new Queue<ICompletionItem>();

            // Walking from the end keeps the indices of items not yet visited valid while entries
            // are removed.
            for (int index = session.Items.Count - 1; index >= 0; index--)
            {
                var item = session.Items[index];

                if (FilterByImage(item, "Event", "Delegate"))
                {
                    session.Items.RemoveAt(index);
                }
                
                if (item.Tag is IVariableResolverResult)
                {
                    session.Items.RemoveAt(index);
                    namedReferenceQueue.Enqueue(item);
                }
            }

            // Items were enqueued from last to first, and each one is inserted at index 0, which
            // restores their original order. For [A, V1, B, V2] the queue is V2, V1. Inserting V2
            // and then V1 gives [V1, V2, A, B].
            while (namedReferenceQueue.Count > 0)
            {
                session.Items.Insert(0, namedReferenceQueue.Dequeue());
            }


            IDotNetContext context = session.Context as IDotNetContext;
            if (context != null)
            {
                // Category buttons are only added when there is no target expression, so lists
                // that follow a qualifier get none.
                if (context.TargetExpression == null)
                {
                    session.Filters.Add(CreateFilter("Methods", CommonImage.MethodPublic, "Method"));
                    session.Filters.Add(CreateFilter("Properties", CommonImage.PropertyPublic, "Property"));
                    session.Filters.Add(CreateFilter("Class", CommonImage.ClassPublic, "Class", "Interface", "Struct"));
                    session.Filters.Add(CreateFilter("Namespaces", CommonImage.Namespace, "Namespace", "StandardModule"));
                    session.Filters.Add(CreateFilter("Constants", CommonImage.ConstantPublic, "Constant", "Enumeration"));
                    session.Filters.Add(CreateFilter("Keywords", CommonImage.Keyword, "Keyword"));
                }
            }

            CompletionSession completionSession = session as CompletionSession;
            if (completionSession != null)
            {
                completionSession.MatchOptions = CompletionMatchOptions.IsCaseInsensitive;
                // With this set, items that don't match the typed text are hidden rather than just
                // left unselected.
                completionSession.CanFilterUnmatchedItems = true;
            }

            return true;
        }

        /// <summary>
        /// Returns true if the item has null text, or if its image type name starts with any of the
        /// given prefixes. For example, "Method" matches MethodPublic and "Event" matches any image
        /// name beginning with Event.
        /// </summary>
        private static bool FilterByImage(ICompletionItem item, params string[] filters)
        {
            bool result = item.Text == null;
            // Requires each item's image provider to be a CommonImageSourceProvider, because the
            // image kind is read from that type.
            string imageKind = ((CommonImageSourceProvider)item.ImageSourceProvider).ImageType.ToString();
            foreach (var filter in filters)
            {
                result = result || imageKind.StartsWith(filter);
            }
            return result;
        }

        /// <summary>
        /// Builds a 16x16 icon from the common image set and wraps it in a filter whose predicate
        /// is the same prefix match used above.
        /// </summary>
        private CompletionFilter CreateFilter(string name, CommonImage displayImage, params string[] filters)
        {
            Image img = new Image();
            img.Width = 16d;
            img.Height = 16d;
            img.Source = new CommonImageSourceProvider(displayImage).GetImageSource();

            // IsActive is taken from IsControlSpace at the moment the filter is created, so a
            // later change to the flag only affects sessions opened afterwards.
            return new CompletionFilter(name, (session, item) => FilterByImage(item, filters))
            {
                DisplayMode = CompletionFilterDisplayMode.ImageOnly,
                ToolTip = name,
                IsActive = !IsControlSpace,
                Content = img
            };
        }       
    }
}
