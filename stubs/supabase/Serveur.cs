// Stand-in for the Supabase backend that LanmeZa talks to: Auth (password and refresh-token
// sign-in, logout, new password), a PostgREST subset (eq filters, order, select with embedded
// rows), Storage, the `smart-action` edge function and Realtime (Phoenix over a WebSocket).
// Rows live in memory, seeded from donnees.json. Writes to `cabinets` and `plans` are refused:
// a firm's subscription can only be changed by an in-process call (see DefinirChamp).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SupabaseFactice;

public sealed class Serveur
{
    private static readonly string[] TablesEnLectureSeule = { "cabinets", "plans" };

    private readonly object _verrou = new();
    private readonly Dictionary<string, List<JsonObject>> _tables = new();
    private readonly Dictionary<string, JsonObject> _defauts = new();
    private readonly List<Compte> _comptes = new();
    private readonly Dictionary<string, (string Compte, DateTime Fin)> _jetons = new(); // jeton d'accès → compte, fin de validité
    private readonly Dictionary<string, string> _rafraichissements = new(); // jeton de rafraîchissement → compte
    private readonly Dictionary<string, (byte[] Octets, string Type)> _objets = new();
    private readonly List<Abonne> _abonnes = new();

    /// <summary>Lifetime of a new access token (expires_in); in-process only, so that a test can shorten it.</summary>
    public TimeSpan DureeJeton { get; set; } = TimeSpan.FromHours(1);

    public WebApplication Application { get; private set; } = null!;
    /// <summary>Adresse effectivement écoutée (le port 0 en choisit un libre).</summary>
    public string Url => Application.Urls.First();

    private sealed class Compte
    {
        public string Id = "";
        public string Email = "";
        public string MotDePasse = "";
    }

    private sealed class Abonne
    {
        public required WebSocket Socket;
        public readonly SemaphoreSlim Envoi = new(1, 1);
        public readonly HashSet<string> Sujets = new();
    }

    public static async Task<Serveur> DemarrerAsync(string url, string? fichierDonnees = null)
    {
        var serveur = new Serveur();
        serveur.Charger(File.ReadAllText(fichierDonnees ?? Path.Combine(AppContext.BaseDirectory, "donnees.json")));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        serveur.Application = builder.Build();
        serveur.Routes(serveur.Application);
        await serveur.Application.StartAsync();
        return serveur;
    }

    public Task ArreterAsync() => Application.StopAsync();

    /// <summary>
    /// In-process only (never reachable over HTTP): sets one field of one row, e.g. a test that
    /// makes the seeded firm's subscription active.
    /// </summary>
    public void DefinirChamp(string table, string id, string champ, JsonNode? valeur)
    {
        lock (_verrou)
            foreach (var ligne in Table(table).Where(l => Texte(l["id"]) == id))
                ligne[champ] = valeur?.DeepClone();
    }

    /// <summary>In-process only: drops every realtime connection, as a network cut would.</summary>
    public void CouperTempsReel()
    {
        lock (_verrou)
            foreach (var abonne in _abonnes) abonne.Socket.Abort();
    }

    private void Charger(string json)
    {
        var racine = JsonNode.Parse(json)!.AsObject();
        foreach (var c in racine["comptes"]!.AsArray())
            _comptes.Add(new Compte { Id = (string)c!["id"]!, Email = (string)c["email"]!, MotDePasse = (string)c["password"]! });
        foreach (var (table, defaut) in racine["defauts"]!.AsObject())
            _defauts[table] = defaut!.AsObject();
        foreach (var (table, lignes) in racine["tables"]!.AsObject())
            _tables[table] = lignes!.AsArray().Select(l => l!.DeepClone().AsObject()).ToList();
    }

    private List<JsonObject> Table(string nom)
    {
        if (!_tables.TryGetValue(nom, out var lignes)) _tables[nom] = lignes = new List<JsonObject>();
        return lignes;
    }

