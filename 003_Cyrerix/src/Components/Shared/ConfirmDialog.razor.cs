/*
 * Wraps Modal as a confirm or cancel prompt, with ChildContent as the body beside an icon and two
 * footer buttons that invoke the parent's callbacks. The dialog keeps no state of its own. The
 * parent decides when to show it and sets Busy while the confirmed work runs. Danger, which is
 * true by default, switches the icon, its box and the confirm button between warning and neutral
 * styles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

public class ConfirmDialog : ComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// While Busy is true both buttons are disabled, so a second click cannot invoke OnConfirm or
    /// OnCancel again mid-operation.
    /// </summary>
    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public string ConfirmText { get; set; } = "Confirm";

    [Parameter]
    public string CancelText { get; set; } = "Cancel";

    [Parameter]
    public bool Danger { get; set; } = true;

    /// <summary>
    /// This value is passed unchanged to Modal as its MaxWidth.
    /// </summary>
    [Parameter]
    public string MaxWidth { get; set; } = "440px";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    __builder.OpenComponent<Modal>(0);
    __builder.AddComponentParameter(1, "Title", Title);
    // Any close that Modal raises goes to OnCancel, so dismissing the dialog counts as cancelling
    // it.
    __builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, OnCancel));
    __builder.AddComponentParameter(3, "ShowClose", false);
    __builder.AddComponentParameter(4, "MaxWidth", MaxWidth);
    __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) => {
    __builder2.OpenElement(6, "div");
    __builder2.AddAttribute(7, "class", "d-flex gap-3 align-items-start");
    __builder2.OpenElement(8, "div");
    __builder2.AddAttribute(9, "class", "icon-box icon-box-md " + (Danger ? "confirm-icon-danger" : "icon-box-muted"));
    __builder2.AddAttribute(10, "aria-hidden", "true");
    __builder2.OpenElement(11, "i");
    __builder2.AddAttribute(12, "class", "bi " + (Danger ? "bi-exclamation-triangle-fill" : "bi-question-circle"));
    __builder2.CloseElement();
    __builder2.CloseElement();
    __builder2.AddMarkupContent(13, "\r\n        ");
    __builder2.OpenElement(14, "div");
    __builder2.AddAttribute(15, "class", "flex-grow-1 confirm-body");
    __builder2.AddAttribute(16, "style", "min-width:0; color:var(--text-muted); line-height:1.55;");
    // A null ChildContent renders nothing, which leaves the body empty beside the icon.
    __builder2.AddContent(17, ChildContent);
    __builder2.CloseElement();
    __builder2.CloseElement();
    __builder2.AddMarkupContent(18, "\r\n    ");
    __builder2.OpenElement(19, "div");
    __builder2.AddAttribute(20, "class", "modal-footer");
    __builder2.OpenElement(21, "button");
    __builder2.AddAttribute(22, "type", "button");
    __builder2.AddAttribute(23, "class", "btn-ghost");
    __builder2.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
    // Blazor omits a boolean attribute whose value is false, so disabled appears only while Busy
    // is true.
    __builder2.AddAttribute(25, "disabled", Busy);
    __builder2.AddContent(26, CancelText);
    __builder2.CloseElement();
    __builder2.AddMarkupContent(27, "\r\n        ");
    __builder2.OpenElement(28, "button");
    __builder2.AddAttribute(29, "type", "button");
    __builder2.AddAttribute(30, "class", Danger ? "btn-danger" : "btn-accent");
    __builder2.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
    __builder2.AddAttribute(32, "disabled", Busy);
        // The spinner is aria-hidden, so assistive technology still announces only ConfirmText on
        // the busy button.
        if (Busy)
        {
    __builder2.AddMarkupContent(33, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>");
        }
    __builder2.AddContent(34, ConfirmText);
    __builder2.CloseElement();
    __builder2.CloseElement();
}));
    __builder.CloseComponent();
    }
}
