using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Shared;

/// <summary>
/// The bot-trap fields of a form bound to a model named Input: they post Input.TrapToken,
/// Input.TrapProof (filled by the submit handler in App.razor) and the decoy Input.Website, which is
/// kept off screen and out of the tab order so people leave it empty.
/// </summary>
public class BotTrapFields : ComponentBase
{
    [Inject] private BotTrap BotTrap { get; set; } = default!;

    /// <summary>Prefix of the decoy field's id, so two forms on a page get distinct ids.</summary>
    [Parameter] public string IdPrefix { get; set; } = "form";

    private string token = "";

    protected override void OnInitialized() => token = BotTrap.IssueToken();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "hidden");
        builder.AddAttribute(2, "name", "Input.TrapToken");
        builder.AddAttribute(3, "value", token);
        builder.AddAttribute(4, "data-bot-token", true);
        builder.CloseElement();

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "hidden");
        builder.AddAttribute(7, "name", "Input.TrapProof");
        builder.AddAttribute(8, "value", "");
        builder.AddAttribute(9, "data-bot-proof", true);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.AddAttribute(12, "style", "position:absolute; left:-10000px; width:1px; height:1px; overflow:hidden;");
        builder.AddMarkupContent(13, $"<label for=\"{IdPrefix}-website\">Website</label>");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "text");
        builder.AddAttribute(16, "id", IdPrefix + "-website");
        builder.AddAttribute(17, "name", "Input.Website");
        builder.AddAttribute(18, "value", "");
        builder.AddAttribute(19, "tabindex", "-1");
        builder.AddAttribute(20, "autocomplete", "off");
        builder.CloseElement();
        builder.CloseElement();
    }
}
