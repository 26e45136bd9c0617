/*
 * Enumerates four template targets: URL, JSON, form fields or plain text.
 */
namespace Cyrerix.Services.Devices;

public enum TemplateTarget
{
	Url,
	Json,
	Form,
	Text,
}
