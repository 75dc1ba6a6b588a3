/*
 * Declares the composer's private enums for history places and quick scopes.
 */
using System.Windows.Controls;

namespace PdfAnnotator.Learning
{
    public partial class AskAiComposer : UserControl
    {
        private enum HistoryPlace { Doc, All, Favorites, Group }

        private enum QuickScope { Page, Chapter, All, Pages }
    }
}
