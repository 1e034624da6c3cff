/*
 * Shows the vault's secrets as a list filtered by category, and edits one entry at a time in a
 * side panel. The constructor takes a snapshot from the vault service into _entries, and
 * RefreshList wraps each entry in an EntryListItem row for display. Adding a secret or
 * double-clicking a row fills the panel. SaveEdit_Click validates the input, writes through
 * AddOrUpdate, then reloads the snapshot. Allowlist edits live in three checkboxes and two
 * observable collections until save, and are copied onto the entry only then. Reveal, copy and
 * allowlist changes are reported to the optional audit service, and vault changes raised elsewhere
 * trigger a reload on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;
using WpfClipboard = System.Windows.Clipboard;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using CoreSettings = QuaraLia.Core.Services.SettingsService;
using WpfMessageBox = System.Windows.MessageBox;

namespace QuaraLia;

public partial class SecretVaultDialog : Window
{
    /// <summary>
    /// Owns storage; every add, update and remove goes through it, and _entries is re-read from it
    /// afterwards.
    /// </summary>
    private readonly SecretVaultService _vault;
    /// <summary>
    /// Snapshot from GetAll, used to find the full entry behind a row by Id; it is replaced after
    /// each change, not patched.
    /// </summary>
    private List<VaultEntry> _entries;
    /// <summary>
    /// Id of the entry open in the edit panel; null means a new entry is being created, which makes
    /// a secret value mandatory on save.
    /// </summary>
    private string? _editId;
    /// <summary>
    /// Null shows every category.
    /// </summary>
    private VaultCategory? _filterCategory;

    /// <summary>
    /// Every use is null-conditional, so when this is unset, reveals, copies and allowlist changes
    /// are simply not logged.
    /// </summary>
    public QuaraLia.Services.SecretVaultAuditService? AuditService { get; set; }

    /// <summary>
    /// The category combo box holds these label strings, and save maps a label back to its category
    /// by reverse lookup, so labels must stay distinct.
    /// </summary>
    private static readonly Dictionary<VaultCategory, string> CategoryLabels = new()
    {
        { VaultCategory.ApiKey, "API Key" },
        { VaultCategory.Password, "Password" },
        { VaultCategory.Token, "Token" },
        { VaultCategory.Ssh, "SSH" },
        { VaultCategory.Credential, "Credential" },
        { VaultCategory.Other, "Other" },
    };

    /// <summary>
    /// Working copies of the entry's allowlist while editing; they reach the entry only in
    /// ApplyAllowlistToEntry on save, so Cancel discards them.
    /// </summary>
    private readonly ObservableCollection<string> _allowedHosts = [];
    private readonly ObservableCollection<string> _allowedOrigins = [];

    public SecretVaultDialog(SecretVaultService vault)
    {
        // Named controls are null until InitializeComponent runs, so it must come before any use
        // of them.
        InitializeComponent();
        _vault = vault;
        _entries = vault.GetAll();

        EditCategory.ItemsSource = CategoryLabels.Values.ToList();
        EditCategory.SelectedIndex = 0;

        RefreshList();
        // The handler is detached on Closed so the service stops calling into, and holding on to,
        // a closed window.
        _vault.OnVaultChanged += OnExternalVaultChanged;
        Closed += (_, _) => _vault.OnVaultChanged -= OnExternalVaultChanged;
    }

    private void OnExternalVaultChanged()
    {
        // The event may be raised off the UI thread; BeginInvoke queues the reload on the
        // dispatcher, where the controls and _entries are used.
        Dispatcher.BeginInvoke(() =>
        {
            _entries = _vault.GetAll();
            RefreshList();
        });
    }

    private void RefreshList()
    {
        // Returns early if called before the list control exists.
        if (EntryList == null) return;
        var filtered = _filterCategory.HasValue
            ? _entries.Where(e => e.Category == _filterCategory.Value).ToList()
            : _entries;

        // Rows are rebuilt on every refresh, so any revealed value and decrypted cache is dropped;
        // each row gets the decrypt function and decrypts only when asked.
        EntryList.ItemsSource = filtered.Select(e => new EntryListItem(e, _vault.GetDecryptedValue)).ToList();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb) return;
        // The All button or an untagged button clears the filter; a tag that doesn't parse as a
        // category keeps the previous filter but still refreshes.
        if (rb == FilterAll || rb.Tag == null)
        {
            _filterCategory = null;
        }
        else if (Enum.TryParse<VaultCategory>(rb.Tag.ToString(), out var cat))
        {
            _filterCategory = cat;
        }
        RefreshList();
    }

    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RemoveButton.IsEnabled = EntryList.SelectedItem != null;
    }

    private void EntryList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (EntryList.SelectedItem is not EntryListItem item) return;
        // A row holds display fields only, so the full VaultEntry is looked up by Id in the
        // snapshot.
        var entry = _entries.FirstOrDefault(en => en.Id == item.Id);
        if (entry == null) return;

        _editId = entry.Id;
        EditName.Text = entry.Name;
        EditCategory.SelectedItem = CategoryLabels.GetValueOrDefault(entry.Category, "Other");
        // The stored value is never loaded into the box; leaving it empty on save keeps the
        // existing ciphertext.
        EditValue.Password = "";
        EditNotes.Text = entry.Notes ?? "";
        EditTags.Text = string.Join(", ", entry.Tags);
        EditExpiry.SelectedDate = entry.ExpiresAt;
        EditWarningDays.Text = entry.WarningDays.ToString();
        LoadAllowlistState(entry);
        EditTabControl.SelectedIndex = 0;

        EditPanel.Visibility = Visibility.Visible;
    }

    private void AddEntry_Click(object sender, RoutedEventArgs e)
    {
        // Null _editId marks this as a new entry for SaveEdit_Click.
        _editId = null;
        EditName.Text = "";
        EditCategory.SelectedIndex = 0;
        EditValue.Password = "";
        EditNotes.Text = "";
        EditTags.Text = "";
        EditExpiry.SelectedDate = null;
        EditWarningDays.Text = "14";
        LoadAllowlistState(null);
        EditTabControl.SelectedIndex = 0;

        EditPanel.Visibility = Visibility.Visible;
        EditName.Focus();
    }

    private void RemoveEntry_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is not EntryListItem item) return;
        var entry = _entries.FirstOrDefault(en => en.Id == item.Id);
        if (entry == null) return;

        if (WpfMessageBox.Show($"Remove secret \"{entry.Name}\"?", "Confirm Removal", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The snapshot is re-read after removal rather than edited locally.
        _vault.Remove(entry.Id);
        _entries = _vault.GetAll();

        // Closes the panel if it was editing the removed entry; otherwise a save would fall back
        // to creating a new entry with the same Id.
        if (_editId == entry.Id)
        {
            _editId = null;
            EditPanel.Visibility = Visibility.Collapsed;
        }

        RefreshList();
    }

    private void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        var name = EditName.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            WpfMessageBox.Show("Name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Check for duplicate name
        var existing = _vault.GetByName(name);
        // A match with the same Id is the entry being edited, so saving under its own name passes.
        if (existing != null && existing.Id != _editId)
        {
            WpfMessageBox.Show($"A secret named \"{name}\" already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Empty text or text that isn't a number fails TryParse, and negatives are rejected; "0"
        // is accepted.
        if (!int.TryParse(EditWarningDays.Text.Trim(), out var warningDays) || warningDays < 0)
        {
            WpfMessageBox.Show("Warning days must be a non-negative number.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedLabel = EditCategory.SelectedItem as string ?? "Other";
        // Reverse lookup from label to category; if no label matches, FirstOrDefault yields a
        // default pair whose Key is VaultCategory's default value.
        var category = CategoryLabels.FirstOrDefault(kv => kv.Value == selectedLabel).Key;
        // For example " a, ,b " gives ["a", "b"]: entries are trimmed and empty ones dropped.
        var tags = EditTags.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length > 0).ToList();

        VaultEntry entry;
        if (_editId != null)
        {
            // Edits change the snapshot's object in place; if the Id is no longer in the snapshot,
            // a fresh entry carrying that Id is built.
            entry = _entries.FirstOrDefault(en => en.Id == _editId) ?? new VaultEntry { Id = _editId };
        }
        else
        {
            entry = new VaultEntry();
        }

        // Captured before any field changes, and copied with ToList, because ApplyAllowlistToEntry
        // clears AllowedActions in place and would otherwise alter this record too.
        var oldAllowlist = new QuaraLia.Services.AllowlistChangeRecord(
            entry.AllowedActions.ToList(),
            entry.AllowedOrigins.ToList(),
            entry.AllowedHosts.ToList());

        entry.Name = name;
        entry.Category = category;
        entry.Notes = string.IsNullOrWhiteSpace(EditNotes.Text) ? null : EditNotes.Text.Trim();
        entry.Tags = tags;
        // Only the date part is kept, and it is labelled UTC without conversion, so a picked day
        // becomes midnight of that day marked as UTC.
        entry.ExpiresAt = EditExpiry.SelectedDate?.Date is { } expDate
            ? DateTime.SpecifyKind(expDate, DateTimeKind.Utc)
            : null;
        entry.WarningDays = warningDays;
        ApplyAllowlistToEntry(entry);

        var newAllowlist = new QuaraLia.Services.AllowlistChangeRecord(
            entry.AllowedActions.ToList(),
            entry.AllowedOrigins.ToList(),
            entry.AllowedHosts.ToList());

        // Encrypt the value if provided
        if (!string.IsNullOrEmpty(EditValue.Password))
        {
            // An empty result from Protect is treated as an encryption failure, and nothing is
            // saved.
            var protected_ = CoreSettings.Protect(EditValue.Password);
            if (string.IsNullOrEmpty(protected_))
            {
                WpfMessageBox.Show("Failed to encrypt secret value.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            entry.ValueProtected = protected_;
        }
        else if (_editId == null)
        {
            WpfMessageBox.Show("Secret value is required for new entries.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _vault.AddOrUpdate(entry);

        // Compared as sets, so a change of order alone is not logged as an allowlist change.
        if (!AllowlistEquals(oldAllowlist, newAllowlist))
        {
            AuditService?.LogAllowlistChanged(entry.Name, entry.Id, oldAllowlist, newAllowlist);
        }

        // Reloads from the service so the list shows what was stored.
        _entries = _vault.GetAll();
        EditPanel.Visibility = Visibility.Collapsed;
        RefreshList();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the panel; the working allowlist and the fields stay as they are until the
        // panel is opened again.
        EditPanel.Visibility = Visibility.Collapsed;
    }

    private void RevealValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not EntryListItem item) return;
        // ToggleReveal returns true only when the row switches to revealed, so hiding a value is
        // not logged.
        if (item.ToggleReveal())
        {
            AuditService?.LogSecretAccessed(item.Name, item.Id, "reveal");
        }
    }

    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not EntryListItem item) return;
        // Decrypts fresh from the service rather than using the row's reveal cache; an empty
        // result is treated as a failure.
        var value = _vault.GetDecryptedValue(item.Id);
        if (string.IsNullOrEmpty(value))
        {
            WpfMessageBox.Show("Failed to decrypt this secret (it may have been created on another machine).", "Secret Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // The text goes into a DataObject together with named Windows clipboard formats that
            // clipboard monitors, clipboard history and cloud clipboard read to decide whether to
            // handle the copy.
            var data = new DataObject();
            data.SetText(value);
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream());
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
            // Passing true keeps the data on the clipboard after the application exits.
            System.Windows.Clipboard.SetDataObject(data, true);
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show($"Failed to copy to clipboard: {ex.Message}", "Secret Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Logged only after the clipboard write succeeded.
        AuditService?.LogSecretAccessed(item.Name, item.Id, "copy");
        btn.Content = "Copied!";
        // Each click starts its own timer, which resets the label after 1.5 seconds and then stops
        // itself.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) => { btn.Content = "Copy"; timer.Stop(); };
        timer.Start();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void LoadAllowlistState(VaultEntry? entry)
    {
        // Comparing with true makes a null entry leave every box unchecked.
        ChkSshExec.IsChecked = entry?.AllowedActions.Contains("ssh.exec") == true;
        ChkHttpGet.IsChecked = entry?.AllowedActions.Contains("http.get") == true;
        ChkHttpPost.IsChecked = entry?.AllowedActions.Contains("http.post") == true;

        _allowedHosts.Clear();
        if (entry?.AllowedHosts is { } hosts)
            foreach (var h in hosts) _allowedHosts.Add(h);

        _allowedOrigins.Clear();
        if (entry?.AllowedOrigins is { } origins)
            foreach (var o in origins) _allowedOrigins.Add(o);

        // The rows, panel visibility and input boxes are reset too, so nothing from the previously
        // edited entry remains on screen.
        RebuildHostsList();
        RebuildOriginsList();
        UpdateAllowlistPanelVisibility();

        NewSshHost.Text = "";
        NewHttpOrigin.Text = "";
        OriginValidationError.Visibility = Visibility.Collapsed;
    }

    private void ApplyAllowlistToEntry(VaultEntry entry)
    {
        // Actions are cleared and refilled in the entry's existing list; hosts and origins are
        // replaced with new lists copied from the working collections.
        entry.AllowedActions.Clear();
        if (ChkSshExec.IsChecked == true) entry.AllowedActions.Add("ssh.exec");
        if (ChkHttpGet.IsChecked == true) entry.AllowedActions.Add("http.get");
        if (ChkHttpPost.IsChecked == true) entry.AllowedActions.Add("http.post");
        entry.AllowedHosts = _allowedHosts.ToList();
        entry.AllowedOrigins = _allowedOrigins.ToList();
    }

    private void ActionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateAllowlistPanelVisibility();
    }

    private void UpdateAllowlistPanelVisibility()
    {
        // Checkbox events can fire before the panels exist, so a missing panel means there is
        // nothing to update yet.
        if (SshHostsPanel == null) return;
        SshHostsPanel.Visibility = ChkSshExec.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HttpOriginsPanel.Visibility = (ChkHttpGet.IsChecked == true || ChkHttpPost.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddSshHost_Click(object sender, RoutedEventArgs e)
    {
        var host = NewSshHost.Text.Trim();
        if (string.IsNullOrEmpty(host)) return;

        var (parsedHost, parsedPort) = SecretUseDispatcher.ParseHostPort(host);
        // Rejected when no host could be parsed or the port falls outside 1 to 65535.
        if (parsedHost == null || parsedPort < 1 || parsedPort > 65535)
        {
            WpfMessageBox.Show("Invalid SSH host format. Use hostname or hostname:port (e.g. server.example.com or server.example.com:2222).", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Port 22 is stored as the bare host and others as host:port, so "srv:22" and "srv" end up
        // as the same entry.
        var normalized = parsedPort == 22 ? parsedHost : $"{parsedHost}:{parsedPort}";
        // Duplicates are checked without regard to case, so "SRV" is not added when "srv" is
        // present.
        if (!_allowedHosts.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            _allowedHosts.Add(normalized);
            RebuildHostsList();
        }
        NewSshHost.Text = "";
    }

    private void AddHttpOrigin_Click(object sender, RoutedEventArgs e)
    {
        var origin = NewHttpOrigin.Text.Trim();
        if (string.IsNullOrEmpty(origin)) return;

        // The format check comes first; ExtractOrigin then supplies the normalized form that is
        // stored and compared.
        if (!OriginRegex.IsMatch(origin))
        {
            OriginValidationError.Text = "Invalid origin format. Must be scheme://host[:port] (e.g. https://api.example.com).";
            OriginValidationError.Visibility = Visibility.Visible;
            return;
        }

        var normalized = SecretUseDispatcher.ExtractOrigin(origin);
        if (normalized == null)
        {
            OriginValidationError.Text = "Invalid origin. Could not parse as a valid URL.";
            OriginValidationError.Visibility = Visibility.Visible;
            return;
        }

        // Plain HTTP origins are added only after the user confirms.
        if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            var result = WpfMessageBox.Show(
                "This origin uses plaintext HTTP. Your secret will be sent without encryption, exposing it to network interception.\n\nAre you sure you want to add this origin?",
                "Insecure Origin",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        // The error line is cleared only once an origin passes both checks.
        OriginValidationError.Visibility = Visibility.Collapsed;
        if (!_allowedOrigins.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            _allowedOrigins.Add(normalized);
            RebuildOriginsList();
        }
        NewHttpOrigin.Text = "";
    }

    private void RemoveSshHost_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string host)
        {
            // The button's Tag holds the exact stored string, so the removal matches it.
            _allowedHosts.Remove(host);
            RebuildHostsList();
        }
    }

    private void RemoveHttpOrigin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string origin)
        {
            _allowedOrigins.Remove(origin);
            RebuildOriginsList();
        }
    }

    private void RebuildHostsList()
    {
        if (SshHostsList == null) return;
        // All rows are rebuilt from the collection; each remove button carries its host in Tag for
        // RemoveSshHost_Click.
        SshHostsList.Items.Clear();
        foreach (var host in _allowedHosts)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // FindResource throws if a brush key is missing from the resources in scope.
            row.Children.Add(new TextBlock { Text = host, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextBrush"), Width = 240 });
            var removeBtn = new Button { Content = "X", Tag = host, Padding = new Thickness(6, 2, 6, 2), FontSize = 10, Cursor = System.Windows.Input.Cursors.Hand, Foreground = (Brush)FindResource("ErrorBrush"), Background = (Brush)FindResource("SurfaceBrush"), BorderBrush = (Brush)FindResource("BorderBrush") };
            removeBtn.Click += RemoveSshHost_Click;
            row.Children.Add(removeBtn);
            SshHostsList.Items.Add(row);
        }
    }

    private void RebuildOriginsList()
    {
        if (HttpOriginsList == null) return;
        HttpOriginsList.Items.Clear();
        foreach (var origin in _allowedOrigins)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // HTTP origins are drawn with the warning brush and an INSECURE badge, matching the
            // prompt shown when they are added.
            var isHttp = origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
            row.Children.Add(new TextBlock { Text = origin, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = isHttp ? (Brush)FindResource("WarningBrush") : (Brush)FindResource("TextBrush"), Width = 260 });
            if (isHttp)
            {
                row.Children.Add(new TextBlock { Text = "INSECURE", FontSize = 9, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("WarningBrush"), ToolTip = "Secret will be sent over plaintext HTTP — risk of credential exposure", Margin = new Thickness(4, 0, 4, 0) });
            }
            var removeBtn = new Button { Content = "X", Tag = origin, Padding = new Thickness(6, 2, 6, 2), FontSize = 10, Cursor = System.Windows.Input.Cursors.Hand, Foreground = (Brush)FindResource("ErrorBrush"), Background = (Brush)FindResource("SurfaceBrush"), BorderBrush = (Brush)FindResource("BorderBrush") };
            removeBtn.Click += RemoveHttpOrigin_Click;
            row.Children.Add(removeBtn);
            HttpOriginsList.Items.Add(row);
        }
    }

    private static readonly Regex OriginRegex = new(
        @"^https?://[a-zA-Z0-9._-]+(:\d{1,5})?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Set comparison that ignores case, order and duplicates, so ["http.get", "HTTP.GET"] equals
    /// ["http.get"].
    /// </summary>
    private static bool AllowlistEquals(
        QuaraLia.Services.AllowlistChangeRecord a,
        QuaraLia.Services.AllowlistChangeRecord b)
    {
        var actionsA = new HashSet<string>(a.Actions, StringComparer.OrdinalIgnoreCase);
        var actionsB = new HashSet<string>(b.Actions, StringComparer.OrdinalIgnoreCase);
        if (!actionsA.SetEquals(actionsB)) return false;

        var originsA = new HashSet<string>(a.Origins, StringComparer.OrdinalIgnoreCase);
        var originsB = new HashSet<string>(b.Origins, StringComparer.OrdinalIgnoreCase);
        if (!originsA.SetEquals(originsB)) return false;

        var hostsA = new HashSet<string>(a.Hosts, StringComparer.OrdinalIgnoreCase);
        var hostsB = new HashSet<string>(b.Hosts, StringComparer.OrdinalIgnoreCase);
        return hostsA.SetEquals(hostsB);
    }

    /// <summary>
    /// Display-model for a vault row. Holds the masked/revealed display state
    /// and pre-resolved category brush + status text/brush so the ListView can
    /// bind directly without converters. Decryption only happens on reveal.
    /// </summary>
    internal sealed class EntryListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every row; freezing makes the brushes read-only and lets them be used from any
        /// thread.
        /// </summary>
        private static readonly Brush ExpiredBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xF3, 0x8B, 0xA8)));
        private static readonly Brush WarningBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xFA, 0xB3, 0x87)));
        private static readonly Brush ValidBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xA6, 0xE3, 0xA1)));
        private static readonly Dictionary<VaultCategory, Brush> CategoryBrushes = new()
        {
            { VaultCategory.ApiKey, Frozen(new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA))) },
            { VaultCategory.Password, Frozen(new SolidColorBrush(Color.FromRgb(0xF3, 0x8B, 0xA8))) },
            { VaultCategory.Token, Frozen(new SolidColorBrush(Color.FromRgb(0xA6, 0xE3, 0xA1))) },
            { VaultCategory.Ssh, Frozen(new SolidColorBrush(Color.FromRgb(0xFA, 0xB3, 0x87))) },
            { VaultCategory.Credential, Frozen(new SolidColorBrush(Color.FromRgb(0xCB, 0xA6, 0xF7))) },
            { VaultCategory.Other, Frozen(new SolidColorBrush(Color.FromRgb(0x94, 0xE2, 0xD5))) },
        };

        private const string Mask = "••••••••";

        /// <summary>
        /// Freezes the brush in place and returns it, so static initializers can use it inline.
        /// </summary>
        private static SolidColorBrush Frozen(SolidColorBrush b) { b.Freeze(); return b; }

        private readonly Func<string, string> _decrypt;
        /// <summary>
        /// Fixed when the row is built, from whether the entry had a stored ciphertext.
        /// </summary>
        private readonly bool _hasValue;
        private bool _revealed;
        /// <summary>
        /// Holds the decrypted text, or "(unavailable)", after the first reveal, so each row calls
        /// the decrypt function at most once.
        /// </summary>
        private string? _decryptedCache;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; }
        public string Name { get; }
        public string CategoryLabel { get; }
        public Brush CategoryBrush { get; }
        public string TagsText { get; }
        public string StatusText { get; }
        public Brush StatusBrush { get; }
        public bool IsRestricted { get; }
        public Visibility RestrictedBadgeVisibility { get; }

        /// <summary>
        /// No stored value shows "(no value)"; otherwise the mask is shown unless the row is
        /// revealed and the cache is filled.
        /// </summary>
        public string DisplayValue => _hasValue
            ? (_revealed ? (_decryptedCache ?? Mask) : Mask)
            : "(no value)";

        public string RevealLabel => _revealed ? "Hide" : "Show";

        public Visibility HasValueVisibility => _hasValue ? Visibility.Visible : Visibility.Collapsed;

        public bool ToggleReveal()
        {
            if (!_hasValue) return false;
            _revealed = !_revealed;
            // Decrypts only on the first reveal; an empty result is cached as "(unavailable)", so
            // later toggles don't retry.
            if (_revealed && _decryptedCache == null)
            {
                var v = _decrypt(Id);
                _decryptedCache = string.IsNullOrEmpty(v) ? "(unavailable)" : v;
            }
            // Both bound properties are raised, so the value text and the button label update
            // together.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayValue)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RevealLabel)));
            return _revealed;
        }

        public EntryListItem(VaultEntry entry, Func<string, string> decrypt)
        {
            _decrypt = decrypt;
            Id = entry.Id;
            Name = entry.Name;
            CategoryLabel = CategoryLabels.GetValueOrDefault(entry.Category, "Other");
            // An unknown category falls back to the Other label and brush.
            CategoryBrush = CategoryBrushes.GetValueOrDefault(entry.Category, CategoryBrushes[VaultCategory.Other]);
            // An entry counts as restricted once any action is allowed, whatever hosts or origins
            // are listed.
            IsRestricted = entry.AllowedActions.Count > 0;
            RestrictedBadgeVisibility = IsRestricted ? Visibility.Visible : Visibility.Collapsed;
            _hasValue = !string.IsNullOrEmpty(entry.ValueProtected);

            // Tags starting with "migrated-" are hidden from the list but stay on the entry.
            var visibleTags = entry.Tags.Where(t => !t.StartsWith("migrated-", StringComparison.OrdinalIgnoreCase)).ToList();
            TagsText = visibleTags.Count > 0 ? string.Join(", ", visibleTags) : "";

            var (daysUntilExpiry, isExpired, isExpiringSoon) = entry.GetExpiryStatus();
            // Without an expiry date the status is blank, whatever GetExpiryStatus returned.
            if (!entry.ExpiresAt.HasValue)
            {
                StatusText = "";
                StatusBrush = Brushes.Gray;
            }
            else if (isExpired)
            {
                // The day count is negated for display, so a value of -3 reads "Expired 3d ago".
                StatusText = $"Expired {-daysUntilExpiry}d ago";
                StatusBrush = ExpiredBrush;
            }
            else if (isExpiringSoon)
            {
                // A count of 0 reads "Expires today"; for example 5 reads "Expires in 5d".
                StatusText = daysUntilExpiry == 0 ? "Expires today" : $"Expires in {daysUntilExpiry}d";
                StatusBrush = WarningBrush;
            }
            else
            {
                StatusText = $"Valid ({daysUntilExpiry}d left)";
                StatusBrush = ValidBrush;
            }
        }
    }
}
