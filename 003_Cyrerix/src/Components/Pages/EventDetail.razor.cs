/*
 * Shows the detail page for one stored event, which can be a sensor reading, a camera image or a
 * normalized event, chosen by the route's path segment. After the first render the component reads
 * the user's tenant from the authentication state and calls Load. Load resets all view state,
 * fetches the main record through a section loader, then fetches the captured raw request, and
 * drops any result whose load version is no longer the latest. Rendering picks a not-found panel,
 * a loading skeleton or one of three event views, each with a tab bar and a raw-payload tab.
 * Camera snapshots report their detections into shared fields that drive the detection toggles and
 * the full-screen modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user. The three routes share one component and differ only in the path
/// segment, which Load looks for in the URI to decide what kind of record Id names. The :int
/// constraint keeps non-numeric ids from matching any of these routes.
/// </summary>
[Authorize]
[Route("/events/r/{Id:int}")]
[Route("/events/i/{Id:int}")]
[Route("/events/n/{Id:int}")]
[EventDetail.InteractiveServerRenderMode]
public class EventDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Set from the URI at the start of each Load. When neither flag is set, the page treats Id as
    /// a sensor reading id.
    /// </summary>
    private bool isImageEvent;
    private bool isNormalizedEvent;
    /// <summary>
    /// These hold the record fetched for the current route. Load clears all of them before
    /// fetching, so a previous Id's data never shows while a new one loads. rawRequest stays null
    /// both while loading and when nothing was captured, and RawPayloadPanel tells those cases
    /// apart through rawLoaded.
    /// </summary>
    private SensorReading? reading;
    private CameraImageInfo? cameraImage;
    private NormalizedEvent? normalizedEvent;
    private RawRequest? rawRequest;
    // Targeted loads: each finishes on its own, the page never blocks on all
    // of them.
    private bool eventLoaded, rawLoaded, notFound;
    /// <summary>
    /// The Id the latest Load started for. OnParametersSetAsync compares it with the Id parameter
    /// to notice that only the route id changed; it stays 0 until the first Load runs.
    /// </summary>
    private int _loadedId;
    /// <summary>
    /// Bumped by every Load. Each load keeps its own number and compares it with this field before
    /// writing state. When a newer load has started, late results from the older one are dropped.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Created in OnInitialized, so it is non-null before any render or Load. It is disposed with
    /// the component.
    /// </summary>
    private SectionLoader sections = null!;
    /// <summary>
    /// When non-null, the full-screen modal is open on this camera image id. It is set by clicking
    /// a snapshot, cleared by the modal's close callback and reset by Load.
    /// </summary>
    private int? fullscreenImageId;
    /// <summary>
    /// Filled by a CameraSnapshot's OnDetections callback once that snapshot has loaded its
    /// detections. Until then the detection toggles stay hidden, because they need its Items for
    /// their summary text.
    /// </summary>
    private StoredDetections? imageDetections;
    /// <summary>
    /// Parsed from the normalized event's RawPayload only for ObjectDetected and ObjectCleared
    /// events. Being non-null makes the Details tab available and adds the detection column there.
    /// </summary>
    private DetectionEventPayload? detectionPayload;

    /// <summary>
    /// Builds the page as one chain of checks. Not-found is tested before loading, so a missing
    /// record replaces the skeleton as soon as it is known. Then come the loading skeleton, the
    /// image view and the reading view. The normalized view is a separate if that only matches once
    /// its event is set, and the full-screen modal comes last so it can overlay any view. Sequence
    /// numbers are fixed per source position, which lets the renderer diff the same structure
    /// across renders.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sets the browser tab title. It is the same for every kind of event.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(2, "Event Detail — Cyrerix");
        }
        ));
        __builder.CloseComponent();
        // Shown when the fetch returned nothing, or returned a record outside the user's tenant.
        // Load sets notFound in both cases, so the two look identical here.
        if (notFound)
        {
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.Breadcrumb>(3);
                __builder.AddComponentParameter(4, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Cyrerix.Models.BreadcrumbItem>>(Crumbs));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(5, "\r\n    ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "panel text-center py-5");
            __builder.AddMarkupContent(8, "<i class=\"bi bi-exclamation-circle\" style=\"font-size:2rem; color:var(--text-muted); display:block; margin-bottom:0.75rem;\" aria-hidden=\"true\"></i>\r\n        ");
            __builder.AddMarkupContent(9, "<div class=\"panel-title mb-2\">Event not found</div>\r\n        ");
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "class", "btn-accent");
            // Goes back one step in the browser history through JS interop. It returns to whatever
            // page came before, which need not be the events list.
            __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                          () => JS.InvokeVoidAsync("history.back")
            ));
            __builder.AddMarkupContent(14, "<i class=\"bi bi-arrow-left me-1\" aria-hidden=\"true\"></i>Back\r\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (!eventLoaded)
        {
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.Breadcrumb>(15);
                __builder.AddComponentParameter(16, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Cyrerix.Models.BreadcrumbItem>>(Crumbs));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(17, "\r\n    ");
            __builder.AddMarkupContent(18, @"<div role=""status"" aria-busy=""true""><span class=""visually-hidden"">Loading…</span>
        <div class=""d-flex align-items-center gap-3 mb-4"" aria-hidden=""true""><span class=""skeleton"" style=""width:36px; height:36px; border-radius:50%;""></span>
            <span class=""skeleton"" style=""width:14rem; height:1.5rem;""></span></div>
        <div class=""row g-3"" aria-hidden=""true""><div class=""col-12 col-lg-6""><span class=""skeleton"" style=""width:100%; height:14rem;""></span></div>
            <div class=""col-12 col-lg-6""><span class=""skeleton"" style=""width:100%; height:14rem;""></span></div></div></div>");
        }
        else if (isImageEvent && cameraImage != null)
        {
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.Breadcrumb>(19);
                __builder.AddComponentParameter(20, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Cyrerix.Models.BreadcrumbItem>>(Crumbs));
                __builder.CloseComponent();
            }
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "d-flex align-items-center gap-3 mb-4");
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.IconButton>(23);
                __builder.AddComponentParameter(24, "Icon", "bi-arrow-left");
                __builder.AddComponentParameter(25, "Label", "Back");
                __builder.AddComponentParameter(26, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                    () => JS.InvokeVoidAsync("history.back")
                )));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(27, "\r\n        ");
            __builder.AddMarkupContent(28, "<h4 class=\"page-title mb-0\">Camera Image</h4>");
            __builder.CloseElement();
            // The tab bar is evaluated on every render. The Details tab therefore appears as soon
            // as HasEvidence becomes true, here always, since cameraImage is loaded.
            __builder.AddContent(29, TabBar);
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "role", "tabpanel");
            // The tabpanel id and aria-labelledby use the same TabId as the tab buttons. For the
            // Details tab, for example, the panel "panel-details" is labelled by the button
            // "tab-details".
            __builder.AddAttribute(32, "id", "panel-" + 
                                                      TabId(tab)
            );
            __builder.AddAttribute(33, "aria-labelledby", "tab-" + 
                                                            TabId(tab)
            );
            // Summary shows metadata and Details shows the image. Any other tab value, which here
            // can only be Raw, falls through to the raw payload panel.
            if (tab == EventTab.Summary)
            {
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "row g-3");
                __builder.OpenElement(36, "div");
                __builder.AddAttribute(37, "class", "col-12 col-lg-6");
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "panel h-100");
                __builder.AddMarkupContent(40, "<div class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Sensor</div>\r\n                        ");
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "d-flex flex-column gap-2");
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "info-cell");
                __builder.AddMarkupContent(45, "<div class=\"info-label\">Sensor</div>\r\n                                ");
                __builder.OpenElement(46, "div");
                __builder.AddAttribute(47, "class", "info-value");
                __builder.OpenElement(48, "a");
                __builder.AddAttribute(49, "href", "/sensors/" + 
                                                      cameraImage.SensorId
                );
                __builder.AddAttribute(50, "style", "color:var(--accent-text); text-decoration:none;");
                __builder.AddMarkupContent(51, "<i class=\"bi bi-camera\" aria-hidden=\"true\"></i> ");
                __builder.AddContent(52, 
                                                                                                               cameraImage.SensorName
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The place row and its link appear only for a positive SiteId. A SiteId of 0 or
                // below hides the row rather than linking to a place that cannot exist.
                if (cameraImage.SiteId > 0)
                {
                    __builder.OpenElement(53, "div");
                    __builder.AddAttribute(54, "class", "info-cell");
                    __builder.AddMarkupContent(55, "<div class=\"info-label\">Place</div>\r\n                                    ");
                    __builder.OpenElement(56, "div");
                    __builder.AddAttribute(57, "class", "info-value");
                    __builder.OpenElement(58, "a");
                    __builder.AddAttribute(59, "href", "/places/" + 
                                                        cameraImage.SiteId
                    );
                    __builder.AddAttribute(60, "style", "color:var(--text-primary); text-decoration:none;");
                    __builder.AddContent(61, "Place #");
                    __builder.AddContent(62, 
                                                                                                          cameraImage.SiteId
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(63, "div");
                __builder.AddAttribute(64, "class", "info-cell");
                __builder.AddMarkupContent(65, "<div class=\"info-label\">Taken</div>\r\n                                ");
                __builder.OpenElement(66, "div");
                __builder.AddAttribute(67, "class", "info-value");
                __builder.OpenElement(68, "time");
                __builder.AddContent(69, 
                                                     DisplayHelpers.Timestamp(cameraImage.Timestamp, Clock)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(70, "\r\n                            ");
                __builder.OpenElement(71, "div");
                __builder.AddAttribute(72, "class", "info-cell");
                __builder.AddMarkupContent(73, "<div class=\"info-label\">Size</div>\r\n                                ");
                __builder.OpenElement(74, "div");
                __builder.AddAttribute(75, "class", "info-value");
                __builder.AddContent(76, 
                                        cameraImage.Width
                );
                __builder.AddMarkupContent(77, " × ");
                __builder.AddContent(78, 
                                                                 cameraImage.Height
                );
                __builder.AddContent(79, " px");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (tab == EventTab.Details)
            {
                __builder.OpenElement(80, "div");
                __builder.AddAttribute(81, "class", "row g-3");
                __builder.OpenElement(82, "div");
                __builder.AddAttribute(83, "class", "col-12 col-lg-8");
                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "panel");
                __builder.OpenElement(86, "button");
                __builder.AddAttribute(87, "type", "button");
                __builder.AddAttribute(88, "class", "card-btn");
                __builder.AddAttribute(89, "style", "cursor:zoom-in;");
                __builder.AddAttribute(90, "aria-label", "View image full screen");
                // On the image route the page's Id is the camera image id itself, so the
                // full-screen modal opens on the same image shown inline.
                __builder.AddAttribute(91, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                          () => fullscreenImageId = Id
                ));
                {
                    __builder.OpenComponent<Cyrerix.Components.Shared.CameraSnapshot>(92);
                    // Passes the route Id as the snapshot's image id and asks it to load
                    // detections. Its OnDetections callback stores the result in imageDetections,
                    // which turns on the toggle below. ShowDetections follows the shared showBoxes
                    // flag.
                    __builder.AddComponentParameter(93, "ImageId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(
                                                        Id
                    ));
                    __builder.AddComponentParameter(94, "Alt", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                                   ImageAlt
                    ));
                    __builder.AddComponentParameter(95, "LoadDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                                                 true
                    ));
                    __builder.AddComponentParameter(96, "ShowDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                                                   showBoxes
                    ));
                    __builder.AddComponentParameter(97, "OnDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Cyrerix.Services.Detection.StoredDetections>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Cyrerix.Services.Detection.StoredDetections>(this, 
                                                                              d => imageDetections = d
                    )));
                    __builder.AddComponentParameter(98, "OverlayStyle", "width:100%");
                    __builder.AddComponentParameter(99, "Style", "width:100%; border-radius:var(--radius); display:block;");
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(100, "\r\n                        ");
                __builder.OpenElement(101, "div");
                __builder.AddAttribute(102, "class", "d-flex justify-content-between mt-2");
                __builder.AddAttribute(103, "style", "font-size:var(--fs-sm); color:var(--text-muted);");
                __builder.OpenElement(104, "span");
                __builder.AddMarkupContent(105, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
                __builder.OpenElement(106, "time");
                __builder.AddContent(107, 
                                                                                DisplayHelpers.Timestamp(cameraImage.Timestamp, Clock)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(108, "\r\n                            ");
                __builder.OpenElement(109, "span");
                __builder.AddContent(110, 
                                     cameraImage.Width
                );
                __builder.AddMarkupContent(111, " × ");
                __builder.AddContent(112, 
                                                              cameraImage.Height
                );
                __builder.AddContent(113, " px");
                __builder.CloseElement();
                __builder.CloseElement();
                // The toggle is drawn only after the snapshot has reported its detections.
                // Describe needs the detection items to build its summary text.
                if (
                             imageDetections is not null
                )
                {
                    __builder.OpenComponent<Cyrerix.Components.Shared.DetectionToggle>(114);
                    __builder.AddComponentParameter(115, "Summary", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                                 DetectionDisplay.Describe(imageDetections.Items)
                    ));
                    __builder.AddComponentParameter(116, "Class", "mt-2");
                    __builder.AddComponentParameter(117, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                 showBoxes
                    ));
                    // Two-way binds showBoxes. Every snapshot on the page, including the one in
                    // the modal, reads the same flag, so toggling here hides or shows boxes
                    // everywhere.
                    __builder.AddComponentParameter(118, "ShowChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                          __value => showBoxes = __value
                    , showBoxes))));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Reached for the Raw tab. The Details tab is always offered on this view, so no
                // other value lands here.
                __builder.AddContent(119, 
                     RawPayloadPanel
                );
            }
            __builder.CloseElement();
        }
        else if (!isImageEvent && reading != null)
        {
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.Breadcrumb>(120);
                __builder.AddComponentParameter(121, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Cyrerix.Models.BreadcrumbItem>>(Crumbs));
                __builder.CloseComponent();
            }
            __builder.OpenElement(122, "div");
            __builder.AddAttribute(123, "class", "d-flex align-items-center gap-3 mb-4");
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.IconButton>(124);
                __builder.AddComponentParameter(125, "Icon", "bi-arrow-left");
                __builder.AddComponentParameter(126, "Label", "Back");
                __builder.AddComponentParameter(127, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                    () => JS.InvokeVoidAsync("history.back")
                )));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(128, "\r\n        ");
            __builder.AddMarkupContent(129, "<h4 class=\"page-title mb-0\">Reading Event</h4>");
            __builder.CloseElement();
            __builder.AddContent(130, TabBar);
            __builder.OpenElement(131, "div");
            __builder.AddAttribute(132, "role", "tabpanel");
            __builder.AddAttribute(133, "id", "panel-" + 
                                                      TabId(tab)
            );
            __builder.AddAttribute(134, "aria-labelledby", "tab-" + 
                                                            TabId(tab)
            );
            if (tab == EventTab.Summary)
            {
                __builder.OpenElement(135, "div");
                __builder.AddAttribute(136, "class", "row g-3");
                __builder.OpenElement(137, "div");
                __builder.AddAttribute(138, "class", "col-12 col-lg-6");
                __builder.OpenElement(139, "div");
                __builder.AddAttribute(140, "class", "panel h-100");
                __builder.AddMarkupContent(141, "<div class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Event Details</div>\r\n                        ");
                __builder.OpenElement(142, "div");
                __builder.AddAttribute(143, "class", "d-flex flex-column gap-2");
                __builder.OpenElement(144, "div");
                __builder.AddAttribute(145, "class", "info-cell");
                __builder.AddMarkupContent(146, "<div class=\"info-label\">Timestamp</div>\r\n                                ");
                __builder.OpenElement(147, "div");
                __builder.AddAttribute(148, "class", "info-value");
                __builder.OpenElement(149, "time");
                __builder.AddContent(150, 
                                                     DisplayHelpers.Timestamp(reading.Timestamp, Clock)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(151, "\r\n                            ");
                __builder.OpenElement(152, "div");
                __builder.AddAttribute(153, "class", "info-cell");
                __builder.AddMarkupContent(154, "<div class=\"info-label\">Reported Value</div>\r\n                                ");
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "class", "info-value");
                __builder.AddAttribute(157, "style", "font-size:1.5rem; font-weight:700;");
                // FormatReading turns binary sensor values into words and appends the unit for
                // other types.
                __builder.AddContent(158, 
                                                         FormatReading(reading)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                // The sensor-type row is skipped when the reading carries no sensor object, so the
                // rest of the panel can render without it.
                if (reading.Sensor != null)
                {
                    __builder.OpenElement(159, "div");
                    __builder.AddAttribute(160, "class", "info-cell");
                    __builder.AddMarkupContent(161, "<div class=\"info-label\">Sensor Type</div>\r\n                                    ");
                    __builder.OpenElement(162, "div");
                    __builder.AddAttribute(163, "class", "info-value");
                    __builder.OpenElement(164, "span");
                    __builder.AddAttribute(165, "class", "type-chip");
                    __builder.AddContent(166, 
                                                             reading.Sensor.Type
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(167, "\r\n                ");
                __builder.OpenElement(168, "div");
                __builder.AddAttribute(169, "class", "col-12 col-lg-6");
                __builder.OpenElement(170, "div");
                __builder.AddAttribute(171, "class", "panel h-100");
                __builder.AddMarkupContent(172, "<div class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Sensor</div>");
                // Without a sensor object, the Sensor panel shows only its heading.
                if (reading.Sensor != null)
                {
                    __builder.OpenElement(173, "div");
                    __builder.AddAttribute(174, "class", "d-flex flex-column gap-2");
                    __builder.OpenElement(175, "div");
                    __builder.AddAttribute(176, "class", "info-cell");
                    __builder.AddMarkupContent(177, "<div class=\"info-label\">Sensor</div>\r\n                                    ");
                    __builder.OpenElement(178, "div");
                    __builder.AddAttribute(179, "class", "info-value");
                    __builder.OpenElement(180, "a");
                    __builder.AddAttribute(181, "href", "/sensors/" + 
                                                                 reading.SensorId
                    );
                    __builder.AddAttribute(182, "style", "color:var(--accent-text); text-decoration:none; font-weight:500;");
                    __builder.AddMarkupContent(183, "<i class=\"bi bi-arrow-right-circle me-1\" aria-hidden=\"true\"></i>");
                    __builder.AddContent(184, 
                                                                                                                 reading.Sensor.Name
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The place row needs the sensor's site object to show its name. The link
                    // itself uses the sensor's SiteId.
                    if (reading.Sensor.Site != null)
                    {
                        __builder.OpenElement(185, "div");
                        __builder.AddAttribute(186, "class", "info-cell");
                        __builder.AddMarkupContent(187, "<div class=\"info-label\">Place</div>\r\n                                        ");
                        __builder.OpenElement(188, "div");
                        __builder.AddAttribute(189, "class", "info-value");
                        __builder.OpenElement(190, "a");
                        __builder.AddAttribute(191, "href", "/places/" + 
                                                          reading.Sensor.SiteId
                        );
                        __builder.AddAttribute(192, "style", "color:var(--text-primary); text-decoration:none;");
                        __builder.AddContent(193, 
                                                                                               reading.Sensor.Site.Name
                        );
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(194, "div");
                    __builder.AddAttribute(195, "class", "info-cell");
                    __builder.AddMarkupContent(196, "<div class=\"info-label\">Status at event time</div>\r\n                                    ");
                    __builder.OpenElement(197, "div");
                    __builder.AddAttribute(198, "class", "info-value");
                    {
                        __builder.OpenComponent<Cyrerix.Components.Shared.StatusBadge>(199);
                        __builder.AddComponentParameter(200, "Sensor", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<Cyrerix.Models.SensorStatus>>(
                                                                                   reading.Sensor.Status
                        ));
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(201, "\r\n                                ");
                    __builder.OpenElement(202, "div");
                    __builder.AddAttribute(203, "class", "info-cell");
                    __builder.AddMarkupContent(204, "<div class=\"info-label\">Last seen</div>\r\n                                    ");
                    __builder.OpenElement(205, "div");
                    __builder.AddAttribute(206, "class", "info-value");
                    __builder.OpenElement(207, "time");
                    // Shows when the sensor was last seen, formatted through the tenant clock like
                    // every timestamp on this page.
                    __builder.AddContent(208, 
                                                         DisplayHelpers.Timestamp(reading.Sensor.LastSeen, Clock)
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Any tab other than Summary lands here. A reading never has evidence, so its tab
                // bar offers only Summary and Raw payload.
                __builder.AddContent(209, 
                     RawPayloadPanel
                );
            }
            __builder.CloseElement();
        }
        // A separate if rather than another else branch. When the normalized route is active,
        // reading and cameraImage stay null and the earlier branches do not match. Once notFound
        // is set, normalizedEvent is null and this block is skipped too.
        if (isNormalizedEvent && normalizedEvent != null)
        {
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.Breadcrumb>(210);
                __builder.AddComponentParameter(211, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Cyrerix.Models.BreadcrumbItem>>(Crumbs));
                __builder.CloseComponent();
            }
            __builder.OpenElement(212, "div");
            __builder.AddAttribute(213, "class", "d-flex align-items-center gap-3 mb-4");
            {
                __builder.OpenComponent<Cyrerix.Components.Shared.IconButton>(214);
                __builder.AddComponentParameter(215, "Icon", "bi-arrow-left");
                __builder.AddComponentParameter(216, "Label", "Back");
                __builder.AddComponentParameter(217, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                    () => JS.InvokeVoidAsync("history.back")
                )));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(218, "\r\n        ");
            __builder.OpenElement(219, "h4");
            __builder.AddAttribute(220, "class", "page-title mb-0");
            __builder.OpenElement(221, "i");
            // The heading icon class comes from the event's domain, for example "bi " + the
            // domain's icon + " me-2". The same lookup decorates the Domain chip below.
            __builder.AddAttribute(222, "class", "bi " + 
                                                                            DisplayHelpers.DomainIcon(normalizedEvent.Domain)
            + " me-2");
            __builder.AddAttribute(223, "aria-hidden", "true");
            __builder.CloseElement();
            __builder.AddMarkupContent(224, "Normalized Event\r\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddContent(225, TabBar);
            __builder.OpenElement(226, "div");
            __builder.AddAttribute(227, "role", "tabpanel");
            __builder.AddAttribute(228, "id", "panel-" + 
                                                      TabId(tab)
            );
            __builder.AddAttribute(229, "aria-labelledby", "tab-" + 
                                                            TabId(tab)
            );
            if (tab == EventTab.Summary)
            {
                __builder.OpenElement(230, "div");
                __builder.AddAttribute(231, "class", "row g-3");
                __builder.OpenElement(232, "div");
                __builder.AddAttribute(233, "class", "col-12 col-lg-6");
                __builder.OpenElement(234, "div");
                __builder.AddAttribute(235, "class", "panel h-100");
                __builder.AddMarkupContent(236, "<div class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Classification</div>\r\n                        ");
                __builder.OpenElement(237, "div");
                __builder.AddAttribute(238, "class", "d-flex flex-column gap-2");
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "class", "info-cell");
                __builder.AddMarkupContent(241, "<div class=\"info-label\">Domain</div>\r\n                                ");
                __builder.OpenElement(242, "div");
                __builder.AddAttribute(243, "class", "info-value");
                __builder.OpenElement(244, "span");
                __builder.AddAttribute(245, "class", "type-chip");
                __builder.OpenElement(246, "i");
                __builder.AddAttribute(247, "class", "bi " + 
                                                                                           DisplayHelpers.DomainIcon(normalizedEvent.Domain)
                + " me-1");
                __builder.AddAttribute(248, "aria-hidden", "true");
                __builder.CloseElement();
                __builder.AddContent(249, 
                                                                                                                                            normalizedEvent.Domain
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(250, "\r\n                            ");
                __builder.OpenElement(251, "div");
                __builder.AddAttribute(252, "class", "info-cell");
                __builder.AddMarkupContent(253, "<div class=\"info-label\">Category</div>\r\n                                ");
                __builder.OpenElement(254, "div");
                __builder.AddAttribute(255, "class", "info-value");
                __builder.OpenElement(256, "span");
                __builder.AddAttribute(257, "class", "type-chip");
                __builder.AddContent(258, 
                                                             normalizedEvent.Category
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(259, "\r\n                            ");
                __builder.OpenElement(260, "div");
                __builder.AddAttribute(261, "class", "info-cell");
                __builder.AddMarkupContent(262, "<div class=\"info-label\">Event Type</div>\r\n                                ");
                __builder.OpenElement(263, "div");
                __builder.AddAttribute(264, "class", "info-value");
                __builder.AddAttribute(265, "style", "font-weight:600;");
                __builder.AddContent(266, 
                                                             normalizedEvent.EventType
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(267, "\r\n                            ");
                __builder.OpenElement(268, "div");
                __builder.AddAttribute(269, "class", "info-cell");
                __builder.AddMarkupContent(270, "<div class=\"info-label\">Nature</div>\r\n                                ");
                __builder.OpenElement(271, "div");
                __builder.AddAttribute(272, "class", "info-value");
                __builder.AddContent(273, 
                                        normalizedEvent.Nature
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(274, "\r\n                            ");
                __builder.OpenElement(275, "div");
                __builder.AddAttribute(276, "class", "info-cell");
                __builder.AddMarkupContent(277, "<div class=\"info-label\">Severity</div>\r\n                                ");
                __builder.OpenElement(278, "div");
                __builder.AddAttribute(279, "class", "info-value");
                {
                    __builder.OpenComponent<Cyrerix.Components.Shared.SeverityBadge>(280);
                    __builder.AddComponentParameter(281, "Event", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<Cyrerix.Models.EventSeverity>>(
                                                                          normalizedEvent.Severity
                    ));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(282, "\r\n                            ");
                __builder.OpenElement(283, "div");
                __builder.AddAttribute(284, "class", "info-cell");
                __builder.AddMarkupContent(285, "<div class=\"info-label\">Timestamp</div>\r\n                                ");
                __builder.OpenElement(286, "div");
                __builder.AddAttribute(287, "class", "info-value");
                __builder.OpenElement(288, "time");
                __builder.AddContent(289, 
                                                     DisplayHelpers.Timestamp(normalizedEvent.Timestamp, Clock)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(290, "\r\n                            ");
                __builder.OpenElement(291, "div");
                __builder.AddAttribute(292, "class", "info-cell");
                __builder.AddMarkupContent(293, "<div class=\"info-label\">Received At</div>\r\n                                ");
                __builder.OpenElement(294, "div");
                __builder.AddAttribute(295, "class", "info-value");
                __builder.OpenElement(296, "time");
                __builder.AddContent(297, 
                                                     DisplayHelpers.Timestamp(normalizedEvent.ReceivedAt, Clock)
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(298, "\r\n                            ");
                __builder.OpenElement(299, "div");
                __builder.AddAttribute(300, "class", "info-cell");
                __builder.AddMarkupContent(301, "<div class=\"info-label\">Mapping Version</div>\r\n                                ");
                __builder.OpenElement(302, "div");
                __builder.AddAttribute(303, "class", "info-value text-muted small");
                __builder.AddContent(304, 
                                                                     normalizedEvent.MappingVersion
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(305, "\r\n\r\n                ");
                __builder.OpenElement(306, "div");
                __builder.AddAttribute(307, "class", "col-12 col-lg-6");
                __builder.OpenElement(308, "div");
                __builder.AddAttribute(309, "class", "panel h-100");
                __builder.AddMarkupContent(310, "<div class=\"text-muted small fw-semibold mb-3\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Source</div>\r\n                        ");
                __builder.OpenElement(311, "div");
                __builder.AddAttribute(312, "class", "d-flex flex-column gap-2");
                __builder.OpenElement(313, "div");
                __builder.AddAttribute(314, "class", "info-cell");
                __builder.AddMarkupContent(315, "<div class=\"info-label\">Source</div>\r\n                                ");
                __builder.OpenElement(316, "div");
                __builder.AddAttribute(317, "class", "info-value");
                // The source link follows a fixed order. A sensor id links to the sensor.
                // Otherwise a person id links to the person. Otherwise an Arming event with a site
                // links to that place's arming tab. Anything else is plain text. An event with
                // both a sensor id and a person id therefore links only to the sensor.
                if (normalizedEvent.SensorId.HasValue)
                {
                    __builder.OpenElement(318, "a");
                    __builder.AddAttribute(319, "href", "/sensors/" + 
                                                      normalizedEvent.SensorId
                    );
                    __builder.AddAttribute(320, "style", "color:var(--accent-text); text-decoration:none; font-weight:500;");
                    __builder.AddMarkupContent(321, "<i class=\"bi bi-arrow-right-circle me-1\" aria-hidden=\"true\"></i>");
                    __builder.AddContent(322, 
                                                                                                         normalizedEvent.SourceName
                    );
                    __builder.CloseElement();
                }
                else if (normalizedEvent.PersonId.HasValue)
                {
                    __builder.OpenElement(323, "a");
                    __builder.AddAttribute(324, "href", "/people/" + 
                                                           normalizedEvent.PersonId
                    );
                    __builder.AddAttribute(325, "style", "color:var(--accent-text); text-decoration:none; font-weight:500;");
                    __builder.AddMarkupContent(326, "<i class=\"bi bi-person-circle me-1\" aria-hidden=\"true\"></i>");
                    __builder.AddContent(327, 
                                                                                                       normalizedEvent.SourceName
                    );
                    __builder.CloseElement();
                }
                else if (normalizedEvent.Category == "Arming" && normalizedEvent.SiteId.HasValue)
                {
                    __builder.OpenElement(328, "a");
                    __builder.AddAttribute(329, "href", "/places/" + 
                                                       normalizedEvent.SiteId
                    + "?tab=arming");
                    __builder.AddAttribute(330, "style", "color:var(--accent-text); text-decoration:none; font-weight:500;");
                    __builder.AddMarkupContent(331, "<i class=\"bi bi-shield-check me-1\" aria-hidden=\"true\"></i>");
                    __builder.AddContent(332, 
                                                                                                      normalizedEvent.SourceName
                    );
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(333, "span");
                    __builder.AddContent(334, 
                                                                   normalizedEvent.SourceName ?? "—"
                    );
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(335, "\r\n                            ");
                __builder.OpenElement(336, "div");
                __builder.AddAttribute(337, "class", "info-cell");
                __builder.AddMarkupContent(338, "<div class=\"info-label\">Protocol</div>\r\n                                ");
                __builder.OpenElement(339, "div");
                __builder.AddAttribute(340, "class", "info-value");
                __builder.OpenElement(341, "span");
                __builder.AddAttribute(342, "class", "type-chip");
                __builder.AddContent(343, 
                                                             normalizedEvent.Protocol
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The source IP comes from the raw request, which loads after the event. Until the
                // raw section finishes, a skeleton holds the row's place. Afterwards the row
                // appears only when a request with a non-empty RemoteIp was found, and otherwise
                // it disappears.
                if (!rawLoaded)
                {
                    __builder.OpenElement(344, "div");
                    __builder.AddAttribute(345, "class", "info-cell");
                    __builder.AddMarkupContent(346, "<div class=\"info-label\">Source IP</div>\r\n                                    ");
                    __builder.OpenElement(347, "div");
                    __builder.AddAttribute(348, "class", "info-value");
                    {
                        __builder.OpenComponent<Cyrerix.Components.Shared.SkeletonBlock>(349);
                        __builder.AddComponentParameter(350, "Width", "8rem");
                        __builder.AddComponentParameter(351, "Height", "0.9rem");
                        __builder.AddComponentParameter(352, "Class", "skeleton-text");
                        __builder.AddComponentParameter(353, "Label", "Loading source address…");
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(rawRequest?.RemoteIp))
                {
                    __builder.OpenElement(354, "div");
                    __builder.AddAttribute(355, "class", "info-cell");
                    __builder.AddMarkupContent(356, "<div class=\"info-label\">Source IP</div>\r\n                                    ");
                    __builder.OpenElement(357, "div");
                    __builder.AddAttribute(358, "class", "info-value");
                    __builder.OpenElement(359, "code");
                    __builder.AddAttribute(360, "class", "integration-code");
                    __builder.AddContent(361, 
                                                                          rawRequest.RemoteIp
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Optional fields appear only when they hold text, so null and empty values both
                // leave no row behind.
                if (!string.IsNullOrEmpty(normalizedEvent.SiteName))
                {
                    __builder.OpenElement(362, "div");
                    __builder.AddAttribute(363, "class", "info-cell");
                    __builder.AddMarkupContent(364, "<div class=\"info-label\">Site</div>\r\n                                    ");
                    __builder.OpenElement(365, "div");
                    __builder.AddAttribute(366, "class", "info-value");
                    __builder.AddContent(367, 
                                                              normalizedEvent.SiteName
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(normalizedEvent.Zone))
                {
                    __builder.OpenElement(368, "div");
                    __builder.AddAttribute(369, "class", "info-cell");
                    __builder.AddMarkupContent(370, "<div class=\"info-label\">Zone</div>\r\n                                    ");
                    __builder.OpenElement(371, "div");
                    __builder.AddAttribute(372, "class", "info-value");
                    __builder.AddContent(373, 
                                                              normalizedEvent.Zone
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(normalizedEvent.DeviceId))
                {
                    __builder.OpenElement(374, "div");
                    __builder.AddAttribute(375, "class", "info-cell");
                    __builder.AddMarkupContent(376, "<div class=\"info-label\">Device ID</div>\r\n                                    ");
                    __builder.OpenElement(377, "div");
                    __builder.AddAttribute(378, "class", "info-value");
                    __builder.OpenElement(379, "code");
                    __builder.AddAttribute(380, "style", "font-size:var(--fs-xs);");
                    __builder.AddContent(381, 
                                                                      normalizedEvent.DeviceId
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The value row needs a numeric value. TypeOf looks up the event's sensor in the
                // cache to pick the sensor type used for styling and formatting.
                if (normalizedEvent.NumericValue.HasValue)
                {
                    __builder.OpenElement(382, "div");
                    __builder.AddAttribute(383, "class", "info-cell");
                    __builder.AddMarkupContent(384, "<div class=\"info-label\">Value</div>\r\n                                    ");
                    __builder.OpenElement(385, "div");
                    __builder.AddAttribute(386, "class", "info-value");
                    __builder.AddAttribute(387, "style", "font-size:1.3rem; font-weight:700;");
                    __builder.OpenElement(388, "span");
                    // When the sensor is not in the cache, the type argument falls back to the
                    // enum's default and the numeric value is passed as null. The styling is then
                    // chosen without the reading itself. The later arguments are fixed, apart from
                    // whether the event counts as a measurement.
                    __builder.AddAttribute(389, "class", 
                                                                 DisplayHelpers.SensorValueClass(
                                                            TypeOf(normalizedEvent) ?? default, 
                                                            TypeOf(normalizedEvent) is not null ? normalizedEvent.NumericValue : null,
                                                            default, "", DisplayHelpers.IsMeasurement(normalizedEvent))
                    );
                    __builder.AddContent(390, 
                                                                                                                                 DisplayHelpers.EventValue(normalizedEvent, TypeOf(normalizedEvent))
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The label reads "Back inside limit" for a Restore event and "Crossed limit" for
                // any other nature. Only the exact direction "low" prints "Low limit". Any other
                // direction, including null, prints "High limit" before the formatted limit and
                // unit.
                if (normalizedEvent.LimitValue.HasValue)
                {
                    __builder.OpenElement(391, "div");
                    __builder.AddAttribute(392, "class", "info-cell");
                    __builder.OpenElement(393, "div");
                    __builder.AddAttribute(394, "class", "info-label");
                    __builder.AddContent(395, 
                              normalizedEvent.Nature == EventNature.Restore ? "Back inside" : "Crossed"
                    );
                    __builder.AddContent(396, " limit");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(397, "\r\n                                    ");
                    __builder.OpenElement(398, "div");
                    __builder.AddAttribute(399, "class", "info-value");
                    __builder.AddContent(400, 
                                        normalizedEvent.LimitDirection == "low" ? "Low limit" : "High limit"
                    );
                    __builder.AddContent(401, " ");
                    __builder.AddContent(402, 
                                         DisplayHelpers.LimitText(normalizedEvent.LimitValue.Value, normalizedEvent.NumericUnit)
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Both coordinates must be present to draw the location row. The link carries the
                // raw values, while the text rounds each one to five decimals; for example,
                // 52.1234567 shows as 52.12346.
                if (normalizedEvent.Latitude.HasValue && normalizedEvent.Longitude.HasValue)
                {
                    __builder.OpenElement(403, "div");
                    __builder.AddAttribute(404, "class", "info-cell");
                    __builder.AddMarkupContent(405, "<div class=\"info-label\">Location</div>\r\n                                    ");
                    __builder.OpenElement(406, "div");
                    __builder.AddAttribute(407, "class", "info-value");
                    __builder.OpenElement(408, "a");
                    __builder.AddAttribute(409, "href", "https://www.openstreetmap.org/?mlat=" + 
                                                                                                             normalizedEvent.Latitude
                    + "&mlon=" + 
                                                                                                                                              normalizedEvent.Longitude
                    + "&zoom=16");
                    // Opens in a new tab, and rel="noopener" keeps the new page from reaching back
                    // to this window. The visually hidden span tells screen reader users the link
                    // leaves the page.
                    __builder.AddAttribute(410, "target", "_blank");
                    __builder.AddAttribute(411, "rel", "noopener");
                    __builder.AddAttribute(412, "style", "color:var(--accent-text); text-decoration:none;");
                    __builder.AddMarkupContent(413, "<i class=\"bi bi-geo-alt me-1\" aria-hidden=\"true\"></i>");
                    __builder.AddContent(414, 
                                                                        normalizedEvent.Latitude?.ToString("F5")
                    );
                    __builder.AddContent(415, ", ");
                    __builder.AddContent(416, 
                                                                                                              normalizedEvent.Longitude?.ToString("F5")
                    );
                    __builder.AddMarkupContent(417, "<span class=\"visually-hidden\"> (opens OpenStreetMap in a new tab)</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (tab == EventTab.Details)
            {
                // Both flags are computed once per render. An image counts when the event
                // references a clip or a still image. The image-route case can only hold if the
                // route flags overlap.
                var hasPayload = detectionPayload is not null;
                var hasImage = normalizedEvent.CameraClipId != null || normalizedEvent.CameraImageId != null
                    || (isImageEvent && cameraImage != null);
                __builder.OpenElement(418, "div");
                __builder.AddAttribute(419, "class", "panel");
                __builder.OpenElement(420, "div");
                __builder.AddAttribute(421, "class", "text-muted small fw-semibold mb-3");
                __builder.AddAttribute(422, "style", "text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);");
                // The heading is picked in order. A clip gives "Evidence". No image at all gives
                // "Detection", meaning only the payload column is shown. An image with a payload
                // gives "Evidence image", and an image alone gives "Camera image".
                __builder.AddContent(423, 
                         normalizedEvent.CameraClipId != null ? "Evidence" : !hasImage ? "Detection" : hasPayload ? "Evidence image" : "Camera image"
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(424, "\r\n                ");
                __builder.OpenElement(425, "div");
                __builder.AddAttribute(426, "class", "row g-3");
                if (hasImage)
                {
                    __builder.OpenElement(427, "div");
                    // The layout adapts to what is present. With both an image and a payload, the
                    // image takes eight of twelve columns on large screens and the payload four.
                    // Either one alone spans the full width.
                    __builder.AddAttribute(428, "class", "col-12 " + (
                                     hasPayload ? "col-lg-8" : ""
                    ));
                    // A clip plays first, using the still image as its poster when there is one.
                    if (normalizedEvent.CameraClipId != null)
                    {
                        __builder.OpenElement(429, "div");
                        // The bottom margin is added only when a still image follows below the
                        // clip. A null value leaves the class attribute off entirely.
                        __builder.AddAttribute(430, "class", 
                                        normalizedEvent.CameraImageId == null ? null : "mb-3"
                        );
                        {
                            __builder.OpenComponent<Cyrerix.Components.Shared.CameraClipPlayer>(431);
                            __builder.AddComponentParameter(432, "ClipId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(
                                          normalizedEvent.CameraClipId.Value
                            ));
                            __builder.AddComponentParameter(433, "PosterImageId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(
                                                      normalizedEvent.CameraImageId
                            ));
                            __builder.AddComponentParameter(434, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                                   EventClipLabel
                            ));
                            __builder.CloseComponent();
                        }
                        __builder.CloseElement();
                    }
                    if (normalizedEvent.CameraImageId != null)
                    {
                        // Copies the id into a local so the click handler keeps the id rendered
                        // here. It is not read back from normalizedEvent, which a newer Load may
                        // already have replaced.
                        var eventImageId = normalizedEvent.CameraImageId.Value;
                        __builder.OpenElement(435, "button");
                        __builder.AddAttribute(436, "type", "button");
                        __builder.AddAttribute(437, "class", "card-btn");
                        __builder.AddAttribute(438, "style", "cursor:zoom-in;");
                        __builder.AddAttribute(439, "aria-label", "View image full screen");
                        __builder.AddAttribute(440, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                              () => fullscreenImageId = eventImageId
                        ));
                        {
                            // This inline snapshot reports detections into the same
                            // imageDetections field the image view uses. Load clears it between
                            // events, so a previous event's detections cannot leak in.
                            __builder.OpenComponent<Cyrerix.Components.Shared.CameraSnapshot>(441);
                            __builder.AddComponentParameter(442, "ImageId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(
                                                            eventImageId
                            ));
                            __builder.AddComponentParameter(443, "Alt", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                                       EventImageAlt
                            ));
                            __builder.AddComponentParameter(444, "LoadDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                                                     true
                            ));
                            __builder.AddComponentParameter(445, "ShowDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                                                       showBoxes
                            ));
                            __builder.AddComponentParameter(446, "OnDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Cyrerix.Services.Detection.StoredDetections>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Cyrerix.Services.Detection.StoredDetections>(this, 
                                                                                  d => imageDetections = d
                            )));
                            __builder.AddComponentParameter(447, "OverlayStyle", "width:100%");
                            __builder.AddComponentParameter(448, "Style", "width:100%; border-radius:var(--radius); display:block;");
                            __builder.CloseComponent();
                        }
                        __builder.CloseElement();
                        // As in the image view, the toggle waits for this snapshot to report its
                        // detections.
                        if (
                             imageDetections is not null
                        )
                        {
                            __builder.OpenComponent<Cyrerix.Components.Shared.DetectionToggle>(449);
                            __builder.AddComponentParameter(450, "Summary", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                                     DetectionDisplay.Describe(imageDetections.Items)
                            ));
                            __builder.AddComponentParameter(451, "Class", "mt-2");
                            __builder.AddComponentParameter(452, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                     showBoxes
                            ));
                            __builder.AddComponentParameter(453, "ShowChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                              __value => showBoxes = __value
                            , showBoxes))));
                            __builder.CloseComponent();
                        }
                    }
                    __builder.CloseElement();
                }
                // Only detection events carry a parsed payload. The pattern also binds it to dp
                // for the cells below.
                if (detectionPayload is { } dp)
                {
                    // Only the exact kind "cleared" switches the wording to "No longer seen".
                    // Every other kind reads as "Appeared".
                    var cleared = dp.Kind == "cleared";
                    __builder.OpenElement(454, "div");
                    // The payload column takes four of twelve columns beside an image, or the full
                    // width when there is none. It stacks its cells vertically.
                    __builder.AddAttribute(455, "class", "col-12 " + (hasImage ? "col-lg-4" : "") + " d-flex flex-column gap-2 info-stack");
                    __builder.OpenElement(456, "div");
                    __builder.AddAttribute(457, "class", "info-cell");
                    __builder.OpenElement(458, "div");
                    __builder.AddAttribute(459, "class", "info-label");
                    __builder.AddContent(460, 
                                  cleared ? "No longer seen" : "Appeared"
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(461, "\r\n                                ");
                    __builder.OpenElement(462, "div");
                    __builder.AddAttribute(463, "class", "info-value");
                    // Group names are joined with commas, for example "person, vehicle" for two
                    // groups. An empty group list shows a dash.
                    __builder.AddContent(464, 
                                        dp.Groups.Count == 0 ? "—" : string.Join(", ", dp.Groups.Select(DetectionGroups.Name))
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The object table appears only when the payload lists at least one object.
                    // Its caption id ties the table to its label for assistive technology.
                    if (dp.Objects.Count > 0)
                    {
                        __builder.OpenElement(465, "div");
                        __builder.AddAttribute(466, "class", "info-cell");
                        __builder.AddMarkupContent(467, "<div class=\"info-label\" id=\"det-objects-title\">Objects in the picture</div>\r\n                                    ");
                        __builder.OpenElement(468, "table");
                        __builder.AddAttribute(469, "class", "data-table responsive");
                        __builder.AddAttribute(470, "aria-labelledby", "det-objects-title");
                        __builder.AddAttribute(471, "style", "font-size:var(--fs-sm);");
                        __builder.AddMarkupContent(472, "<thead><tr><th scope=\"col\">Object</th><th scope=\"col\">Confidence</th><th scope=\"col\">Region</th></tr></thead>\r\n                                        ");
                        __builder.OpenElement(473, "tbody");
                        // Rows are sorted by score, highest first. Scores of 0.4 and 0.9 list the
                        // 0.9 object on top. Equal scores keep their payload order, because
                        // OrderByDescending is a stable sort.
                        foreach (var o in dp.Objects.OrderByDescending(x => x.Score))
                        {
                            __builder.OpenElement(474, "tr");
                            __builder.OpenElement(475, "td");
                            __builder.AddAttribute(476, "data-label", "Object");
                            __builder.OpenElement(477, "span");
                            // The colour swatch takes a class from the label's detection group, so
                            // the table colours match the boxes drawn on the image. It is hidden
                            // from assistive technology because the noun beside it carries the
                            // meaning.
                            __builder.AddAttribute(478, "class", "det-swatch d-inline-block me-1 " + DetectionDisplay.GroupClass(o.Label));
                            __builder.AddAttribute(479, "aria-hidden", "true");
                            __builder.CloseElement();
                            __builder.AddContent(480, 
                                                                                                            DetectionGroups.NounOf(o.Label)
                            );
                            __builder.CloseElement();
                            __builder.AddMarkupContent(481, "\r\n                                                    ");
                            __builder.OpenElement(482, "td");
                            __builder.AddAttribute(483, "data-label", "Confidence");
                            __builder.AddContent(484, 
                                                                DetectionDisplay.Percent(o.Score)
                            );
                            __builder.CloseElement();
                            __builder.AddMarkupContent(485, "\r\n                                                    ");
                            __builder.OpenElement(486, "td");
                            __builder.AddAttribute(487, "data-label", "Region");
                            // Region names are joined with commas. An object with no regions shows
                            // a dash.
                            __builder.AddContent(488, 
                                                               o.Regions.Count == 0 ? "—" : string.Join(", ", o.Regions)
                            );
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(489, "div");
                    __builder.AddAttribute(490, "class", "info-cell");
                    __builder.AddMarkupContent(491, "<div class=\"info-label\">Analysed</div>\r\n                                ");
                    __builder.OpenElement(492, "div");
                    __builder.AddAttribute(493, "class", "info-value");
                    __builder.AddAttribute(494, "style", "font-size:var(--fs-sm);");
                    // Only the exact value "edge" is shown as running on the camera. Any other
                    // value, including null, reads as this server.
                    __builder.AddContent(495, 
                                        dp.RanOn == "edge" ? "On the camera's edge" : "On this server"
                    );
                    // The model name is appended only when set. For example, model "m1" adds ",
                    // model m1" after the location text.
                    __builder.AddContent(496, 
                               string.IsNullOrEmpty(dp.Model) ? "" : ", model " + dp.Model
                    );
                    __builder.AddMarkupContent(497, ",\r\n                                    frame of ");
                    __builder.OpenElement(498, "time");
                    __builder.AddContent(499, 
                                                          DisplayHelpers.Timestamp(dp.FrameUtc, Clock)
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.AddContent(500, 
                     RawPayloadPanel
                );
            }
            __builder.CloseElement();
        }
        // The modal renders whenever a full-screen id is set, whichever view is active. Its close
        // callback clears the id, which removes the modal on the next render.
        if (
            fullscreenImageId is { } fullscreenId
        )
        {
            __builder.OpenComponent<Cyrerix.Components.Shared.Modal>(501);
            __builder.AddComponentParameter(502, "Title", "Camera image, full screen");
            __builder.AddComponentParameter(503, "OnClose", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, 
                                                  () => fullscreenImageId = null
            )));
            __builder.AddComponentParameter(504, "MaxWidth", "min(98vw, 1800px)");
            __builder.AddAttribute(505, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<Cyrerix.Components.Shared.CameraSnapshot>(506);
                __builder2.AddComponentParameter(507, "ImageId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(
                                fullscreenId
                ));
                // The alt text follows the route. The image route describes cameraImage, and the
                // normalized route describes the event's source and time.
                __builder2.AddComponentParameter(508, "Alt", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                           isImageEvent ? ImageAlt : EventImageAlt
                ));
                // This snapshot loads detections and follows showBoxes, but has no OnDetections
                // callback. The toggle under it relies on imageDetections reported by the inline
                // snapshot.
                __builder2.AddComponentParameter(509, "LoadDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                         true
                ));
                __builder2.AddComponentParameter(510, "ShowDetections", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                           showBoxes
                ));
                __builder2.AddComponentParameter(511, "OverlayStyle", "margin:0 auto");
                __builder2.AddComponentParameter(512, "Style", "display:block; max-width:100%; max-height:calc(100dvh - 12rem); margin:0 auto; object-fit:contain;");
                __builder2.CloseComponent();
                if (
                     imageDetections is not null
                )
                {
                    // A third toggle bound to the same showBoxes flag. Switching boxes off in the
                    // modal also switches them off inline.
                    __builder2.OpenComponent<Cyrerix.Components.Shared.DetectionToggle>(513);
                    __builder2.AddComponentParameter(514, "Summary", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
                                             DetectionDisplay.Describe(imageDetections.Items)
                    ));
                    __builder2.AddComponentParameter(515, "Class", "justify-content-center mt-2");
                    __builder2.AddComponentParameter(516, "Show", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
                                     showBoxes
                    ));
                    __builder2.AddComponentParameter(517, "ShowChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                      __value => showBoxes = __value
                    , showBoxes))));
                    __builder2.CloseComponent();
                }
            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// The order of the members is also the display order of the tabs. Summary is 0, so it is the
    /// default value of tab.
    /// </summary>
    private enum EventTab { Summary, Details, Raw }
    /// <summary>
    /// The selected tab starts at Summary and Load resets it there. A previous event's Details tab
    /// cannot then stay selected on an event that has no evidence.
    /// </summary>
    private EventTab tab;
    /// <summary>
    /// Shared by every snapshot and toggle on the page. Detection boxes start visible.
    /// </summary>
    private bool showBoxes = true;

    /// <summary>
    /// True when there is anything for the Details tab to show. That means a loaded camera image on
    /// the image route, a parsed detection payload, or a normalized event that references a camera
    /// image or a clip.
    /// </summary>
    private bool HasEvidence =>
        (isImageEvent && cameraImage != null) || detectionPayload is not null
        || normalizedEvent?.CameraImageId is not null || normalizedEvent?.CameraClipId is not null;

    /// <summary>
    /// Summary and Raw payload are always offered. Details is inserted between them only when
    /// HasEvidence holds, so a reading shows two tabs and an image three.
    /// </summary>
    private IEnumerable<(EventTab Tab, string Label, string Icon)> Tabs
    {
        get
        {
            yield return (EventTab.Summary, "Summary", "bi-card-text");
            if (HasEvidence)
                yield return (EventTab.Details, "Details", "bi-camera");
            yield return (EventTab.Raw, "Raw payload", "bi-code-slash");
        }
    }

    /// <summary>
    /// Lower-cases the enum name for use in element ids. For example, EventTab.Raw becomes "raw",
    /// giving "tab-raw" and "panel-raw".
    /// </summary>
    private static string TabId(EventTab t) => t.ToString().ToLowerInvariant();

    /// <summary>
    /// Builds the tab list afresh on every render. Each iteration reuses the same sequence numbers,
    /// which fit the loop because each pass draws the same structure.
    /// </summary>
    private RenderFragment TabBar => __builder2 =>
    {
        __builder2.OpenElement(518, "div");
        __builder2.AddAttribute(519, "class", "tab-scroll d-flex mb-3");
        __builder2.AddAttribute(520, "role", "tablist");
        __builder2.AddAttribute(521, "aria-label", "Event sections");
        __builder2.AddAttribute(522, "style", "border-bottom:1px solid var(--border);");
        foreach (var (t, label, icon) in Tabs)
        {
            // Marks the current tab both visually, through the active class, and for assistive
            // technology, through aria-selected.
            var selected = tab == t;
            __builder2.OpenElement(523, "button");
            __builder2.AddAttribute(524, "type", "button");
            __builder2.AddAttribute(525, "role", "tab");
            __builder2.AddAttribute(526, "id", "tab-" + TabId(t));
            __builder2.AddAttribute(527, "aria-controls", "panel-" + TabId(t));
            __builder2.AddAttribute(528, "class", "tab-btn " + (selected ? "active" : ""));
            __builder2.AddAttribute(529, "aria-selected", selected ? "true" : "false");
            // Each button captures its own loop value t, so clicking it selects that tab and the
            // component re-renders with the matching panel.
            __builder2.AddAttribute(530, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => tab = t));
            __builder2.OpenElement(531, "i");
            __builder2.AddAttribute(532, "class", "bi " + icon);
            __builder2.AddAttribute(533, "aria-hidden", "true");
            __builder2.CloseElement();
            __builder2.AddContent(534, " ");
            __builder2.AddContent(535, label);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// The raw panel has three states. While the raw section runs it shows a skeleton. Once loaded
    /// with no captured request, it falls back to the event's stored payload or a notice. Otherwise
    /// it shows the request's method, path, time, source, client, headers and body.
    /// </summary>
    private RenderFragment RawPayloadPanel => __builder2 =>
    {
        __builder2.OpenElement(536, "div");
        __builder2.AddAttribute(537, "class", "panel");
        __builder2.AddMarkupContent(538, "<div class=\"text-muted small fw-semibold mb-1\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Raw request</div>\r\n        ");
        __builder2.AddMarkupContent(539, "<p class=\"field-help mb-3\">The request as Cyrerix received it.</p>");
        // rawLoaded is also set when the main record was missing, since no raw fetch follows in
        // that case. Without it, the skeleton here would never be replaced.
        if (!rawLoaded)
        {
            __builder2.AddMarkupContent(540, "<div role=\"status\" aria-busy=\"true\"><span class=\"visually-hidden\">Loading…</span>\r\n                <div aria-hidden=\"true\"><span class=\"skeleton skeleton-text mb-3\" style=\"width:40%;\"></span>\r\n                    <span class=\"skeleton skeleton-text mb-3\" style=\"width:25%;\"></span>\r\n                    <span class=\"skeleton mb-3\" style=\"width:100%; height:6rem;\"></span>\r\n                    <span class=\"skeleton\" style=\"width:100%; height:10rem;\"></span></div></div>");
        }
        else if (rawRequest is null)
        {
            // Only normalized events carry a stored payload. For readings and images, a missing
            // raw request always ends in the notice below.
            var fallback = normalizedEvent?.RawPayload;
            if (!string.IsNullOrEmpty(fallback))
            {
                __builder2.AddMarkupContent(541, "<p class=\"text-muted small mb-2\">No raw request was captured for this event. This is the payload stored with it:</p>\r\n                ");
                __builder2.OpenElement(542, "pre");
                __builder2.AddAttribute(543, "class", "integration-code mb-0");
                __builder2.AddAttribute(544, "style", "white-space:pre-wrap; max-height:480px; overflow-y:auto;");
                __builder2.AddContent(545, PrettyJson(fallback));
                __builder2.CloseElement();
            }
            else
            {
                __builder2.AddMarkupContent(546, "<div class=\"text-center py-4\"><i class=\"bi bi-database-x\" style=\"font-size:2rem; color:var(--text-muted); display:block; margin-bottom:0.75rem;\" aria-hidden=\"true\"></i>\r\n                    <div class=\"text-muted small\">No raw payload captured for this event.</div>\r\n                    <div class=\"text-muted x-small mt-1\">Raw capture was added in a later version — older events will not have this data.</div></div>");
            }
        }
        else
        {
            __builder2.OpenElement(547, "div");
            __builder2.AddAttribute(548, "class", "d-flex flex-column gap-3");

            __builder2.OpenElement(549, "div");
            __builder2.AddAttribute(550, "class", "d-flex gap-2 flex-wrap");
            __builder2.OpenElement(551, "span");
            __builder2.AddAttribute(552, "class", "type-chip");
            __builder2.AddContent(553, rawRequest.Method);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(554, "\r\n                    ");
            __builder2.OpenElement(555, "code");
            __builder2.AddAttribute(556, "style", "font-size:var(--fs-sm); color:var(--text-primary);");
            __builder2.AddContent(557, rawRequest.Path);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(558, "\r\n                    ");
            __builder2.OpenElement(559, "time");
            __builder2.AddAttribute(560, "class", "text-muted small ms-auto");
            __builder2.AddContent(561, DisplayHelpers.Timestamp(rawRequest.Timestamp, Clock));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(562, "\r\n\r\n                ");

            __builder2.OpenElement(563, "div");
            __builder2.AddMarkupContent(564, "<div class=\"field-label mb-1\">Source IP</div>\r\n                    ");
            __builder2.OpenElement(565, "code");
            __builder2.AddAttribute(566, "class", "integration-code");
            // An empty or null remote address shows "Not recorded" rather than an empty code
            // block.
            __builder2.AddContent(567, string.IsNullOrEmpty(rawRequest.RemoteIp) ? "Not recorded" : rawRequest.RemoteIp);
            __builder2.CloseElement();
            __builder2.CloseElement();

            // The client row appears only when the request recorded a client value.
            if (!string.IsNullOrEmpty(rawRequest.Client))
            {
                __builder2.OpenElement(568, "div");
                __builder2.AddMarkupContent(569, "<div class=\"field-label mb-1\">Client</div>\r\n                        ");
                __builder2.OpenElement(570, "code");
                __builder2.AddAttribute(571, "class", "integration-code");
                __builder2.AddContent(572, rawRequest.Client);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(573, "div");
            __builder2.AddMarkupContent(574, "<div class=\"field-label mb-1\">Headers</div>\r\n                    ");
            __builder2.OpenElement(575, "pre");
            __builder2.AddAttribute(576, "class", "integration-code mb-0");
            __builder2.AddAttribute(577, "style", "white-space:pre-wrap; max-height:240px; overflow-y:auto;");
            // Headers and body are both passed through PrettyJson. Valid JSON is re-indented, and
            // anything else is shown exactly as stored.
            __builder2.AddContent(578, PrettyJson(rawRequest.Headers));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(579, "\r\n\r\n                ");

            __builder2.OpenElement(580, "div");
            __builder2.AddMarkupContent(581, "<div class=\"field-label mb-1\">Body</div>\r\n                    ");
            __builder2.OpenElement(582, "pre");
            __builder2.AddAttribute(583, "class", "integration-code mb-0");
            __builder2.AddAttribute(584, "style", "white-space:pre-wrap; max-height:480px; overflow-y:auto;");
            __builder2.AddContent(585, PrettyJson(rawRequest.Body));
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    };

    /// <summary>
    /// Built fresh on each render, from two fixed crumbs plus a last one that names the current
    /// record. The last crumb has no link, since it is the page itself.
    /// </summary>
    private List<BreadcrumbItem> Crumbs
    {
        get
        {
            var items = new List<BreadcrumbItem>
            {
                new("Dashboard", "/"),
                new("All Events", "/events")
            };

            // Not-found wins over everything else. While nothing has loaded, none of the branches
            // match and only the two fixed crumbs show. For a normalized event the last crumb
            // reads, for example, "ObjectDetected — " followed by the formatted timestamp.
            if (notFound)
                items.Add(new BreadcrumbItem("Not Found", null));
            else if (isNormalizedEvent && normalizedEvent != null)
                items.Add(new BreadcrumbItem($"{normalizedEvent.EventType} — {DisplayHelpers.Timestamp(normalizedEvent.Timestamp, Clock)}", null));
            else if (isImageEvent && cameraImage != null)
                items.Add(new BreadcrumbItem($"Image — {DisplayHelpers.Timestamp(cameraImage.Timestamp, Clock)}", null));
            else if (reading != null)
                items.Add(new BreadcrumbItem(DisplayHelpers.Timestamp(reading.Timestamp, Clock), null));

            return items;
        }
    }

    /// <summary>
    /// Looks up the sensor type from the cache by the event's sensor id. The result is null when
    /// the event has no sensor id or the cache returns no sensor for it.
    /// </summary>
    private SensorType? TypeOf(Models.NormalizedEvent e) =>
        e.SensorId is int id ? SensorCache.GetById(id)?.Type : null;

    /// <summary>
    /// Alt text for the image route. It names the sensor and the time, or falls back to a generic
    /// phrase before the image has loaded.
    /// </summary>
    private string ImageAlt => cameraImage is null
        ? "Camera snapshot"
        : $"Camera image from {cameraImage.SensorName} at {DisplayHelpers.Timestamp(cameraImage.Timestamp, Clock)}";

    /// <summary>
    /// Alt text for normalized events. A missing source name becomes "the camera", as in "Camera
    /// image from the camera at" followed by the time.
    /// </summary>
    private string EventImageAlt => normalizedEvent is null
        ? "Camera image"
        : $"Camera image from {normalizedEvent.SourceName ?? "the camera"} at {DisplayHelpers.Timestamp(normalizedEvent.Timestamp, Clock)}";

    /// <summary>
    /// The accessible label passed to the clip player. It falls back in the same way as the event
    /// image's alt text.
    /// </summary>
    private string EventClipLabel => normalizedEvent is null
        ? "Video clip from the camera"
        : $"Video clip from {normalizedEvent.SourceName ?? "the camera"} at {DisplayHelpers.Timestamp(normalizedEvent.Timestamp, Clock)}";

    /// <summary>
    /// Bound from the {Id:int} route segment. Whether it names a reading, an image or a normalized
    /// event depends on which route matched.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    [Inject] private ILogger<EventDetail> Log { get; set; } = null!;
    /// <summary>
    /// Receives failures from any section. The loader's error callback forwards each one with a
    /// label for the part that failed.
    /// </summary>
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    /// <summary>
    /// Used only by TypeOf, to find a normalized event's sensor type without another database call.
    /// </summary>
    [Inject] private SensorCache SensorCache { get; set; } = null!;
    /// <summary>
    /// Formats every timestamp on the page, including the breadcrumbs, alt texts and labels.
    /// </summary>
    [Inject] private TenantClock Clock { get; set; } = null!;

    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Read once from the authentication state after the first render. Being non-empty also marks
    /// that the first load has already started.
    /// </summary>
    private string userId = "";
    /// <summary>
    /// Parsed from the tenant_id claim. It is 0 before the first render's lookup, and also when the
    /// claim is missing or not an integer. Every fetch and tenant check in Load uses this value.
    /// </summary>
    private int tenantId;

    protected override void OnInitialized()
    {
        // The loader is given a component name and logger. It is also given a callback that runs
        // each state change on the renderer's dispatcher and then re-renders, and an error
        // callback that reports through UiErrors.
        sections = new SectionLoader("EventDetail", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            (ex, what) => UiErrors.Report(ex, what));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs the initial load once, after the first render, so that render only shows the
        // skeleton. Later renders return at once. The userId check keeps a second first-render
        // pass from loading again once the user id is known.
        if (!firstRender || !string.IsNullOrEmpty(userId))
            return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The user id comes from the standard name-identifier claim, and a missing claim leaves it
        // empty.
        userId = authState.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "";
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;
        // Load starts only after the tenant is known, because every tenant check inside it
        // compares against tenantId.
        await Load();
    }

    // The same component instance is reused when only {Id} changes, which
    // leaves OnAfterRenderAsync with nothing to do - the page then keeps
    // showing the previous event. Reload here too.
    protected override async Task OnParametersSetAsync()
    {
        // Reloads only after the first load has finished its setup, which means a non-zero tenant
        // and a recorded id, and only when the route id differs. The first load itself still comes
        // from OnAfterRenderAsync.
        if (tenantId != 0 && _loadedId != 0 && _loadedId != Id)
            await Load();
    }

    private async Task Load()
    {
        // Takes a new version and copies Id and tenantId into locals. Callbacks that finish later
        // then keep using the values this load started with, even if the parameter changes
        // meanwhile.
        var version = ++_loadVersion;
        var id = Id;
        var tid = tenantId;
        _loadedId = id;
        // A URI containing "/events/n/" loads a normalized event and one containing "/events/i/"
        // loads an image. Anything else, such as the /events/r/ route, loads a reading.
        var normalized = Nav.Uri.Contains("/events/n/");
        var image = Nav.Uri.Contains("/events/i/");
        isNormalizedEvent = normalized;
        isImageEvent = image;
        // Clears every record, parsed payload, detection result and modal, and resets the flags to
        // loading. The previous event's data then cannot show while the new one is fetched.
        reading = null;
        cameraImage = null;
        normalizedEvent = null;
        rawRequest = null;
        detectionPayload = null;
        imageDetections = null;
        fullscreenImageId = null;
        eventLoaded = rawLoaded = notFound = false;
        tab = EventTab.Summary;

        // Checked at the start of every callback. If Id changes from 5 to 6 mid-fetch, the second
        // Load bumps the version, and when id 5's results arrive, Current() is false and they are
        // ignored.
        bool Current() => version == _loadVersion;
        sections.Begin();

        if (normalized)
        {
            // Fetches the event with the tenant passed along. A null result marks the page not
            // found, and detection events also get their payload parsed. The completion callback
            // flips eventLoaded.
            await sections.Section("event",
                () => DataService.GetNormalizedEventByIdAsync(id, tid),
                ev =>
                {
                    if (!Current()) return;
                    normalizedEvent = ev;
                    notFound = ev == null;
                    // Only the exact event types ObjectDetected and ObjectCleared are parsed.
                    // Other events keep detectionPayload null and get no detection column.
                    if (ev?.EventType is "ObjectDetected" or "ObjectCleared")
                        detectionPayload = DetectionEventPayload.Parse(ev.RawPayload);
                },
                () =>
                {
                    if (!Current()) return;
                    eventLoaded = true;
                    // With no event there is no raw fetch to follow, so the raw flag is set here
                    // to end the raw skeleton.
                    if (normalizedEvent == null) rawLoaded = true;
                });

            // The raw request is fetched only after the event section finishes, and only for a
            // found event that still belongs to the current load. The found event is passed to the
            // service, not just its id.
            if (normalizedEvent is { } found && Current())
            {
                await sections.Section("raw",
                    () => DataService.GetRawRequestForEventAsync(found),
                    r => { if (Current()) rawRequest = r; },
                    () => { if (Current()) rawLoaded = true; });
            }
        }
        else if (image)
        {
            // The image service is called without the tenant. The tenant is checked afterwards
            // against the image's own TenantId.
            await sections.Section("image",
                () => DataService.GetCameraImageInfoAsync(id),
                img =>
                {
                    if (!Current()) return;
                    // An image from another tenant is treated exactly like a missing one.
                    // cameraImage stays null and the not-found panel shows.
                    cameraImage = img is { } i && i.TenantId == tid ? i : null;
                    notFound = cameraImage == null;
                },
                () =>
                {
                    if (!Current()) return;
                    eventLoaded = true;
                    // As with events, no raw fetch follows a missing or foreign image, so the raw
                    // flag is set here.
                    if (cameraImage == null) rawLoaded = true;
                });

            if (cameraImage != null && Current())
            {
                await sections.Section("raw",
                    () => DataService.GetRawRequestForImageAsync(id),
                    r => { if (Current()) rawRequest = r; },
                    () => { if (Current()) rawLoaded = true; });
            }
        }
        else
        {
            await sections.Section("reading",
                () => DataService.GetReadingByIdAsync(id),
                r =>
                {
                    if (!Current()) return;
                    // The property pattern needs the reading, its Sensor and the sensor's Site all
                    // non-null, with the site's tenant matching. A reading whose sensor has no
                    // site is therefore shown as not found.
                    var inTenant = r is { Sensor.Site.TenantId: var sTid } && sTid == tid;
                    reading = inTenant ? r : null;
                    notFound = !inTenant;
                },
                () =>
                {
                    if (!Current()) return;
                    eventLoaded = true;
                    if (reading == null) rawLoaded = true;
                });

            // The raw request for a reading is fetched by the reading id, once the reading has
            // passed the tenant check.
            if (reading != null && Current())
            {
                await sections.Section("raw",
                    () => DataService.GetRawRequestForReadingAsync(id),
                    r => { if (Current()) rawRequest = r; },
                    () => { if (Current()) rawLoaded = true; });
            }
        }

        // Writes the loader's summary only for the load that is still current, so a superseded
        // load leaves no summary.
        if (Current())
            sections.LogSummary("loaded", id);
    }

    /// <summary>
    /// Disposes the section loader when the component leaves the page.
    /// </summary>
    public void Dispose() => sections.Dispose();

    /// <summary>
    /// Pattern-matches on the sensor's type. For a PIR motion sensor, a value of 1 reads "Motion
    /// Detected" and anything else "No Motion". For a door contact, 1 reads "Open" and anything
    /// else "Closed". Other types print the value followed by the unit, so 20 with unit "%" gives
    /// "20%". A reading without a sensor prints the bare value.
    /// </summary>
    private string FormatReading(SensorReading r) => r.Sensor?.Type switch
    {
        Models.SensorType t when t == Models.SensorType.PirMotion => r.Value == 1 ? "Motion Detected" : "No Motion",
        Models.SensorType t when t == Models.SensorType.DoorContact => r.Value == 1 ? "Open" : "Closed",
        _ => $"{r.Value}{r.Sensor?.Unit}"
    };

    // Indents JSON for reading; anything that does not parse is shown as is.
    private static string PrettyJson(string json)
    {
        try
        {
            // Parses the text and writes it back out indented. For example, {"a":1} comes out on
            // three lines with the key indented. The document is disposed as soon as it has been
            // serialized.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(
                doc, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (System.Text.Json.JsonException)
        {
            // Text that is not JSON, such as a form-encoded body like a=1&b=2, comes back
            // unchanged for display.
            return json;
        }
    }

    /// <summary>
    /// A private attribute that gives this component interactive server rendering. It is applied
    /// through the EventDetail.InteractiveServerRenderMode attribute on the class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