    private void Routes(WebApplication app)
    {
        app.UseWebSockets();

        // ── Auth ──
        app.MapPost("/auth/v1/token", async (HttpContext ctx) =>
        {
            var corps = await LireObjetAsync(ctx);
            Compte? compte;
            lock (_verrou)
            {
                if (ctx.Request.Query["grant_type"] == "refresh_token")
                {
                    var ancien = Texte(corps?["refresh_token"]) ?? "";
                    compte = _rafraichissements.Remove(ancien, out var id) ? _comptes.FirstOrDefault(c => c.Id == id) : null;
                    if (compte == null) return Erreur(400, "invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
                }
                else
                {
                    var email = Texte(corps?["email"]) ?? "";
                    compte = _comptes.FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)
                                                         && c.MotDePasse == Texte(corps?["password"]));
                    if (compte == null) return Erreur(400, "invalid_grant", "Invalid login credentials");
                }
                return Results.Json(OuvrirSession(compte));
            }
        });
        app.MapPost("/auth/v1/logout", (HttpContext ctx) =>
        {
            lock (_verrou)
            {
                if (CompteDe(ctx) is not { } id) return NonAutorise();
                // In this stub, logout also deletes the account's access tokens, so they stop
                // working at once; in Supabase, an access token is a JWT that stays valid until it
                // expires, and only the refresh tokens are revoked.
                foreach (var j in _jetons.Where(j => j.Value.Compte == id).Select(j => j.Key).ToList()) _jetons.Remove(j);
                foreach (var r in _rafraichissements.Where(r => r.Value == id).Select(r => r.Key).ToList()) _rafraichissements.Remove(r);
                return Results.NoContent();
            }
        });
        app.MapPut("/auth/v1/user", async (HttpContext ctx) =>
        {
            var corps = await LireObjetAsync(ctx);
            lock (_verrou)
            {
                if (CompteDe(ctx) is not { } id) return NonAutorise();
                var compte = _comptes.First(c => c.Id == id);
                // In this stub, a body without a password always gets 422, unlike Supabase, which
                // accepts updates to other fields such as email or user metadata with no password.
                if (Texte(corps?["password"]) is { Length: >= 6 } mdp) compte.MotDePasse = mdp;
                else return Erreur(422, "weak_password", "Password should be at least 6 characters.");
                return Results.Json(new { id = compte.Id, email = compte.Email });
            }
        });

