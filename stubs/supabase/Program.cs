// Stand-in for Supabase: starts the in-memory server on this machine.
// Usage: dotnet run --project stubs/supabase [-- http://127.0.0.1:54321]
var url = args.FirstOrDefault() ?? "http://127.0.0.1:54321";
var serveur = await SupabaseFactice.Serveur.DemarrerAsync(url);
Console.WriteLine($"Supabase (stand-in) listening on {serveur.Url}");
await serveur.Application.WaitForShutdownAsync();
