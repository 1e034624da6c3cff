using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Audit;
using QuaraLia.Core.Services.VectorMemory;
using QuaraLia.Core.Services.Video;
using QuaraLia.Core.Services.Video.Ploticus;
using QuaraLia.Core.Services.Voice;
using QuaraLia.Core.Services.Wiki;
using QuaraLia.Headless.Services;
using QuaraLia.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaraLia.Headless.Settings;

namespace QuaraLia.Headless;

internal static partial class Program
{
}
