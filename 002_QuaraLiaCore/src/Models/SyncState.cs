using System;
using System.Collections.Generic;

namespace QuaraLia.Core.Models;

public class SyncState
{
    /// <summary>
    /// Defaults to the current machine's name when the object is created.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Both dictionaries map a section key to a timestamp and start empty.
    /// </summary>
    public Dictionary<string, DateTime> LastSyncedAt { get; set; } = new();
    public Dictionary<string, DateTime> LastLocalModifiedAt { get; set; } = new();

    /// <summary>
    /// True once the SSH section migration has been applied.
    /// </summary>
    public bool SshSectionMigrated { get; set; } = false;
}
