using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using WpfImage = System.Windows.Controls.Image;
using Microsoft.Win32;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Size = System.Windows.Size;
using System.Windows.Forms;
using DataGrid = System.Windows.Controls.DataGrid;
using ListViewItem = System.Windows.Controls.ListViewItem;
using ListView = System.Windows.Controls.ListView;
using Window = System.Windows.Window;
using System.Windows.Controls.Primitives;

namespace ValroRio
{
    /// <summary>
    /// Immutable positional record with value equality, so two rows with the same five texts
    /// compare equal. Every field is already formatted text, so a grid sorting these columns orders
    /// them as strings, not by date or byte count.
    /// </summary>
    public sealed record DailyRow(string Dia, string Download, string Upload, string Total, string Lan);
}
