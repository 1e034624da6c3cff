// Project-wide using lines (moved here from the older PipeApiServer.17.cs, which stays out of the build).
global using System;
global using System.Collections.Concurrent;
global using System.Collections.Generic;
global using System.IO;
global using System.IO.Pipes;
global using System.Linq;
global using System.Reflection;
global using System.Text;
global using System.Text.Json;
global using System.Threading;
global using System.Threading.Tasks;
global using QuaraLia.Core.Models;
global using QuaraLia.Core.Abstractions;
global using QuaraLia.Core.Infrastructure;
