/*
 * Renders a single plain Apply button that forwards clicks to the parent's OnApply callback. It
 * renders nothing while AutoCommit or ReadOnly is set, so editors that save on every change show
 * no button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// Renders the editor's explicit Apply button — nothing when the editor auto-commits or is read-only.
public class EditorApply : ComponentBase
{
    [Parameter] public bool AutoCommit { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public EventCallback OnApply { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any frame is emitted leaves an empty render tree.
        if (AutoCommit || ReadOnly)
            return;

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn-accent w-100 mt-2");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnApply));
        builder.AddContent(4, "Apply");
        builder.CloseElement();
    }
}
