/*
 * Pairs a current and a latest version string in a record compared by value.
 */
using System.Net.Http;
using System.Runtime;

namespace QuaraLia.Services;

public record CliVersionInfo(string CurrentVersion, string LatestVersion);
