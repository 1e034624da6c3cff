/*
 * Shows the user's SSH connections and vault keys in two grids, and runs the dialogs for adding,
 * editing, deleting, sharing and opening connections and for importing, renaming, deleting,
 * exporting and copying keys. Both lists are loaded from SshClientService when the window loads.
 * The add, edit, delete, import, rename and delete-key handlers call the service and then reload
 * the matching collection through RefreshConnectionsAsync or RefreshKeysAsync. Connections shared
 * with the user are merged in only while CloudAuthService reports the user as authenticated, and
 * each row carries a flag that makes the action handlers ignore those rows. The window is its own
 * DataContext and raises a change notification for IsCloudAuthenticated whenever the cloud auth
 * state changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using Microsoft.Win32;

namespace QuaraLia
{
    /// <summary>
    /// SSH Infrastructure: merged Connections + Keys tabs.
    /// Connections tab: SSH connection management.
    /// Keys tab: SSH key vault.
    /// </summary>
    public partial class InfrastructureWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The same service instance is passed to the terminal, SFTP and share windows opened from
        /// here.
        /// </summary>
        private readonly SshClientService _sshService;
        private readonly CloudAuthService _cloudAuth;
        /// <summary>
        /// Re-entrancy guard for RefreshConnectionsAsync. A call made while another is still
        /// awaiting returns at once instead of queuing, so the grid shows whatever the call already
        /// in progress fetched.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// A separate guard for keys, so the two refreshes started together on load do not block
        /// each other.
        /// </summary>
        private bool _refreshingKeys;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Read straight from the auth service with no backing field, so bindings only re-read it
        /// when OnCloudAuthStateChanged raises PropertyChanged.
        /// </summary>
        public bool IsCloudAuthenticated => _cloudAuth.IsAuthenticated;

        /// <summary>
        /// Cleared and refilled by RefreshConnectionsAsync, and assigned to ConnectionsGrid at the
        /// end of each refresh.
        /// </summary>
        public ObservableCollection<ConnectionDisplayItem> Connections { get; }
            = new ObservableCollection<ConnectionDisplayItem>();

        /// <summary>
        /// Cleared and refilled by RefreshKeysAsync, and bound to KeysGrid once in the constructor.
        /// </summary>
        public ObservableCollection<KeyDisplayItem> Keys { get; }
            = new ObservableCollection<KeyDisplayItem>();

        public InfrastructureWindow(SshClientService sshService, CloudAuthService cloudAuth)
        {
            _sshService = sshService;
            _cloudAuth = cloudAuth;
            // Named elements such as KeysGrid are only assigned inside InitializeComponent, so it
            // must run before they are used below.
            InitializeComponent();
            // The Share buttons bind DataContext.IsCloudAuthenticated.
            DataContext = this;
            KeysGrid.ItemsSource = Keys;

            // Lets the Share buttons enable or disable as the user signs in or out while the
            // window is open.
            _cloudAuth.AuthStateChanged += OnCloudAuthStateChanged;
            // Unsubscribing on close means a later auth change no longer calls into this window
            // after it has closed.
            Closed += (_, _) => _cloudAuth.AuthStateChanged -= OnCloudAuthStateChanged;

            // Both lists are loaded after the window is shown, not in the constructor, because
            // loading needs awaits.
            Loaded += async (_, _) =>
            {
                try
                {
                    // Both refreshes run at the same time on the UI thread and interleave at their
                    // awaits. RefreshKeysAsync catches its own exceptions, so any error caught
                    // here comes from loading connections.
                    await Task.WhenAll(RefreshConnectionsAsync(), RefreshKeysAsync());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Failed to load connections:\n\n{ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private void OnCloudAuthStateChanged()
        {
            // Dispatcher.Invoke raises the notification on the window's UI thread, whichever
            // thread raised AuthStateChanged.
            Dispatcher.Invoke(() => OnPropertyChanged(nameof(IsCloudAuthenticated)));
        }

        // ─── Connections Tab ────────────────────────────────────────────────────

        private async Task RefreshConnectionsAsync()
        {
            // Only this guard stops a second refresh while one is in progress; the flag is reset
            // in the finally block even when loading throws.
            if (_refreshing) return;
            _refreshing = true;

            try
            {
                // The list is cleared before the await, so the grid is empty while loading. If
                // GetConnectionsAsync throws, the list stays empty and the exception goes to the
                // caller.
                Connections.Clear();

                // Received shares are left out here; they are added from GetSharedWithMeAsync
                // below, which also supplies the owner's email.
                var myConns = (await _sshService.GetConnectionsAsync())
                    .Where(c => !c.IsReceivedShare)
                    .ToList();

                // The user's own connections come first, sorted by name, followed by the shares,
                // sorted separately.
                foreach (var conn in myConns.OrderBy(c => c.Name))
                {
                    Connections.Add(new ConnectionDisplayItem
                    {
                        Id = conn.Id,
                        Name = conn.Name,
                        Host = conn.Host,
                        Port = conn.Port,
                        Username = conn.Username,
                        IsReceivedShare = false,
                        OwnerEmail = null,
                        LastConnectedAt = conn.LastConnectedAt
                    });
                }

                // Shares are fetched only when signed in. A failure here is swallowed so that the
                // user's own connections still show.
                if (_cloudAuth.IsAuthenticated)
                {
                    try
                    {
                        var shared = await _sshService.GetSharedWithMeAsync();
                        foreach (var s in shared.OrderBy(s => s.Name))
                        {
                            // An Id that is already listed is skipped. The user's own copy wins
                            // over a share, and a duplicate Id among the shares keeps the first
                            // one in name order.
                            if (Connections.Any(c => c.Id == s.Id)) continue;

                            Connections.Add(new ConnectionDisplayItem
                            {
                                Id = s.Id,
                                Name = s.Name,
                                Host = s.Host,
                                Port = s.Port,
                                Username = s.Username,
                                IsReceivedShare = true,
                                OwnerEmail = s.OwnerEmail,
                                LastConnectedAt = null
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Cloud fetch failed — show own connections only
                    }
                }

                // This is the same collection every time, so after the first refresh the
                // assignment does not change what the grid binds to.
                ConnectionsGrid.ItemsSource = Connections;
            }
            finally
            {
                _refreshing = false;
            }
        }

        private async Task RefreshKeysAsync()
        {
            // Follows the same guard pattern as RefreshConnectionsAsync, using its own flag.
            if (_refreshingKeys) return;
            _refreshingKeys = true;
            try
            {
                // Any failure in loading is swallowed with no message, leaving Keys empty or only
                // partly filled.
                Keys.Clear();
                var keys = await _sshService.GetKeysAsync();
                foreach (var k in keys.OrderBy(k => k.Name))
                {
                    Keys.Add(new KeyDisplayItem
                    {
                        Id = k.Id,
                        Name = k.Name,
                        KeyType = k.KeyType,
                        Fingerprint = k.Fingerprint,
                        HasPassphrase = k.HasPassphrase,
                        PublicKey = k.PublicKey,
                        CreatedAt = k.CreatedAt
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _refreshingKeys = false;
            }
        }

        private void ConnectionsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click acts on the selected row. Received shares cannot open a terminal, so
            // the click is ignored for them.
            if (ConnectionsGrid.SelectedItem is not ConnectionDisplayItem item) return;
            if (item.IsReceivedShare) return;

            OpenTerminalForConnection(item);
        }

        private void ConnectionsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is handled. e.Handled is set only after a terminal is opened, so other
            // keys keep the grid's normal behaviour.
            if (e.Key != Key.Return) return;
            if (ConnectionsGrid.SelectedItem is not ConnectionDisplayItem item) return;
            if (item.IsReceivedShare) return;

            OpenTerminalForConnection(item);
            e.Handled = true;
        }

        /// <summary>
        /// Shared by double-click, Return and the row's terminal button. The terminal window is
        /// modeless and owned by this window.
        /// </summary>
        private void OpenTerminalForConnection(ConnectionDisplayItem item)
        {
            try
            {
                var (username, host, port) = (item.Username, item.Host, item.Port);
                new SshTerminalWindow(_sshService, item.Id, item.Name, username, host, port)
                {
                    Owner = this
                }.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to open terminal: {ex.Message}", "Connection Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Steps: server dialog, then load keys, then choose an auth method if any keys exist, then
        /// a password if needed, then create and reload. Cancelling any dialog aborts without
        /// saving anything.
        /// </summary>
        private async void AddConnection_Click(object sender, RoutedEventArgs e)
        {
            var serverDialog = new ServerEditDialog { Owner = this, Title = "Add SSH Connection" };
            if (serverDialog.ShowDialog() != true) return;

            var server = serverDialog.Server;

            List<SshKey> keys;
            try
            {
                // Keys are loaded before anything is saved, so a failure here ends the flow with
                // nothing created.
                keys = await _sshService.GetKeysAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to load SSH keys:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Password is the default, so with zero keys the auth-method dialog is skipped and the
            // user goes straight to the password prompt.
            var authMethod = SshAuthMethod.Password;
            string? password = null;
            string? selectedKeyId = null;

            if (keys.Count > 0)
            {
                // The key list is passed to the dialog, and selectedKeyId comes back from it along
                // with the chosen method.
                var authDialog = new AuthMethodDialog(keys) { Owner = this };
                if (authDialog.ShowDialog() != true) return;
                authMethod = authDialog.SelectedMethod;
                selectedKeyId = authDialog.SelectedKeyId;
            }

            if (authMethod == SshAuthMethod.Password)
            {
                var pwdDialog = new PasswordInputDialog("Enter SSH password:") { Owner = this };
                // An empty password is treated like Cancel and nothing is created.
                if (pwdDialog.ShowDialog() != true || string.IsNullOrEmpty(pwdDialog.Password))
                    return;
                password = pwdDialog.Password;
            }

            // A blank or whitespace user becomes "root", the same rule EditSelectedConnectionAsync
            // applies.
            var connection = new SshConnection
            {
                Name = server.Name,
                Host = server.Host,
                Port = server.Port,
                Username = string.IsNullOrWhiteSpace(server.User) ? "root" : server.User,
                AuthMethod = authMethod,
                SshKeyId = selectedKeyId
            };

            try
            {
                // The password goes to the service separately from the SshConnection object. For
                // key auth it stays null.
                await _sshService.CreateConnectionAsync(connection, password);
                await RefreshConnectionsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to create connection:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Row buttons find their row through the sender's DataContext, not through the grid
        /// selection.
        /// </summary>
        private async void EditConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement fe || fe.DataContext is not ConnectionDisplayItem item) return;
                if (item.IsReceivedShare) return;
                await EditSelectedConnectionAsync(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to edit connection:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Changes only name, host, port and username through UpdateConnectionMetadataAsync; the
        /// auth method and the stored credentials are not touched.
        /// </summary>
        private async Task EditSelectedConnectionAsync(ConnectionDisplayItem item)
        {
            // The dialog is filled from the display row, not reloaded from the service.
            var existing = new ServerInfo
            {
                Name = item.Name,
                Host = item.Host,
                Port = item.Port,
                User = item.Username
            };

            var dialog = new ServerEditDialog(existing) { Owner = this, Title = "Edit SSH Connection" };
            if (dialog.ShowDialog() != true) return;

            var server = dialog.Server;

            try
            {
                // The Id does not change, so the edited row keeps its identity when the list is
                // reloaded.
                await _sshService.UpdateConnectionMetadataAsync(
                    item.Id,
                    server.Name,
                    server.Host,
                    server.Port,
                    string.IsNullOrWhiteSpace(server.User) ? "root" : server.User);

                await RefreshConnectionsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to update connection:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteConnection_Click(object sender, RoutedEventArgs e)
        {
            // Received shares cannot be deleted; the click is ignored for them without a message.
            if (sender is not FrameworkElement fe || fe.DataContext is not ConnectionDisplayItem item) return;
            if (item.IsReceivedShare) return;
            var result = MessageBox.Show(this,
                $"Delete connection \"{item.Name}\" ({item.Username}@{item.Host})?\n\nThis cannot be undone.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only an explicit Yes deletes; No or closing the box leaves the connection in place.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _sshService.DeleteConnectionAsync(item.Id);
                await RefreshConnectionsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to delete connection:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShareConnection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ConnectionDisplayItem item) return;
            // Unlike the other row handlers, which ignore received shares silently, this one tells
            // the user why nothing happens.
            if (item.IsReceivedShare)
            {
                MessageBox.Show(this, "You cannot share a connection that was shared with you.", "Cannot Share",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog is modal and is given the connection's Id, name, host and port. The list
            // is not reloaded afterwards.
            var dlg = new ShareConnectionDialog(_sshService, item.Id, item.Name, item.Host, item.Port);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void OpenTerminal_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ConnectionDisplayItem item) return;
            if (item.IsReceivedShare) return;
            OpenTerminalForConnection(item);
        }

        /// <summary>
        /// The SFTP browser needs the full SshConnection, which the display row does not hold, so
        /// the record is fetched first.
        /// </summary>
        private async void OpenSftp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ConnectionDisplayItem item) return;
            if (item.IsReceivedShare) return;

            try
            {
                var fullConn = await GetFullConnectionAsync(item);
                // A null result has already been reported to the user by GetFullConnectionAsync.
                if (fullConn == null) return;
                new SftpBrowserWindow(_sshService, fullConn) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to open SFTP browser:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads every connection and matches on Id. It returns null after showing a warning when
        /// the record is gone, for example if it was deleted elsewhere after the list was loaded.
        /// </summary>
        private async Task<SshConnection?> GetFullConnectionAsync(ConnectionDisplayItem item)
        {
            var conns = await _sshService.GetConnectionsAsync();
            var conn = conns.FirstOrDefault(c => c.Id == item.Id);
            if (conn == null)
            {
                MessageBox.Show(this, "Connection not found. It may have been deleted.", "Not Found",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return conn;
        }

        /// <summary>
        /// RefreshConnectionsAsync lets load errors through, so this async void handler catches
        /// them itself to keep them off the dispatcher.
        /// </summary>
        private async void RefreshConnections_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await RefreshConnectionsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to load connections:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Steps: pick a file, check its size and read it, ask for a name, ask about a passphrase,
        /// then store the key and reload. Cancelling at any step stores nothing.
        /// </summary>
        private async void ImportKey_Click(object sender, RoutedEventArgs e)
        {
            // 1. Browse for an existing private key file
            var openDialog = new OpenFileDialog
            {
                Title = "Select SSH Private Key",
                Filter = "All Files (*.*)|*.*|PEM Files (*.pem)|*.pem|OpenSSH Keys (id_*)|id_*",
                FilterIndex = 1
            };
            if (openDialog.ShowDialog(this) != true) return;

            string contents;
            try
            {
                var info = new System.IO.FileInfo(openDialog.FileName);
                // The 65536-byte limit is checked before the file is read, so a large file is
                // never loaded into memory.
                if (info.Length > 65536) // Reject files > 64 KB
                {
                    MessageBox.Show(this, "Selected file is too large to be an SSH key (> 64 KB).",
                        "Invalid Key File", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The file is read as text and its contents are handed to the service unparsed.
                contents = System.IO.File.ReadAllText(openDialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to read key file:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 2. Ask for a display name (default = filename)
            var defaultName = System.IO.Path.GetFileName(openDialog.FileName);
            var nameDialog = new TextInputDialog("Key Name", "Enter a name for this SSH key:", defaultName) { Owner = this };
            // A blank or whitespace name cancels the import. The name is trimmed when it is saved.
            if (nameDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(nameDialog.InputText)) return;

            // 3. Ask whether the key has a passphrase
            string? passphrase = null;
            var hasPassphrase = MessageBox.Show(this,
                "Does this key have a passphrase?", "Passphrase",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            if (hasPassphrase)
            {
                var passDialog = new PasswordInputDialog("Enter key passphrase:") { Owner = this };
                // Only Cancel aborts here. An empty passphrase that is confirmed is passed on as
                // an empty string rather than null.
                if (passDialog.ShowDialog() != true) return;
                passphrase = passDialog.Password;
            }

            try
            {
                // The trimmed name, the raw file text and the passphrase go to the service in one
                // call; a rejected key is reported through the catch below.
                await _sshService.CreateKeyAsync(nameDialog.InputText.Trim(), contents, null, passphrase);
                await RefreshKeysAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to import key:\n\n{ex.Message}",
                    "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void RenameKey_Click(object sender, RoutedEventArgs e)
        {
            // The row's key item comes from the sender's DataContext, as in the connection
            // buttons.
            if (sender is not System.Windows.FrameworkElement fe || fe.DataContext is not KeyDisplayItem item) return;

            var dialog = new TextInputDialog("Rename Key", "Enter new name:", item.Name) { Owner = this };
            // A blank or whitespace name cancels the rename; the new name is trimmed when it is
            // saved.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

            try
            {
                // Only the name is passed; the key material is not re-sent.
                await _sshService.UpdateKeyAsync(item.Id, dialog.InputText.Trim(), null);
                await RefreshKeysAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to rename key:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteKey_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement fe || fe.DataContext is not KeyDisplayItem item) return;

            var result = MessageBox.Show(this,
                $"Delete SSH key \"{item.Name}\"?\n\nThis will permanently remove the private key from the vault.\nThis cannot be undone.",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only an explicit Yes deletes; the key list is reloaded after the service call.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _sshService.DeleteKeyAsync(item.Id);
                await RefreshKeysAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to delete key:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The private key is fetched first, then written with an ACL that grants access only to
        /// the current Windows user. If that fails, the user can agree to a plain write that is
        /// secured afterwards.
        /// </summary>
        private async void ExportKey_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not KeyDisplayItem item) return;

            // Spaces in the key name become underscores for the suggested file name, so "work
            // laptop" is offered as "work_laptop.pem".
            var saveDialog = new SaveFileDialog
            {
                Title = "Export Private Key",
                FileName = item.Name.Replace(" ", "_") + ".pem",
                Filter = "PEM Files (*.pem)|*.pem|All Files (*.*)|*.*",
                FilterIndex = 1
            };

            if (saveDialog.ShowDialog(this) != true) return;

            try
            {
                // The key is fetched before any file is created, so a failed export leaves nothing
                // on disk and is reported by the outer catch.
                var key = await _sshService.ExportPrivateKeyAsync(item.Id);

                // Create file with OS-protected ACLs so only the current user can read it.
                // Fallback: write to temp file first, then secure the file we actually exposed to disk.
                try
                {
                    var security = new FileSecurity();
                    // Turns off inheritance and drops inherited rules, so the single rule added
                    // below is the only access entry on the file.
                    security.SetAccessRuleProtection(true, false);
                    // The current Windows account name, the only account granted access.
                    var user = WindowsIdentity.GetCurrent().Name;
                    security.AddAccessRule(new FileSystemAccessRule(
                        user, FileSystemRights.FullControl, AccessControlType.Allow));

                    // The file is created with the security descriptor already applied.
                    // FileMode.Create replaces an existing file, and FileShare.None blocks other
                    // opens while writing.
                    using var fs = System.IO.FileSystemAclExtensions.Create(
                        new System.IO.FileInfo(saveDialog.FileName), System.IO.FileMode.Create,
                        FileSystemRights.FullControl, System.IO.FileShare.None, 4096,
                        System.IO.FileOptions.None, security);
                    // Disposed before fs because using declarations are released in reverse order,
                    // so the key text is flushed before the file closes.
                    using var writer = new System.IO.StreamWriter(fs);
                    writer.Write(key);
                }
                catch (Exception)
                {
                    // Removes any partly written or existing file at the target before asking
                    // whether to continue without restricted permissions.
                    try { System.IO.File.Delete(saveDialog.FileName); } catch { }

                    var confirm = MessageBox.Show(this,
                        "Could not restrict file permissions. The exported key may be readable by other users on this machine.\n\nExport anyway?",
                        "Security Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Declining ends the export with the target file already deleted.
                    if (confirm != MessageBoxResult.Yes) return;

                    // Write plaintext to a temp file and move it atomically
                    var tempPath = saveDialog.FileName + ".tmp";
                    try
                    {
                        // The key is written to a ".tmp" file next to the target and then moved
                        // over it, replacing any file already there.
                        System.IO.File.WriteAllText(tempPath, key);
                        System.IO.File.Move(tempPath, saveDialog.FileName, overwrite: true);
                    }
                    catch
                    {
                        // Clean up the temp file if the move failed
                        try { System.IO.File.WriteAllBytes(tempPath, new byte[System.Text.Encoding.UTF8.GetByteCount(key)]); System.IO.File.Delete(tempPath); } catch { }
                        // The line above fills the temp file with zero-valued bytes, as many as
                        // the key's UTF-8 length, before deleting it. The rethrow sends the
                        // failure to the outer "Failed to export key" message.
                        throw;
                    }

                    try
                    {
                        // After the move, the same owner-only ACL is applied to the final file. A
                        // failure is ignored because the user has already accepted the risk.
                        var finalPath = new System.IO.FileInfo(saveDialog.FileName);
                        var fallbackSecurity = new FileSecurity();
                        fallbackSecurity.SetAccessRuleProtection(true, false);
                        var user = WindowsIdentity.GetCurrent().Name;
                        fallbackSecurity.AddAccessRule(new FileSystemAccessRule(
                            user, FileSystemRights.FullControl, AccessControlType.Allow));
                        System.IO.FileSystemAclExtensions.SetAccessControl(finalPath, fallbackSecurity);
                    }
                    catch { /* file created with default permissions; user was warned */ }
                }

                // Shown after either write path succeeds, as a reminder that the file holds the
                // private key.
                MessageBox.Show(this, $"Key exported to:\n{saveDialog.FileName}\n\nWarning: This file contains your private SSH key. Make sure it is stored in a secure location and not accessible to other users.",
                    "Export Complete", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to export key:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopyPublicKey_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not KeyDisplayItem item) return;
            // A key with no public part gets an informational message instead of an empty copy.
            if (string.IsNullOrEmpty(item.PublicKey))
            {
                MessageBox.Show(this, "No public key available for this key.", "No Public Key",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                Clipboard.SetText(item.PublicKey);
            }
            catch (ExternalException)
            {
                // Only ExternalException is caught, for the case where the clipboard is held by
                // another process; other exception types are not handled here.
                MessageBox.Show(this, "Failed to copy — clipboard is in use by another application.",
                    "Clipboard Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MessageBox.Show(this, "Public key copied to clipboard.", "Copied",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void RefreshKeys_Click(object sender, RoutedEventArgs e)
        {
            // No try/catch is needed in this async void handler, because RefreshKeysAsync swallows
            // its own exceptions.
            await RefreshKeysAsync();
        }

        /// <summary>
        /// Row model for ConnectionsGrid, built from either an owned connection or a received
        /// share. Port defaults to 22 when not set.
        /// </summary>
        public class ConnectionDisplayItem
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Host { get; set; } = "";
            public int Port { get; set; } = 22;
            public string Username { get; set; } = "";
            public bool IsReceivedShare { get; set; }
            public string? OwnerEmail { get; set; }
            public DateTime? LastConnectedAt { get; set; }

            /// <summary>
            /// Received shares get a suffix, so a share named "prod" is shown as "prod (Shared)".
            /// </summary>
            public string DisplayName => IsReceivedShare ? $"{Name} (Shared)" : Name;
            /// <summary>
            /// Converted to local time and shown as year-month-day and 24-hour hour:minute. It is
            /// empty when null, which is always the case for received shares.
            /// </summary>
            public string LastConnectedDisplay => LastConnectedAt.HasValue
                ? LastConnectedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "";
        }

        /// <summary>
        /// Row model for KeysGrid. It holds the public key text used for copying and never holds
        /// private key material.
        /// </summary>
        public class KeyDisplayItem
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string KeyType { get; set; } = "";
            public string Fingerprint { get; set; } = "";
            public bool HasPassphrase { get; set; }
            public string PublicKey { get; set; } = "";
            public DateTime CreatedAt { get; set; }

            /// <summary>
            /// Turns the passphrase flag into the "Yes" or "No" text shown in the grid.
            /// </summary>
            public string PassphraseDisplay => HasPassphrase ? "Yes" : "No";
            /// <summary>
            /// Uses the same local-time format as LastConnectedDisplay. An Unspecified DateTime is
            /// treated as UTC by ToLocalTime.
            /// </summary>
            public string CreatedDisplay => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }
}
