using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanmeZa.Services;

/// <summary>
/// Temps réel Supabase via le protocole Phoenix (WebSocket nu, aucun SDK).
/// On s'abonne aux changements de table, avec reconnexion exponentielle et heartbeat.
/// </summary>
public sealed class RealtimeClient : IAsyncDisposable
{
    /// <summary>
    /// The server that SupabaseClient's setting names, over WebSocket: https gives wss, http ws.
    /// </summary>
    private static string Hote => SupabaseClient.Shared.UrlBase.Replace("https://", "wss://").Replace("http://", "ws://");
    private readonly string _anonKey, _table, _topic;

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _annulation;
    private int _ref;
    /// <summary>The session's newest token: every join, reconnections included, carries it.</summary>
    private string _jetonAcces = "";
    /// <summary>One send at a time on the socket: heartbeat, join and token refresh share it.</summary>
    private readonly SemaphoreSlim _envoi = new(1, 1);

    /// <summary>Changement reçu : (eventType INSERT/UPDATE/DELETE, enregistrement).</summary>
    public event Action<string, JsonElement>? Changement;
    public event Action<bool>? Connexion;   // (connecté)

    public bool EstConnecte => _socket?.State == WebSocketState.Open;

    public RealtimeClient(string anonKey, string table)
    {
        _anonKey = anonKey;
        _table = table;
        _topic = $"realtime:public:{table}";
    }

    public async Task DemarrerAsync(string accessToken)
    {
        // Any previous loop and socket are cancelled and disposed first, so two receive loops
        // never run against the same _socket.
        await ArreterAsync();
        _annulation = new CancellationTokenSource();
        _jetonAcces = accessToken;
        var jeton = _annulation.Token;
        // Fire-and-forget: the caller returns as soon as the loop is started; connection success
        // or failure is reported only through the Connexion event.
        _ = Task.Run(() => BoucleAsync(jeton), jeton);
    }

    private async Task BoucleAsync(CancellationToken jeton)
    {
        // Reconnection delay doubles after each failure, capped at 30 s: 2, 4, 8, 16, 30, 30… and
        // drops back to 2 s after a successful join.
        var attente = TimeSpan.FromSeconds(2);
        while (!jeton.IsCancellationRequested)
        {
            try
            {
                // Disposed when this attempt ends, failed or dropped, before the next one.
                using var socket = new ClientWebSocket();
                var url = new Uri($"{Hote}/realtime/v1/websocket?apikey={_anonKey}&vsn=1.0.0");
                await socket.ConnectAsync(url, jeton);
                // Published only after ConnectAsync succeeds, so EnvoyerAsync and EstConnecte
                // never see a half-open socket.
                _socket = socket;
                await RejoindreAsync(_jetonAcces, jeton);
                Connexion?.Invoke(true);
                attente = TimeSpan.FromSeconds(2);

                // The heartbeat must run beside the receive loop; without it the server closes an
                // idle channel. It stops on its own once the socket is no longer Open.
                var battements = Task.Run(() => BattementsAsync(jeton), jeton);
                await ReceptionAsync(jeton);   // bloque jusqu'à déconnexion
                await battements;
            }
            catch (OperationCanceledException) { break; }
            catch { /* réseau : on retentera */ }

            Connexion?.Invoke(false);
            if (jeton.IsCancellationRequested) break;
            try { await Task.Delay(attente, jeton); } catch (OperationCanceledException) { break; }
            // Math.Min keeps the wait at 30 s at most, so a long outage never pushes the delay
            // past half a minute.
            attente = TimeSpan.FromSeconds(Math.Min(30, attente.TotalSeconds * 2));
        }
    }

    private async Task RejoindreAsync(string accessToken, CancellationToken jeton)
    {
        var join = new
        {
            topic = _topic,
            @event = "phx_join",
            payload = new
            {
                config = new
                {
                    postgres_changes = new[]
                    {
                        new { @event = "*", schema = "public", table = _table }
                    }
                },
                access_token = accessToken
            },
            @ref = ProchainRef()
        };
        await EnvoyerAsync(join, jeton);
    }

