using System.ComponentModel;
using System.Net;

namespace ValroRio.Core;

/// <summary>Um destino vigiado pela aba Rotas: estado da última checagem e o caminho conhecido.</summary>
public sealed class RouteTarget(string name) : INotifyPropertyChanged
{
    public string Name { get; } = name;
    public IPAddress? Address { get; set; }
    public string State { get; set; } = "Aguardando";
    public DateTime? LastCheck { get; set; }
    public int? Rtt { get; set; }
    /// <summary>Caminho confirmado, um endereço por salto (null = salto que não respondeu).</summary>
    public string?[]? Hops { get; set; }
    /// <summary>Caminho novo visto uma vez, à espera de confirmação.</summary>
    public string?[]? Pending { get; set; }
    public bool? Reached { get; set; }
    public int Changes { get; set; }
    public DateTime? LastChange { get; set; }

    public static string FormatPath(string?[] hops) => string.Join(" → ", hops.Select(h => h ?? "*"));

    public event PropertyChangedEventHandler? PropertyChanged;
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>Uma linha do histórico de rotas (tela e rotas.log).</summary>
public sealed record RouteEvent(DateTime Time, string Target, string Kind, string Detail)
{
    public string TimeText => Time.ToString("dd/MM/yyyy HH:mm:ss");
}
