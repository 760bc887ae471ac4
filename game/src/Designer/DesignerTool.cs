using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game.Designer
{
    /// <summary>
    /// A panel that makes up one tab of the designer.
    /// Reaches shared designer state through DesignerApp.
    /// </summary>
    public abstract partial class DesignerTool : VBoxContainer
    {
        /// <summary>
        /// Stays null until assigned from outside; nothing in this base class sets it, so the
        /// virtual members here never read it, and an override that does must run only after App
        /// has been set.
        /// </summary>
        public DesignerApp App { get; set; }

        /// <summary>Rebuild this tool's lists/detail from the current DesignerApp state.</summary>
        public virtual void Refresh() { }

        /// <summary>Called just before this tab is shown.</summary>
        public virtual void Shown() { }

        /// <summary>
        /// Select the list entry for <paramref name="key"/>. Each tool implements this for its own item types.
        /// </summary>
        public virtual void Select(string key) { }

        /// <summary>
        /// Put the caret in this tool's search field.
        /// </summary>
        public virtual void FocusSearch() { }

        /// <summary>
        /// True when this tool is the kind that <see cref="Focus"/> can land on for the given issue.
        /// </summary>
        public virtual bool Handles(Issue issue) => false;

        /// <summary>
        /// Jump to the location of <paramref name="issue"/>. Only valid when <see cref="Handles"/> returned true.
        /// </summary>
        public virtual void Focus(Issue issue) { }
    }
}
