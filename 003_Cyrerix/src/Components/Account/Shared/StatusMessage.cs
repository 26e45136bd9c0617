using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Account.Shared;

/// <summary>
/// The message line of an account form; nothing is rendered while Message is empty.
/// </summary>
public class StatusMessage : ComponentBase
{
    [Parameter] public string? Message { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrEmpty(Message))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field-error auth-form-error");
        builder.AddAttribute(2, "role", "alert");
        builder.AddContent(3, Message);
        builder.CloseElement();
    }
}