        // ── PostgREST ──
        app.MapGet("/rest/v1/{table}", (HttpContext ctx, string table) =>
        {
            lock (_verrou)
            {
                // A request that carries only the anon key gets 401 here, whereas PostgREST serves
                // it under the anon role, within its grants and row-level security.
                if (CompteDe(ctx) == null) return NonAutorise();
                var lignes = Filtrer(table, ctx.Request.Query);
                if (lignes == null) return Erreur(400, "PGRST100", "Seul le filtre eq est pris en charge");
                var ordre = ctx.Request.Query["order"].ToString();
                foreach (var cle in ordre.Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
                {
                    var (col, desc) = (cle.Split('.')[0], cle.Split('.').Contains("desc"));
                    lignes = desc ? lignes.OrderByDescending(l => l[col], Comparateur).ToList()
                                  : lignes.OrderBy(l => l[col], Comparateur).ToList();
                }
                var select = ctx.Request.Query["select"].ToString();
                return Results.Json(new JsonArray(lignes.Select(l => (JsonNode)Projeter(l, string.IsNullOrEmpty(select) ? "*" : select)).ToArray()));
            }
        });
        app.MapPost("/rest/v1/{table}", async (HttpContext ctx, string table) =>
        {
            var corps = await JsonNode.ParseAsync(ctx.Request.Body);
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                if (TablesEnLectureSeule.Contains(table)) return Interdit(table);
                var nouvelles = (corps is JsonArray tab ? tab.Select(n => n!.AsObject()) : new[] { corps!.AsObject() })
                    .Select(n => n.DeepClone().AsObject()).ToList();
                foreach (var ligne in nouvelles)
                {
                    if (ligne["id"] is null) ligne["id"] = Guid.NewGuid().ToString();
                    if (ligne["created_at"] is null) ligne["created_at"] = DateTime.UtcNow.ToString("o");
                    if (_defauts.TryGetValue(table, out var defaut))
                        foreach (var (champ, valeur) in defaut)
                            if (ligne[champ] is null) ligne[champ] = valeur?.DeepClone();
                    Table(table).Add(ligne);
                    Diffuser(table, "INSERT", ligne, null);
                }
                return Representation(ctx, nouvelles, 201);
            }
        });
        app.MapMethods("/rest/v1/{table}", new[] { "PATCH" }, async (HttpContext ctx, string table) =>
        {
            var corps = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                if (TablesEnLectureSeule.Contains(table)) return Interdit(table);
                var lignes = Filtrer(table, ctx.Request.Query);
                if (lignes == null) return Erreur(400, "PGRST100", "Seul le filtre eq est pris en charge");
                foreach (var ligne in lignes)
                {
                    var avant = ligne.DeepClone().AsObject();
                    foreach (var (champ, valeur) in corps) ligne[champ] = valeur?.DeepClone();
                    Diffuser(table, "UPDATE", ligne, avant);
                }
                return Representation(ctx, lignes, 200);
            }
        });
        app.MapDelete("/rest/v1/{table}", (HttpContext ctx, string table) =>
        {
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                if (TablesEnLectureSeule.Contains(table)) return Interdit(table);
                var lignes = Filtrer(table, ctx.Request.Query);
                if (lignes == null) return Erreur(400, "PGRST100", "Seul le filtre eq est pris en charge");
                foreach (var ligne in lignes)
                {
                    Table(table).Remove(ligne);
                    Diffuser(table, "DELETE", null, ligne);
                }
                return Representation(ctx, lignes, 200);
            }
        });

        // ── Storage ──
        app.MapMethods("/storage/v1/object/{bucket}/{**chemin}", new[] { "POST", "PUT" }, async (HttpContext ctx, string bucket, string chemin) =>
        {
            using var flux = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(flux);
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                // In this stub, a POST to a path that already holds an object replaces it, unlike
                // Supabase Storage, which rejects such an upload unless the x-upsert header is
                // true.
                _objets[$"{bucket}/{chemin}"] = (flux.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
                return Results.Json(new { Key = $"{bucket}/{chemin}" });
            }
        });
        app.MapGet("/storage/v1/object/{bucket}/{**chemin}", (HttpContext ctx, string bucket, string chemin) =>
        {
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                return _objets.TryGetValue($"{bucket}/{chemin}", out var objet)
                    ? Results.Bytes(objet.Octets, objet.Type)
                    : Erreur(404, "not_found", "Object not found");
            }
        });
        app.MapDelete("/storage/v1/object/{bucket}/{**chemin}", (HttpContext ctx, string bucket, string chemin) =>
        {
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                return _objets.Remove($"{bucket}/{chemin}") ? Results.Json(new { message = "Successfully deleted" })
                    : Erreur(404, "not_found", "Object not found");
            }
        });

        // ── Fonction de bord ──
        app.MapPost("/functions/v1/smart-action", async (HttpContext ctx) =>
        {
            var corps = await LireObjetAsync(ctx);
            lock (_verrou)
            {
                if (CompteDe(ctx) == null) return NonAutorise();
                var compte = _comptes.FirstOrDefault(c => c.Id == Texte(corps?["user_id"]));
                switch (Texte(corps?["action"]))
                {
                    case "create_user":
                        var email = Texte(corps?["email"]) ?? "";
                        if (email.Length == 0 || (Texte(corps?["password"]) ?? "").Length < 6)
                            return Results.Json(new { error = "E-mail et mot de passe (6 caractères minimum) requis" }, statusCode: 400);
                        if (_comptes.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)))
                            return Results.Json(new { error = "Un compte existe déjà pour cet e-mail" }, statusCode: 400);
                        var nouveau = new Compte { Id = Guid.NewGuid().ToString(), Email = email, MotDePasse = Texte(corps?["password"])! };
                        _comptes.Add(nouveau);
                        return Results.Json(new { id = nouveau.Id });
                    case "reset_password" when compte != null:
                        if ((Texte(corps?["new_password"]) ?? "").Length < 6)
                            return Results.Json(new { error = "Mot de passe trop court" }, statusCode: 400);
                        compte.MotDePasse = Texte(corps?["new_password"])!;
                        return Results.Json(new { success = true });
                    case "delete_user" when compte != null:
                        _comptes.Remove(compte);
                        foreach (var j in _jetons.Where(j => j.Value.Compte == compte.Id).Select(j => j.Key).ToList()) _jetons.Remove(j);
                        foreach (var r in _rafraichissements.Where(r => r.Value == compte.Id).Select(r => r.Key).ToList()) _rafraichissements.Remove(r);
                        return Results.Json(new { success = true });
                    case "reset_password" or "delete_user":
                        return Results.Json(new { error = "Utilisateur introuvable" }, statusCode: 404);
                    default:
                        return Results.Json(new { error = "Action inconnue" }, statusCode: 400);
                }
            }
        });

        // ── Realtime ──
        app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var abonne = new Abonne { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
            lock (_verrou) _abonnes.Add(abonne);
            try { await EcouterAsync(abonne); }
            catch (WebSocketException) { }
            finally { lock (_verrou) _abonnes.Remove(abonne); }
        });
    }

    // ── Auth : outils ──

    private JsonObject OuvrirSession(Compte compte)
    {
        // Access tokens here are random hex GUIDs looked up in _jetons, not the signed JWTs that
        // Supabase Auth issues, so a client cannot read claims such as the user id or the expiry
        // out of them.
        var acces = Guid.NewGuid().ToString("N");
        var rafraichissement = Guid.NewGuid().ToString("N");
        _jetons[acces] = (compte.Id, DateTime.UtcNow + DureeJeton);
        _rafraichissements[rafraichissement] = compte.Id;
        return new JsonObject
        {
            ["access_token"] = acces,
            ["token_type"] = "bearer",
            ["expires_in"] = (int)DureeJeton.TotalSeconds,
            ["refresh_token"] = rafraichissement,
            ["user"] = new JsonObject { ["id"] = compte.Id, ["email"] = compte.Email },
        };
    }

    /// <summary>
    /// The signed-in account behind the bearer token; the anon key alone is not one, nor a token
    /// whose lifetime is past.
    /// </summary>
    private string? CompteDe(HttpContext ctx)
    {
        var entete = ctx.Request.Headers.Authorization.ToString();
        return entete.StartsWith("Bearer ") ? CompteDuJeton(entete[7..]) : null;
    }

    private string? CompteDuJeton(string jeton)
        => _jetons.TryGetValue(jeton, out var j) && j.Fin > DateTime.UtcNow ? j.Compte : null;

    private static IResult Erreur(int statut, string code, string message)
        => Results.Json(new { error = code, error_description = message, message }, statusCode: statut);

    private static IResult NonAutorise() => Erreur(401, "401", "JWT invalide ou absent");

    private static IResult Interdit(string table) => Erreur(403, "42501", $"Écriture refusée sur la table {table}");

    private static async Task<JsonObject?> LireObjetAsync(HttpContext ctx)
    {
        try { return (await JsonNode.ParseAsync(ctx.Request.Body)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // ── PostgREST : outils ──

    /// <summary>Rows matching every `col=eq.value` of the query; null for another operator.</summary>
    private List<JsonObject>? Filtrer(string table, IQueryCollection query)
    {
        IEnumerable<JsonObject> lignes = Table(table);
        foreach (var (col, valeurs) in query)
        {
            if (col is "select" or "order") continue;
            var filtre = valeurs.ToString();
            if (!filtre.StartsWith("eq.")) return null;
            lignes = lignes.Where(l => Texte(l[col]) == filtre[3..]);
        }
        return lignes.ToList();
    }

    private static IResult Representation(HttpContext ctx, List<JsonObject> lignes, int statut)
        => ctx.Request.Headers["Prefer"].ToString().Contains("return=representation")
            ? Results.Json(new JsonArray(lignes.Select(l => (JsonNode)l.DeepClone()).ToArray()), statusCode: statut)
            : Results.StatusCode(statut == 201 ? 201 : 204);

    /// <summary>
    /// Applies a select list: `*`, columns, and embedded rows `alias:table(cols)` joined on the
    /// row's `{alias}_id`.
    /// </summary>
    private JsonObject Projeter(JsonObject ligne, string select)
    {
        var resultat = new JsonObject();
        foreach (var element in Decouper(select))
        {
            var parenthese = element.IndexOf('(');
            if (parenthese < 0)
            {
                if (element == "*") foreach (var (k, v) in ligne) resultat[k] = v?.DeepClone();
                else resultat[element] = ligne[element]?.DeepClone();
                continue;
            }
            var entete = element[..parenthese];
            var colonnes = element[(parenthese + 1)..^1];
            var (alias, table) = entete.Contains(':') ? (entete.Split(':')[0], entete.Split(':')[1]) : (entete, entete);
            var cle = Texte(ligne[alias + "_id"]);
            var liee = cle == null ? null : Table(table).FirstOrDefault(l => Texte(l["id"]) == cle);
            resultat[alias] = liee == null ? null : Projeter(liee, colonnes);
        }
        return resultat;
    }

    /// <summary>Splits on the commas that are not inside parentheses.</summary>
    private static IEnumerable<string> Decouper(string select)
    {
        int profondeur = 0, debut = 0;
        for (var i = 0; i <= select.Length; i++)
        {
            if (i == select.Length || (select[i] == ',' && profondeur == 0))
            {
                if (i > debut) yield return select[debut..i].Trim();
                debut = i + 1;
            }
            else if (select[i] == '(') profondeur++;
            else if (select[i] == ')') profondeur--;
        }
    }

    private static string? Texte(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        _ => n.ToJsonString(),
    };

    /// <summary>Numbers compare as numbers, anything else as text; nulls come last.</summary>
    private static readonly Comparer<JsonNode?> Comparateur = Comparer<JsonNode?>.Create((a, b) =>
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : 1) : -1;
        if (a is JsonValue va && b is JsonValue vb && va.TryGetValue<double>(out var x) && vb.TryGetValue<double>(out var y))
            return x.CompareTo(y);
        return string.CompareOrdinal(Texte(a), Texte(b));
    });

    // ── Realtime : outils ──

    private async Task EcouterAsync(Abonne abonne)
    {
        var tampon = new byte[16 * 1024];
        var texte = new StringBuilder();
        while (abonne.Socket.State == WebSocketState.Open)
        {
            var lu = await abonne.Socket.ReceiveAsync(tampon, CancellationToken.None);
            if (lu.MessageType == WebSocketMessageType.Close) break;
            texte.Append(Encoding.UTF8.GetString(tampon, 0, lu.Count));
            if (!lu.EndOfMessage) continue;
            var message = JsonNode.Parse(texte.ToString())!.AsObject();
            texte.Clear();
            var sujet = Texte(message["topic"]) ?? "";
            var statut = "ok";
            lock (_verrou)
            {
                switch (Texte(message["event"]))
                {
                    // Joins here are keyed only by topic name and ignore the payload's
                    // postgres_changes config, so a channel gets row changes only if it is named
                    // realtime:public:{table}; Supabase Realtime routes changes by the config sent
                    // with the join.
                    case "phx_join" when CompteDuJeton(Texte(message["payload"]?["access_token"]) ?? "") != null:
                        abonne.Sujets.Add(sujet);
                        break;
                    case "phx_join":
                        statut = "error";
                        break;
                    case "phx_leave":
                        abonne.Sujets.Remove(sujet);
                        break;
                }
            }
            await EnvoyerAsync(abonne, new JsonObject
            {
                ["topic"] = sujet,
                ["event"] = "phx_reply",
                ["payload"] = new JsonObject { ["status"] = statut, ["response"] = new JsonObject() },
                ["ref"] = message["ref"]?.DeepClone(),
            });
        }
    }

    /// <summary>Pushes a row change to every socket that joined `realtime:public:{table}`.</summary>
    private void Diffuser(string table, string type, JsonObject? ligne, JsonObject? ancienne)
    {
        var sujet = $"realtime:public:{table}";
        var message = new JsonObject
        {
            ["topic"] = sujet,
            ["event"] = "postgres_changes",
            ["payload"] = new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["type"] = type,
                    ["schema"] = "public",
                    ["table"] = table,
                    ["commit_timestamp"] = DateTime.UtcNow.ToString("o"),
                    ["record"] = ligne?.DeepClone(),
                    ["old_record"] = ancienne?.DeepClone(),
                },
            },
            ["ref"] = null,
        };
        foreach (var abonne in _abonnes.Where(a => a.Sujets.Contains(sujet)).ToList())
            _ = EnvoyerAsync(abonne, message.DeepClone().AsObject());
    }

    private static async Task EnvoyerAsync(Abonne abonne, JsonObject message)
    {
        await abonne.Envoi.WaitAsync();
        try { await abonne.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { abonne.Envoi.Release(); }
    }
}
