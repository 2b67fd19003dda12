using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using System.Numerics;

namespace TalnoVio.Desktop;

// BTC wallet balance and transaction count
public sealed record BtcWalletInfo(decimal Balance, int TxCount);

// A net BTC inflow/outflow
public sealed record BtcFlow(DateTime? Time, decimal NetBtc, string TxId);