    /// <summary>Met à jour le jeton utilisé pour l'abonnement (refresh).</summary>
    public async Task MettreAJourJetonAsync(string accessToken)
    {
        // Kept for the next join; with no open socket there is nothing to send now.
        _jetonAcces = accessToken;
        if (!EstConnecte) return;
        var message = new { topic = _topic, @event = "access_token", payload = new { access_token = accessToken }, @ref = ProchainRef() };
        try { await EnvoyerAsync(message, CancellationToken.None); } catch { }
    }

    private async Task BattementsAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested && EstConnecte)
        {
            try
            {
                // 25 s between heartbeats, with the first one sent 25 s after joining rather than
                // immediately.
                await Task.Delay(TimeSpan.FromSeconds(25), jeton);
                await EnvoyerAsync(new { topic = "phoenix", @event = "heartbeat", payload = new { }, @ref = ProchainRef() }, jeton);
            }
            catch { break; }
        }
    }

    private async Task ReceptionAsync(CancellationToken jeton)
    {
        var socket = _socket;
        if (socket is null) return;
        // A frame larger than 16 KB arrives in several reads; its bytes are gathered in texte until
        // EndOfMessage, then decoded at once.
        var tampon = new byte[16 * 1024];
        var texte = new MemoryStream();

        while (!jeton.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            var resultat = await socket.ReceiveAsync(new ArraySegment<byte>(tampon), jeton);
            if (resultat.MessageType == WebSocketMessageType.Close) break;
            // Decoding each chunk separately would split a multi-byte UTF-8 character that
            // straddles two reads.
            texte.Write(tampon, 0, resultat.Count);
            if (resultat.EndOfMessage)
            {
                var message = Encoding.UTF8.GetString(texte.GetBuffer(), 0, (int)texte.Length);
                texte.SetLength(0);
                Traiter(message);
            }
        }
    }

    private void Traiter(string brut)
    {
        try
        {
            using var doc = JsonDocument.Parse(brut);
            var racine = doc.RootElement;
            if (!racine.TryGetProperty("event", out var evenement)) return;
            // Join replies, heartbeat replies and other Phoenix events are ignored; only row
            // changes are raised.
            if (evenement.GetString() != "postgres_changes") return;
            if (!racine.TryGetProperty("payload", out var payload)) return;
            if (!payload.TryGetProperty("data", out var data)) return;

            var type = data.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            // INSERT/UPDATE : `record` ; DELETE : `old_record`.
            JsonElement enregistrement = type == "DELETE"
                ? data.TryGetProperty("old_record", out var o) ? o : default
                : data.TryGetProperty("record", out var r) ? r : default;
            // A change with neither record nor old_record is dropped rather than raised with an
            // empty element.
            if (enregistrement.ValueKind == JsonValueKind.Undefined) return;

            // Clone is required because doc is disposed when this method returns, which would
            // invalidate the original element.
            Changement?.Invoke(type, enregistrement.Clone());
        }
        catch (JsonException) { }
    }

    private async Task EnvoyerAsync(object message, CancellationToken jeton)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open) return;
        var octets = JsonSerializer.SerializeToUtf8Bytes(message);
        await _envoi.WaitAsync(jeton);
        try { await socket.SendAsync(new ArraySegment<byte>(octets), WebSocketMessageType.Text, true, jeton); }
        finally { _envoi.Release(); }
    }

    /// <summary>
    /// Interlocked: heartbeat, join and token refresh can increment it from different threads.
    /// </summary>
    private string ProchainRef() => Interlocked.Increment(ref _ref).ToString();

    public async Task ArreterAsync()
    {
        _annulation?.Cancel();
        if (_socket is not null)
        {
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None);
            }
            catch { }
            _socket.Dispose();
            _socket = null;
        }
        // Disposing the source after Cancel; the background loop still holds its token, which
        // stays cancelled.
        _annulation?.Dispose();
        _annulation = null;
    }

    public async ValueTask DisposeAsync() => await ArreterAsync();
}
