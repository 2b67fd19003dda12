/*
 * Row models for desktop lists: a news record, and a wallet wrapper whose display properties read
 * through to the wrapped wallet and whose Status setter raises a change notification so bound
 * views refresh.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public sealed record NewsItemRow(string Tag,string Title,string Source,string When,string Url);
public sealed class WalletRow:INotifyPropertyChanged
{
    public SanctionedWallet W{get;init;}=null!;
    public string Entity=>W.Entity; public string Program=>W.Program;
    public string Currency=>W.Currency; public string Address=>W.Address;
    public string Explorer=>DirtyMoneyData.ExplorerUrl(W);
    string _status="";
    /// <summary>
    /// Raises the event on every set, even when the value is unchanged.
    /// </summary>
    public string Status{get=>_status;set{_status=value;PropertyChanged?.Invoke(this,new(nameof(Status)));}}
    public event PropertyChangedEventHandler? PropertyChanged;
}
