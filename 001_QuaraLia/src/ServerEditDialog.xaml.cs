using System.Windows;
using QuaraLia.Core.Models;

namespace QuaraLia;

/// <summary>Edits an SSH server's name, host, port and user; <see cref="Server"/> holds them after OK.</summary>
public partial class ServerEditDialog : Window
{
    public ServerEditDialog() : this(new ServerInfo()) { }

    public ServerEditDialog(ServerInfo server)
    {
        InitializeComponent();
        Server = server;
        NameBox.Text = server.Name;
        HostBox.Text = server.Host;
        PortBox.Text = server.Port.ToString();
        UserBox.Text = server.User;
    }

    public ServerInfo Server { get; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text))
        {
            ErrorText.Text = "Enter the host.";
            return;
        }
        if (!int.TryParse(PortBox.Text, out int port) || port < 1 || port > 65535)
        {
            ErrorText.Text = "The port is a number from 1 to 65535.";
            return;
        }
        Server.Host = HostBox.Text.Trim();
        Server.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? Server.Host : NameBox.Text.Trim();
        Server.Port = port;
        Server.User = UserBox.Text.Trim();
        DialogResult = true;
    }
}
