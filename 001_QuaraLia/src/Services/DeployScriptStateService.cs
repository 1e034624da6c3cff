using QuaraLia.Core.Services;
using QuaraLia.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace QuaraLia.Services;
