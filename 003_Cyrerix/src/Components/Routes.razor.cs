using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Account.Shared;
using Cyrerix.Components.Layout;
using Cyrerix.Models;
using Cyrerix.Data;
using Cyrerix.Services;

namespace Cyrerix.Components;

public partial class Routes : ComponentBase;
