using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace LanmeZa.Services;

/// Lecteur audio unique : un seul enregistrement joué à la fois.
/// MediaPlayer lit l'enregistrement directement depuis son URL.
public sealed class LecteurAudio
{
    public static LecteurAudio Partage { get; } = new();

    private MediaPlayer? _lecteur;
    private DispatcherQueue? _file;

    /// Identifiant de l'appel dont l'enregistrement est chargé dans le lecteur.
    public string? AppelEnCours { get; private set; }
    /// <summary>
    /// EnLecture is true only when a call is loaded and its session reports Playing.
    /// </summary>
    public bool EnLecture => AppelEnCours != null && _lecteur?.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;
    public TimeSpan Position => _lecteur?.PlaybackSession?.Position ?? TimeSpan.Zero;
    public TimeSpan Duree
    {
        // A NaturalDuration of TimeSpan.MaxValue is reported as zero, so callers never display or
        // compute with that value.
        get { var d = _lecteur?.PlaybackSession?.NaturalDuration ?? TimeSpan.Zero; return d == TimeSpan.MaxValue ? TimeSpan.Zero : d; }
    }
    public string? Erreur { get; private set; }

    /// Notifié sur le thread UI à chaque changement (lecture, pause, position, fin).
    public event Action? EtatChange;

    private LecteurAudio() { }

    /// <summary>
    /// Without an attached queue, Notifier raises EtatChange on the calling thread, which may be a
    /// media thread.
    /// </summary>
    public void Attacher(DispatcherQueue file) => _file = file;

    /// Démarre l'enregistrement de l'appel, met en pause s'il joue déjà, reprend sinon.
    public void Basculer(string appelId, string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Erreur = "Aucun enregistrement disponible pour cet appel.";
            Notifier();
            return;
        }

        // Pressing again on the same call toggles pause and play without recreating the player.
        if (AppelEnCours == appelId && _lecteur != null)
        {
            if (_lecteur.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing) _lecteur.Pause();
            else _lecteur.Play();
            Notifier();
            return;
        }

        // Any previous player is disposed before the URL is validated, so an invalid link also
        // stops the current playback.
        Arreter();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            Erreur = "Lien d'enregistrement invalide.";
            Notifier();
            return;
        }

        try
        {
            var lecteur = new MediaPlayer { Source = MediaSource.CreateFromUri(uri) };
            lecteur.MediaEnded += SurFinLecture;
            lecteur.MediaFailed += SurEchecLecture;
            lecteur.PlaybackSession.PositionChanged += SurPositionChangee;
            lecteur.PlaybackSession.PlaybackStateChanged += SurEtatLectureChange;
            // Fields are assigned only after the handlers are attached. If construction throws,
            // Arreter leaves no call marked as current.
            _lecteur = lecteur;
            AppelEnCours = appelId;
            Erreur = null;
            lecteur.Play();
        }
        catch (Exception ex)
        {
            Erreur = $"Lecture impossible : {ex.Message}";
            Arreter();
        }
        Notifier();
    }

    public void Chercher(double secondes)
    {
        var session = _lecteur?.PlaybackSession;
        if (session == null) return;
        // Negative positions are clamped to zero. There is no upper bound against Duree.
        session.Position = TimeSpan.FromSeconds(Math.Max(0, secondes));
    }

    public void Arreter()
    {
        if (_lecteur != null)
        {
            _lecteur.Pause();
            // Dispose runs after Pause. The event handlers are not detached, but the player is no
            // longer referenced afterwards.
            _lecteur.Dispose();
            _lecteur = null;
        }
        AppelEnCours = null;
    }

    private void Notifier()
    {
        // Notifications are marshalled to the UI queue because the MediaPlayer events fire off the
        // UI thread.
        if (_file is null) { EtatChange?.Invoke(); return; }
        _file.TryEnqueue(() => EtatChange?.Invoke());
    }

    /// Minutage `12:03`.
    public static string Minutage(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:D2}";
    private void SurFinLecture(MediaPlayer lecteur, object args) => ArreterSurFile(lecteur, null);
    private void SurEchecLecture(MediaPlayer lecteur, MediaPlayerFailedEventArgs e) => ArreterSurFile(lecteur, $"Lecture impossible ({e.Error}).");

    /// <summary>
    /// The end and the failure come on a media thread: the shared player is stopped on the UI
    /// queue, where Basculer creates it, and only while it is still the player that raised them.
    /// </summary>
    private void ArreterSurFile(MediaPlayer lecteur, string? erreur)
    {
        void Fin()
        {
            if (lecteur != _lecteur) return;
            if (erreur != null) Erreur = erreur;
            Arreter();
            Notifier();
        }
        if (_file is null) Fin(); else _file.TryEnqueue(Fin);
    }

    private void SurPositionChangee(MediaPlaybackSession session, object args) => Notifier();
    private void SurEtatLectureChange(MediaPlaybackSession session, object args) => Notifier();
}
